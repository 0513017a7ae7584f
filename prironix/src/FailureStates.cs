namespace prironix
{
    /// <summary>
    /// The possible states a Comms node will be in at any one time
    /// </summary>
	public class FailureStates
	{
        ///<summary>NOT_STARTED, default state after instatiation</summary>
		public const int NOT_STARTED			= 0;
        ///<summary>STARTING, state, communications trying to bootstrap into pastry network</summary>
		public const int STARTING				= 1;	
        ///<summary>NORMAL, fully operational state</summary>
		public const int NORMAL					= 2;
        ///<summary>ATTEMPTING_RELAY, state in which main node trying to get a supernode to become a relay for it</summary>
		public const int ATTEMPTING_RELAY		= 3;
        ///<summary>ATTEMPTING_REJOIN, state in which main node has been made aware of main cloud node failure and is trying to reconnect to main cloud</summary>
		public const int ATTEMPTING_REJOIN		= 4;	
        ///<summary>FAILURE_RECOVERY_MODE, fail safe mode which is active if the above (failure-state, rejoin to main cloud, become a relay process) fails. Tries connecting to bootstrap every 45s</summary>
		public const int FAILURE_RECOVERY_MODE	= 5;
        ///<summary>FAILURE_RECOVERY_DEFAULT, fail safe mode which is active if the above (failure-state, rejoin to main cloud, become a relay process, then FAILURE_RECOVERY_MODE) fails. Tries connecting to default master cloud indefintely</summary>
		public const int FAILURE_RECOVERY_DEFAULT = 6;
	}
}
