using System;
using System.Reflection;

namespace AnnealingStream
{
	/// <summary>
	/// Summary description for CommsFactory.
	/// </summary>
	public class CommsFactory
	{		
		/// <summary>
		/// Creates an comms provider based on an assembly reference
		/// The expectation is the comms provider will be located in the root namespace
		/// for the assembly, and have the name CommsProvider
		/// </summary>
		public static ICommsProvider CreateCommsProvider(Assembly assembly, bool developerMode)
		{			
			// The provider type must be named CommsProvider, in the namespace equal to the
			// assembly's simple name, and must have a constructor taking a single bool.
			Type comms= assembly.GetType(assembly.GetName().Name + ".CommsProvider");				
			ICommsProvider serverCommsProvider = (ICommsProvider)Activator.CreateInstance(comms, new object[]{developerMode});

			return serverCommsProvider;
		}

		/// <summary>
		/// Creates an comms provider based on the name of the assembly
		/// The expectation is the comms provider will be located in the root namespace
		/// for the assembly, and have the name CommsProvider
		/// </summary>
		public static ICommsProvider CreateCommsProvider(string assemblyName, int cloudNumber, bool developerMode)
		{			
			// If the named assembly cannot be loaded, the executing assembly is searched instead,
			// still under the given name's namespace.
			Assembly assembly= Assembly.LoadWithPartialName(assemblyName);			

			// try to load from this assembly.
			if (assembly== null)
				assembly= Assembly.GetExecutingAssembly();

			if (assembly== null)
				throw new Exception("Could not load assembly " + assemblyName);

			Type comms= assembly.GetType(assemblyName + ".CommsProvider");				
			if (comms == null)
				throw new Exception("Could not find assembly " + assemblyName + " with the comms provider!");

			// The provider must expose a constructor taking an int and then a bool, in that order.
			ICommsProvider serverCommsProvider= (ICommsProvider)Activator.CreateInstance(comms, new object[]{cloudNumber, developerMode});

			return serverCommsProvider;
		}
		
	}
}
