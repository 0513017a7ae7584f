/*
 * Describes a channel given only its name: the name becomes an SSChannelId, and the base
 * description builds the default number of stripe ids from it.
 */
using AnnealingStream;

namespace Pelbeza.SplitStream.Provider
{
	public class ChannelDescriptionEx : SSChannelDescription
	{
		private string channelName; 
		private SSChannelId channelId;

		public string GetChannelName
		{
			get { return this.channelName; }
		}

		/// <summary>
		/// Hides the base GetChannelId() method and returns the id built from the name. The base
		/// method returns its first stripe id, which is a separate object.
		/// </summary>
		public new SSChannelId GetChannelId
		{

			get { return this.channelId; }
		}
  

		public ChannelDescriptionEx(string channelName, string treeBuilderUrl, string cdnUrl, string poolUrl, double exponent) : 
			this(new SSChannelId(channelName), treeBuilderUrl, cdnUrl, poolUrl, exponent)
		{
			// Set here because the chained private constructor receives only the id.
			this.channelName = channelName;
		}

		private ChannelDescriptionEx(SSChannelId channelId, string treeBuilderUrl, string cdnUrl, string poolUrl, double exponent):
			base(channelId, treeBuilderUrl, cdnUrl, poolUrl, Parameters.defaultNumberOfStripes, exponent)
		{
			this.channelId = channelId;
			for (int x=0; x < Parameters.defaultNumberOfStripes; x++)
			{
				TopicId id = new TopicId( channelId.Duplicate() );
				id.SetDomainAtLevel(0, x);
			}
		}
	}
}
