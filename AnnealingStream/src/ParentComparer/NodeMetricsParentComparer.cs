using AnnealingStream.Metrics;

namespace AnnealingStream.ParentComparer
{
	/// <summary>
	/// Ranks parents by their link: a parent that answered and finished NAT beats one that did
	/// not, and a direct link beats a relayed one. Compare(current, potential) is below zero when
	/// the potential parent is better.
	/// </summary>
	public class NodeMetricsParentComparer : IParentComparer
	{
		public int Compare(NodeMetric a, NodeMetric b)
		{
			return Rank(a) - Rank(b);
		}

		private static int Rank(NodeMetric m)
		{
			return (m.IsReady() ? 2 : 0) + (m.IsDirectConnection() ? 1 : 0);
		}
	}
}
