/*
 * Listener that calls a SOAP client service whose URL is read from application configuration.
 * Start and Stop add this object to the scheduler and remove it. GetLatestEPG runs the scheduler
 * callback directly on the caller's thread. AddObserver keeps each observer once.
 */
using System;
using System.Collections;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.ChannelManager.Schedulers;
using Pelbeza.Sys;
using Pelbeza.Configuration;
using Pelbeza.Services.WebService;
using log4net;
using System.Reflection;

namespace Cyvidex
{
	public class SoapEPGListener : IEPGTopicListener, ISchedulable
	{		
		private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private ArrayList observers = new ArrayList();
		
		private IScheduler scheduler = new SimpleScheduler();

		ClientService service = null;


		public SoapEPGListener()
		{
			service = new ClientService();
			// If the configuration has no entry for this key, the service URL is an empty string.
			service.Url = AppConfig.GetConfig.ReadString(Application.Name+"/configuration/channel/soapservice", "");
		}
		
		public void ISchedulerCallback(object stateInfo)
		{
		}


		public void AddObserver(IEPGObserver observer)
		{
			if (!observers.Contains(observer))
			{
				observers.Add(observer);
			}
		}

		public void GetLatestEPG(string epgChannel)
		{
			ISchedulerCallback(null);
		}

		public void Start(string epgChannel)
		{
			scheduler.Add(this, 0, 60);
		}

		public void Stop()
		{
			scheduler.Remove(this);
		}
	    
	}
}
