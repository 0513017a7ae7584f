namespace AnnealingStream
{
	/// <summary>
	/// Receives serialized split events for a topic.
	/// </summary>
	public interface ISSProvider
	{
		/// <summary>
		/// The split event arrives already serialized, along with the topic and the name of the
		/// application.
		/// </summary>
		void ReceivedSplitEvent(byte[] serializedSplitEvent, TopicId topicId, string appName);
	}
}
