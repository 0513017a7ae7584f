namespace Pelbeza.SplitStream.LayeredPacketizer.Common
{
    /// <summary>
    /// Picture type of a reassembled frame, compared with the index of the bucket it came from.
    /// </summary>
    public enum PictureClass
    {
        I,
        P,
        B
    }
}
