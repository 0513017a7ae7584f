/*
 * Gives the distance between two physical addresses and looks up the closest address or several
 * nearest ones.
 */
namespace AnnealingStream
{
	public interface Topology
	{
		int Distance(NodePhysicalAddress a, NodePhysicalAddress b);

		NodePhysicalAddress GetClosest(NodePhysicalAddress addr);

		NodePhysicalAddress[] GetSetNthClosest(NodePhysicalAddress node, int num);
	}
}
