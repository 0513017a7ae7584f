/*
 * Orders two NodeMetric values, returning an integer comparison result.
 */
using AnnealingStream.Metrics;

namespace AnnealingStream.ParentComparer
{
	public interface IParentComparer
	{
		int Compare(NodeMetric a, NodeMetric b);
	}
}
