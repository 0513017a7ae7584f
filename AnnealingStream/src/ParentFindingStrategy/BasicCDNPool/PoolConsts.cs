namespace AnnealingStream.ParentFindingStrategy.BasicCDNPool
{
	/// <summary>
	/// Summary description for PoolConsts.
	/// </summary>
	public class PoolConsts
	{
		/// <summary>
		/// blacklist nodes which haven't returned a reply after 5 seconds (subtree-stability will presumably fill the gap by then
		/// and won't want these nodes).
		/// </summary>
		public	const long  POOL_REPLY_NODE_EXPIRY = 5000L;
	}
}
