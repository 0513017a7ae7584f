/*
 * Binds a node identifier to a physical address, with an optional URL that marks the entry as
 * CDN-backed and exempts it from heartbeats. Instances round-trip through the fast serializer,
 * which writes the id, address and URL under the "NodeIdAddressBind" key and reads them back in
 * that order. Ordering, equality and hashing depend on the node id alone, so binds with the same
 * id but different addresses or URLs count as the same entry.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Pelbeza.Sys.FastSerializer;
using log4net;
namespace AnnealingStream {
    [Serializable]
    public class NodeIdAddressBind : IComparable, IFastSerializable {
        private NodeId id;
        private NodePhysicalAddress addr;
        /// <summary>
        /// Any non-empty Url makes the bind a CDN entry. The default "" leaves it non-CDN, and
        /// RequiresHeartbeat is the negation of this flag.
        /// </summary>
        public bool IsCDN { get { return this.Url != string.Empty; } }
        public string Url = "";
        /// <summary>
        /// Reads the fields in the same order GetObjectData writes them, so changing the order on
        /// one side breaks reading on the other.
        /// </summary>
        public NodeIdAddressBind(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            SerializationReader reader = SerializationReader.GetReader(info, "NodeIdAddressBind");
            this.id = (NodeId)reader.ReadObject(typeof(NodeId));
            this.addr = (NodePhysicalAddress)reader.ReadObject(typeof(NodePhysicalAddress));
            this.Url = ((BinaryReader)reader).ReadString();
        }

        public virtual void GetObjectData(FastSerializationInfo info, StreamingContext context) {
            SerializationWriter writer = SerializationWriter.GetWriter();
            writer.WriteObject(this.id);
            writer.WriteObject(this.addr);
            writer.WriteObject(this.Url);
            writer.AddToInfo(info, "NodeIdAddressBind");
        }
        public NodeIdAddressBind() {
        }
        public NodeIdAddressBind(NodePhysicalAddress addr, NodeId nodeid) {
            this.id = nodeid;
            this.addr = addr;
        }
        public bool RequiresHeartbeat { get { return !IsCDN; } }
        public override string ToString() { return this.id.ToString() + " " + this.addr.ToString(); }

        /// <summary>
        /// The cast throws for arguments that are not binds. Equal ids give 0. Otherwise the result
        /// is -1 when this id is LessThanOrEqual the other, and 1 if not.
        /// </summary>
        public int CompareTo(object o) {
            NodeIdAddressBind r = (NodeIdAddressBind)o;
            if (this.id.Equals(r.NodeId)) return 0;

            if (this.id.LessThanOrEqual(r.NodeId)) return -1;

            return 1;
        }
        [XmlIgnore]
        public NodeId NodeId { get { return this.id; } set { this.id = value; } }
        public NodeId GetNodeId { get { return this.id; } set { this.id = value; } }
        public NodePhysicalAddress GetAddress { get { return this.addr; } set { this.addr = value; } }
        public override bool Equals(object n) {
            if (n == null) return false;
            if (!(n is NodeIdAddressBind)) { return false; } else {
                if (((NodeIdAddressBind)n).NodeId.Equals(this.NodeId)) return true;
                return false;
            }
        }

        /// <summary>
        /// Two nulls are equal, and a null left operand never equals a non-null one. Otherwise
        /// Equals decides, and it returns false for a null right operand.
        /// </summary>
        public static bool operator ==(NodeIdAddressBind o1, NodeIdAddressBind o2) {
            if (object.ReferenceEquals(o1, null)) {
                if (object.ReferenceEquals(o2, null)) return true;
                return false;
            }
            return o1.Equals(o2);
        }
        public static bool operator !=(NodeIdAddressBind o1, NodeIdAddressBind o2) { return !(o1 == o2); }

        /// <summary>
        /// Hashing by id matches Equals. When the id is null, this falls back to the identity hash.
        /// </summary>
        public override int GetHashCode() {
            if (this.id != null) return id.GetHashCode();
            return base.GetHashCode();
        }
    }
}
