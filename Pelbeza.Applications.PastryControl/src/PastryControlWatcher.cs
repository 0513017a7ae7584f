/*
 * Callback signature taking a data string and its sequence number as a string.
 */
namespace Pelbeza.Applications.PastryControl
{
	public delegate void PastryControlWatcher(string data, string sequenceNo);

}
