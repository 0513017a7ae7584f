/*
 * Maps application names to applications. SetApplication stamps an event's ApplicationId with the
 * sending application's name, and GetApplication(Event) later looks the application up by that id.
 */
using System;
using System.Collections;
using log4net;
using System.Reflection;

namespace AnnealingStream
{
	/// <summary>
	/// Summary description for applicationTable.
	/// </summary>
	internal class ApplicationTable : IEnumerable
	{
		Hashtable applications;
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);	
		
		
		public ApplicationTable()
		{
			applications = new Hashtable();
		}

		public void Register(Application a)
		{
			// Registering a name that is already present replaces the earlier application instead
			// of throwing on a duplicate key.
			if(applications.Contains(a.GetName()))
				applications.Remove(a.GetName());
			applications.Add(a.GetName(), a);
		}

		public Application GetApplication(Application a)
		{
			return (Application)applications[a.GetName()];
		}

		public Application GetApplication(Event e)
		{
			// The Hashtable indexer returns null for an id that is not registered, so callers get
			// null rather than an exception.
			return (Application)applications[e.ApplicationId];
		}

		public void SetApplication(Event e, Application a)
		{
			// A null application leaves the event's id unchanged, and a name that is not
			// registered only logs a warning and is still stamped.
			if(a != null)
			{
				if (applications[a.GetName()] == null && log.IsWarnEnabled )
				{
					log.Warn("application GUID is not null");
				}
				e.ApplicationId = a.GetName();
			}
		}

		public IEnumerator GetEnumerator()
		{
			return applications.Values.GetEnumerator();
		}
	}
}
