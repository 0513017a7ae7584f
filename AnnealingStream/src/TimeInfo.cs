namespace AnnealingStream
{
	/// <summary>
	/// Records the time a message arrived and the time the message was forwarded.
	/// </summary>
	internal class TimeInfo
	{	
		/// <summary>
		/// Both times start equal to the arrival time until the message is forwarded.
		/// </summary>
		public TimeInfo(long time) 
		{
			this.recievedFrom = time;
			this.sentTo = time;
		}

		public long recievedFrom = 0;
		public long sentTo = 0;
	}
}
