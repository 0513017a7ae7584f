/*
 * An acknowledgement event that carries only a version number between nodes, and delivering it
 * does nothing. The reading constructor and GetObjectData must handle the same fields in the same
 * order under the same section name, or the version is read back wrong.
 */
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;
using System.Runtime.Serialization;

using AnnealingStream;

namespace AnnealingStream.AdvertisingStrategy.PoolServer{
	public class PoolServerAckEvent : Event, IFastSerializable {

		public int version; //Not used (yet)

		public PoolServerAckEvent(FastSerializationInfo info, StreamingContext context) : base(info,context) {
			SerializationReader reader = SerializationReader.GetReader(info, "PoolServerAckEvent");

			this.version = reader.ReadInt32();
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context){
			base.GetObjectData(info, context);
			SerializationWriter writer = SerializationWriter.GetWriter();

			writer.Write(version);
			
			writer.AddToInfo(info, "PoolServerAckEvent");
		}

		public PoolServerAckEvent() : base() { }

		public override void Deliver(Application app, Node node) {
		}
	}
}
