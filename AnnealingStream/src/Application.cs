namespace AnnealingStream
{
	/// <summary>
	/// An application running on a node, able to receive events.
	/// </summary>
	public interface Application
	{
		/// <summary>
		/// The application name.
		/// </summary>
		string GetName();

		void SetNode(Node node);
	}
}
