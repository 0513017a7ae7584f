namespace AnnealingStream
{
	/// <summary>
	/// Summary description for InternalApplication.
	/// </summary>
	internal class InternalApplication : Application
	{
		#region Application Members

		public void NewNodeInNamespace(NodeIdAddressBind b)
		{
			// do nothing
		}

		public void AddedNodeToRoutingTable(Node state, NodeIdAddressBind b)
		{
			// do nothing
		}

		public void RemovedNodeFromRoutingTable(Node State, NodeIdAddressBind b)
		{
			// do nothing
		}

		public void Initialized()
		{
			// do nothing
		}

		/// <summary>
		/// Returns null, so registering this application in an ApplicationTable throws, because
		/// Hashtable rejects null keys.
		/// </summary>
		public virtual string GetName()
		{
			return null;
		}

		public void SetNode(Node node)
		{
			// do nothing
		}

		#endregion
	}
}
