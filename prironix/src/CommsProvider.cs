#define JAVAMODE

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using AnnealingStream;
using Socket = System.Net.Sockets.Socket;
using System.Collections;

using log4net;
using System.Reflection;

using prironix.Messages;

namespace prironix
{
	/// <summary>
	/// Routing services are provided by Prironix.
	/// Summary description for CommsProvider.
	/// </summary>
	public class CommsProvider:ICommsProvider
	{

    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private CommsManager comms;
    private URIAddress localPhysicalAddress;

    public CommsProvider(int cloudNumber, bool developerMode)
    {
      comms=new CommsManager(cloudNumber, developerMode);
      localPhysicalAddress = new URIAddress();
    }

    #region Communications Events
    public void SetOnPoorConnectionHandler(PoorConnectionEventHandler poorConn)
    {
      comms.SetOnPoorConnectionHandler(poorConn);
    }
    public void SetOnNATImprovementHandler(NATImprovedConnectionEventHandler NATImprovement)
    {
      comms.SetOnNATImprovementHandler(NATImprovement);
    }
    public void SetOnNetworkRejoinHandler(NetworkRejoinEventHandler rejoinHanler)
    {
      comms.SetOnNetworkRejoinHandler(rejoinHanler);
    }
    public void SetOnPoorUploadCapacityHandler(PoorUploadCapabilityHandler poorUpload)
    {
      comms.SetPoorUploadCapacityHandler(poorUpload);
    }
    #endregion

    #region Implementation of ICommsProvider

    /// <summary>
    /// This private event is used to tell the application that the internal threads
    /// have failed.
    /// </summary>
    private EventLoopFailedEvent failedHandlers;
    /// <summary>
    /// used to implement the event which is fired to tell the application that the internal threads
    /// have failed.
    /// </summary>
    private event EventLoopFailedEvent failedEvent 
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add 
      {failedHandlers = (EventLoopFailedEvent)System.Delegate.Combine(failedHandlers, value);}

      [MethodImpl(MethodImplOptions.Synchronized)]
      remove 
      {failedHandlers = (EventLoopFailedEvent)System.Delegate.Remove(failedHandlers, value);}
    }
    
    //enables p2panneal to tell prironix that it is trying to exchange a SeederNodeHandle with the seeder
    //so that it can do NAT discovery at the same time.
#if JAVAMODE
    private SeederDriver seeder;

    public ISeeder CreateSeeder(string relay)
    {
      seeder=new SeederDriver(relay);
      return seeder;
    }
#endif

    public Topology GetTopology() {    
      return comms;
    }

    public SendMessage GetSendMessage() {   
      return comms;
    }

    public AnnealingStream.Timer GetTimer() {   
      return comms;
    }

    /// <summary>
    /// Set the url which this node is known as. 
    /// </summary>
    public NodePhysicalAddress LocalPhysicalAddress 
    {
      get { return localPhysicalAddress; }
      set { localPhysicalAddress = ((URIAddress)value);}
    }


    /// <summary>
    /// Set the url which this node is known as through the string interface
    /// </summary>
    public string LocalURI
    {
      get {return localPhysicalAddress.ToString();}
      set {localPhysicalAddress = new URIAddress(value);}
    }

    /// <summary>
    /// Queries whether this node will be publishing content
    /// </summary>
    public bool IsPublisher 
    {
      get {return comms.isPublisher;}
      set {comms.isPublisher = value;}
    }

    /// <summary>
    /// Returns the prironix thread id.
    /// </summary>
    /// <returns>thread id</returns>
    public int ThreadId() {    
      return comms.ThreadId();
    }

    /// <summary>
    /// Set the callback for when the internal threads have failed.
    /// </summary>
    /// <param name="he">A event delegate that tells the application that
    /// the threads have failed.</param>
    public void SetCommsFailedEvent(EventLoopFailedEvent he)
    {
      failedHandlers = (EventLoopFailedEvent)System.Delegate.Combine(failedHandlers, he);
    }

    /// <summary>
    /// EventLoop runs in its thread, processes incoming packets, and sets a timer
    /// to run itself again. Before it exits it closes the socket.
    /// </summary>
    public void Run()
    {
      try
      {
        comms.EventLoop();
      }
      catch (Exception exc) // not only socket exceptions...
      {
          log.Fatal("Fatal exception in EventLoop.", exc);
          if (failedHandlers != null)
            failedHandlers();
      }
      comms.Dispose();
    }

    /// <summary>
    /// Fork off a thread to execute the comms EventLoop
    /// </summary>
    public Thread ForkRun()
    {
      Thread CommsThread = new Thread(new ThreadStart(this.ThreadWorker));
      CommsThread.Name = "prironixRunner";
      CommsThread.IsBackground = true;
      CommsThread.Start();
      return CommsThread;
    }

    /// <summary>
    /// Runs the comms EventLoop on the forked thread; an exception it throws is logged and
    /// raises the comms-failed event, as in Run.
    /// </summary>
    private void ThreadWorker()
    {
      try
      {
        comms.EventLoop();
      }
      catch (Exception ex)
      {
        log.Error(ex);
        if (failedHandlers != null)
          failedHandlers();
      }
    }

    /// <summary>
    /// Passes the node created by the application, together with its seeder, to the CommsManager.
    /// </summary>
    /// <param name="localNode">
    /// The Node object created by the application to start the CommsManager
    /// </param>
    /// <param name="seeder">
    /// The seeder used by the node
    /// </param>
    public void NotifyNodeCreated(Node localNode, ISeeder seeder) 
    {
      comms.NotifyNodeCreated(localNode, seeder);
    }

    public void NotifyNodeCreated(Node localNode, ISeeder seeder, int port) 
    {
      comms.NotifyNodeCreated(localNode, seeder, port);
    }

    public Hashtable GetStaticRoutes() {
      return comms.StaticRoutes;
    }

    public void PopulateStaticRoutes() {
      comms.PopulateStaticRoutes();
    }

    public bool HasRelayServer(NodeId node){
      return comms.HasRelayServer(node);
    }

    public void StartCommsStatistics(){
      comms.StartCommsStatistics();
    }

    public bool KnowsNodeId(NodeId node){
      return comms.KnowsNodeId(node);
    }

    public bool FinishedNat(NodeId node){
      return comms.FinishedNat(node);
    }

    public bool IsDirectConnection(NodeId node){
      return comms.IsDirectConnection(node);
    }
    
    #endregion Implementation of ICommsProvider

  } // class CommsProvider
}
