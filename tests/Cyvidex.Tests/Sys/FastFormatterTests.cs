using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using Pelbeza.Sys.FastSerializer;
using Xunit;

namespace Cyvidex.Tests
{
    // Small copies of the overlay's IFastSerializable classes, with their call patterns.
    public class WireId : IFastSerializable
    {
        public ulong[] id;
        public WireId(ulong[] id) { this.id = id; }
        public WireId(FastSerializationInfo info, StreamingContext context)
        {
            id = SerializationReader.GetReader(info, "WireId").ReadULongArray();
        }
        public void GetObjectData(FastSerializationInfo info, StreamingContext context)
        {
            SerializationWriter w = SerializationWriter.GetWriter();
            w.Write(id);
            w.AddToInfo(info, "WireId");
        }
    }

    public abstract class WireAddress
    {
    }

    public class WireUriAddress : WireAddress, IFastSerializable
    {
        public string uri;
        public WireUriAddress(string uri) { this.uri = uri; }
        public WireUriAddress(FastSerializationInfo info, StreamingContext context)
        {
            uri = SerializationReader.GetReader(info, "WireUriAddress").ReadString();
        }
        public void GetObjectData(FastSerializationInfo info, StreamingContext context)
        {
            SerializationWriter w = SerializationWriter.GetWriter();
            w.Write(uri);
            w.AddToInfo(info, "WireUriAddress");
        }
    }

    /// <summary>As NodeIdAddressBind: the Url goes out with WriteObject and comes back with ReadString.</summary>
    public class WireBind : IFastSerializable
    {
        public WireId id;
        public WireAddress addr;
        public string Url = "";
        public WireBind() { }
        public WireBind(FastSerializationInfo info, StreamingContext context)
        {
            SerializationReader r = SerializationReader.GetReader(info, "WireBind");
            id = (WireId)r.ReadObject(typeof(WireId));
            addr = (WireAddress)r.ReadObject(typeof(WireAddress));
            Url = ((BinaryReader)r).ReadString();
        }
        public void GetObjectData(FastSerializationInfo info, StreamingContext context)
        {
            SerializationWriter w = SerializationWriter.GetWriter();
            w.WriteObject(id);
            w.WriteObject(addr);
            w.WriteObject(Url);
            w.AddToInfo(info, "WireBind");
        }
    }

    public abstract class WireEvent : IFastSerializable
    {
        public WireBind Source;
        public string applicationId;
        public string eventId;
        public WireEvent() { }
        public WireEvent(FastSerializationInfo info, StreamingContext context)
        {
            SerializationReader r = SerializationReader.GetReader(info, "WireEvent");
            Source = (WireBind)r.ReadObject(typeof(WireBind));
            applicationId = r.ReadString();
            eventId = r.ReadString();
        }
        public virtual void GetObjectData(FastSerializationInfo info, StreamingContext context)
        {
            SerializationWriter w = SerializationWriter.GetWriter();
            w.WriteObject(Source);
            w.Write(applicationId);
            w.Write(eventId);
            w.AddToInfo(info, "WireEvent");
        }
    }

    /// <summary>Internal like the overlay's events; fields as in SplitEvent, PastryControlMessage and RequestParentData.</summary>
    internal class WirePayloadEvent : WireEvent
    {
        public long time;
        public byte stripe;
        public byte[] payload;
        public Hashtable parameters;
        public ArrayList blockList;
        public WirePayloadEvent() { }
        public WirePayloadEvent(FastSerializationInfo info, StreamingContext context) : base(info, context)
        {
            SerializationReader r = SerializationReader.GetReader(info, "WirePayloadEvent");
            time = r.ReadInt64();
            stripe = r.ReadByte();
            payload = r.ReadByteArray();
            parameters = (Hashtable)r.ReadObject();
            blockList = (ArrayList)r.ReadObject();
        }
        public override void GetObjectData(FastSerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            SerializationWriter w = SerializationWriter.GetWriter();
            w.Write(time);
            w.Write(stripe);
            w.Write(payload);
            w.WriteObject(parameters);
            w.WriteObject(blockList);
            w.AddToInfo(info, "WirePayloadEvent");
        }
    }

    public class FastFormatterTests
    {
        private static Type ToUriAddress(Type type)
        {
            return type == typeof(WireAddress) ? typeof(WireUriAddress) : type;
        }

        [Fact]
        public void RoundTripsAnEventGraphAfterAHeaderWithTheTypeFilter()
        {
            WirePayloadEvent sent = new WirePayloadEvent();
            sent.Source = new WireBind();
            sent.Source.id = new WireId(new ulong[] { 1, ulong.MaxValue });
            sent.Source.addr = new WireUriAddress("pcp://a:127.0.0.1:1");
            sent.Source.Url = "http://127.0.0.1/cdn";
            sent.eventId = "e1";
            sent.time = 1234567890123;
            sent.stripe = 7;
            sent.payload = new byte[] { 1, 2, 3 };
            sent.parameters = new Hashtable();
            sent.parameters["route"] = "deliver";
            sent.parameters["none"] = null;
            WireBind cdn = new WireBind();
            cdn.Url = null;
            sent.blockList = new ArrayList(new object[] { cdn, new byte[0] });

            MemoryStream stream = new MemoryStream();
            stream.Write(new byte[36], 0, 36);
            new FastFormatter().Serialize(stream, sent);
            new BinaryWriter(stream).Write(99);
            stream.Seek(36, SeekOrigin.Begin);

            WirePayloadEvent got;
            FastFormatter.typeFilterHelperCallback += ToUriAddress;
            try
            {
                got = (WirePayloadEvent)new FastFormatter().Deserialize(stream);
            }
            finally
            {
                FastFormatter.typeFilterHelperCallback -= ToUriAddress;
            }
            Assert.Equal(99, new BinaryReader(stream).ReadInt32());

            Assert.Equal(sent.Source.id.id, got.Source.id.id);
            Assert.Equal("pcp://a:127.0.0.1:1", ((WireUriAddress)got.Source.addr).uri);
            Assert.Equal(sent.Source.Url, got.Source.Url);
            Assert.Null(got.applicationId);
            Assert.Equal("e1", got.eventId);
            Assert.Equal(sent.time, got.time);
            Assert.Equal(7, got.stripe);
            Assert.Equal(sent.payload, got.payload);
            Assert.Equal(2, got.parameters.Count);
            Assert.Equal("deliver", got.parameters["route"]);
            Assert.True(got.parameters.ContainsKey("none"));
            WireBind gotCdn = (WireBind)got.blockList[0];
            Assert.Null(gotCdn.id);
            Assert.Null(gotCdn.addr);
            Assert.Null(gotCdn.Url);
            Assert.Empty((byte[])got.blockList[1]);
        }
    }
}
