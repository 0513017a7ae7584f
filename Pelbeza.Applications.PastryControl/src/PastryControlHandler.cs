/*
 * Callback signature taking the PastryControl application, a Node and a PastryControlMessageEvent.
 */
using AnnealingStream;

namespace Pelbeza.Applications.PastryControl
{
	public delegate void PastryControlHandler(PastryControl application, Node node, PastryControlMessageEvent evt);
}
