/*
 * Forwards each packet passed to OnPacketReady as one UDP datagram to a fixed address and port set
 * in the constructor; the other sink callbacks do nothing.
 */
using System.Net.Sockets;
using System.Net;
using Pelbeza.SplitStream.LayeredPacketizer.Client;
using Pelbeza.SplitStream.LayeredPacketizer;

namespace Pelbeza.SplitStream.StreamPipe
{
    public class UDPTransmitter : ISplitStreamAssemblerSink
    {
        public static int defaultPacketSize = 1400;
        private int port;
        private string address;
        private UdpClient transmitter;
        private IPEndPoint groupEP;

        public UDPTransmitter(string address, int port)
        {
            this.address = address;
            this.port = port;
            transmitter =
                      new UdpClient();
            // IPAddress.Parse accepts only a literal IP address and throws FormatException for a
            // host name, so such input fails at construction.
            groupEP =
               new IPEndPoint(IPAddress.Parse(address), port);
        }

        public void Send(byte[] data, int length)
        {
            // Sends the first length bytes of data as one datagram; the byte count returned is not
            // checked.
            int bytesSent = transmitter.Send(data, length, groupEP);
        }

        #region ISplitStreamAssemblerSink Members
        public void OnPacketCompleted(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream)
        {
        }

        public void OnPacketReady(SplitStreamAssembler source, byte[] buffer, bool checkStream)
        {
            this.Send(buffer, buffer.Length);
        }
        public void OnChannelChanged(string newMediaProfile)
        {
        }
        public void OnError(object sender, string message)
        {
        }
        #endregion
    }

}
