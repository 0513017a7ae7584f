using System.Collections;
using log4net;
using System.Reflection;

namespace AnnealingStream
{
	/// <summary>
	/// Node represents the client state. (Not the state of the simulator machine).
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
    public class Node
	{
		internal ICommsProvider commsProvider;
		internal EventManager events;
		internal NodeId nodeid;
		internal NodeIdAddressBind nodeidaddressbind;
		internal SendMessage output;
		internal ApplicationTable applicationTable;
		private ArrayList eventBuffer;
		private bool active = false;
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);	
		public ISeeder seeder = null;
		private object padlock = new object();

	    public Node(Timer x, Topology top, SendMessage output, Application app, NodeId nodeid, NodePhysicalAddress address)
		{			
			this.output = output;
			// Failed is reset at bind time, so an address passed in with Failed set starts
			// healthy.
			nodeidaddressbind = new NodeIdAddressBind(address, nodeid);
			nodeidaddressbind.GetAddress.Failed = false;
			this.nodeid = nodeid;
			events = new EventManager(x,this);
			applicationTable = new ApplicationTable();
			if (app != null)
				applicationTable.Register(app);
			eventBuffer = new ArrayList();
		}

		public void SetSeeder(ISeeder seeder)
		{
			this.seeder = seeder;
		}

		public NodeId NodeId{get{return nodeid; }}
		public NodeIdAddressBind NodeIdAddressBind{get{return nodeidaddressbind; }}
		public NodePhysicalAddress Address{get { return nodeidaddressbind.GetAddress; }}
		public EventManager EventManager{get{return events; }}
		public bool Active{get{return active;}}
		internal void SetActive(bool v){ active = v; }
		public long TimeNow{get{return events.time.TimeNow();}}

		internal void MakeTempInactive()
		{
			active = false;
		}
		
		/// <summary>
		/// sends event to a specific destination
		/// </summary>
		public void SendEventNode(NodeIdAddressBind destination, Event e, Application app)
		{
			// Stamps this node as the source and tags the application name, so the receiver routes
			// the event to the application with the same name.
			e.Source = nodeidaddressbind;
			applicationTable.SetApplication(e,app);			
			output.Send(nodeidaddressbind, destination,e);
		}

		/// <summary>
		/// non delayed for internal node design.
		/// </summary>
		/// <param name="e"></param>
		/// <param name="delay"></param>
		/// <param name="app"></param>
		public void InternalEventDelay(Event e, long delay, Application app)
		{
			// Locked so that several threads can register local events.
			lock(padlock)
			{
				// Clears any source left by an earlier send, since the same instance may be
				// registered again.
				e.Source = null;
				applicationTable.SetApplication(e, app);
				events.RegisterLocalEvent(e,delay);
			}
		}

		/// <summary>
		/// Deprecated - use multiple applications
		/// </summary>
		/// <param name="app"></param>
		public void RegisterApplication(Application app)
		{
			applicationTable.Register(app);
			app.SetNode(this);
		}

		/// <summary>
		/// replacement for RegisterApplication, use this when setting an application to a new node when the previous node
		/// exits.
		/// </summary>
		/// <param name="app"></param>
		public void SetApplication(Application app)
		{
			applicationTable.Register(app);
		}

		public Application GetApplication(Application app)
		{
			return applicationTable.GetApplication(app);
		}

		public Application GetApplication(Event e)
		{
			return applicationTable.GetApplication(e);
		}
		
		/// <summary>
		/// Queue event for later processing.
		/// </summary>
		private void QueueEvent(Event x)
		{
			eventBuffer.Add(x);
		}

		/// <summary>
		/// Process previously queued events.
		/// </summary>
		public void ProcessQueuedEvents()
		{
			// Queued events are delivered in arrival order. If the node goes inactive during
			// delivery, ProcessEvent adds the event back to the buffer.
			while(eventBuffer.Count > 0)
			{
				Event e = (Event)eventBuffer[0];
				eventBuffer.Remove(e);
				ProcessEvent(e);
			}
		}

		internal void ProcessEvent(Event x)
		{
			// Events that arrive while the node is inactive are buffered rather than dropped, and
			// wait for ProcessQueuedEvents.
			if(!active)
			{
				QueueEvent(x);
			}
			else
				x.Deliver(applicationTable.GetApplication(x), this);
		}

		
		/// <summary>
		/// Ring distance on a space of 2^Consts.b ids, taking the smaller of the direct and the
		/// wrapped gap. With Consts.b 4, ids 15 and 1 give direct 14 and wrap 16 - 15 + 1 = 2, so
		/// the result is 2.
		/// </summary>
		private int IdDistance(int a, int b)
		{
			if(a == b)
				return 0;
			if(b > a)
			{
				int temp = a;
				a = b;
				b = temp;
			}
			int direct =  (a - b);
			int wrap   = (1 << Consts.b) - a + b;
			if(direct < wrap)
				return direct;
			return wrap;
		}
        

		public ICommsProvider CommsProvider
		{
			get {return commsProvider;}
			set { commsProvider = value; }
		}



    }
}
