namespace Pelbeza.SplitStream.LayeredPacketizer.Common
{
    /// <summary>
    /// State of a reassembled frame: waiting for the writer, or lost (still incomplete).
    /// </summary>
    public enum VideoRetirementPriorityOrder
    {
        WAITING,
        LOST
    }
}
