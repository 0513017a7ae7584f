/*
 * Carries a parent request for one topic: the requesting node's bind, a block list and a version.
 * The serializing constructor and GetObjectData handle the four fields in the same order under one
 * key, so changing one side means changing the other.
 */
using System.Collections;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream.ParentFindingStrategy.BasicCDNPool
{
    [FastSerializable]
    public class RequestParentData : IFastSerializable
    {
        public int version;
        public TopicId topic;
        public NodeIdAddressBind nodeAddr;
        public ArrayList blockList;

        public RequestParentData(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            SerializationReader reader = SerializationReader.GetReader(info, "RequestParentData");
            this.version = reader.ReadInt32();
            this.topic = (TopicId)reader.ReadObject(typeof(TopicId));
            this.nodeAddr = (NodeIdAddressBind)reader.ReadObject(typeof(NodeIdAddressBind));
            // The block list is read untyped and cast, so whatever the writer stored must be an
            // ArrayList.
            this.blockList = (ArrayList)reader.ReadObject();
        }

        public void GetObjectData(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            SerializationWriter writer = SerializationWriter.GetWriter();
            writer.Write(this.version);
            writer.WriteObject(this.topic);
            writer.WriteObject(this.nodeAddr);
            writer.WriteObject(this.blockList);
            writer.AddToInfo(info, "RequestParentData");
        }


        public RequestParentData(TopicId topic, NodeIdAddressBind nodeAddr, ArrayList blockList)
        {
            // Each request built here is stamped with Consts.SS_VERSION, and the version is
            // serialized first.
            this.version = Consts.SS_VERSION;
            this.topic = topic;
            this.nodeAddr = nodeAddr;
            this.blockList = blockList;
        }
    }
}
