/*
 * Media server contract that also acts as a sink for both assembler families. It accepts a media
 * profile string, exposes its listening port and URL, keeps observers to notify, and is
 * disposable.
 */
using System;
using System.Net.Sockets;
using MediaLib;
using Pelbeza.SplitStream.ChannelCodec;
using Pelbeza.SplitStream.LayeredPacketizer.Client;

namespace Pelbeza.SplitStream.StreamPipe
{
    public interface IMediaServer : Pelbeza.SplitStream.LayeredPacketizer.Client.ISplitStreamAssemblerSink, Pelbeza.SplitStream.ChannelCodec.ISplitStreamAssemblerSink, IDisposable
    {

        int ListenPort { get; }
        void SetMediaProfile(string mediaProfile);
        void AddObserver(IMediaServerObserver observer);
        void RemoveObserver(IMediaServerObserver observer);
        string URLAddress { get; }

    }
}
