namespace AnnealingStream.CDNStrategy
{
	/// <summary>
	/// Summary description for ClientStripe.
	/// </summary>
	public class ClientStripe
	{		
		/// <summary>
		/// stripe Id
		/// </summary>
		public int stripeId;
		/// <summary>
		/// The requested Seq = number of previously recieved stripes + 1
		/// </summary>
		public int seq;
		/// <summary>
		/// currentByte position in the current stripe given by seq, initial value is 0
		/// </summary>
		public int currentByte;
		/// <summary>
		/// The length of the suffix of the current stripe given by seq
		/// </summary>
		public int length;
		/// <summary>
		/// Size of one split event in bytes. CalcOffset divides by it, so it must be non-zero
		/// before streaming starts.
		/// </summary>
		public int splitEventLength;

		public ClientStripe()
		{
		}
	}
}
