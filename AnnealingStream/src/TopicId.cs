/*
 * TopicId is a NodeId that identifies a topic, built from raw bytes, from another NodeId, or from
 * a name hashed with SHA-1. It also holds channel metadata through plain get/set properties.
 * Serialization writes and reads only the base NodeId state under the "TopicId" key, so the pool
 * URL, exponent, CDN URL and short name are not carried across.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream {
	[Serializable()]
	public class TopicId: NodeId, IFastSerializable {
		/// <summary>
		/// A single SHA1 instance is shared by every TopicId and used only by the name constructor.
		/// </summary>
		static SHA1 md = new SHA1Managed ();
		[NonSerialized] string poolUrl;
		double exponent;
		string cdnUrl;
		string channelName;

		public  TopicId(FastSerializationInfo info, StreamingContext context) : base(info, context){
			SerializationReader reader = SerializationReader.GetReader (info, "TopicId");
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context) {
			base.GetObjectData (info, context);

			SerializationWriter writer = SerializationWriter.GetWriter ();
			writer.AddToInfo (info, "TopicId");
		}

		public TopicId (byte [] id) {
			SetNodeId (id);
		}

		public TopicId(NodeId nid) {
			SetNodeId (nid);
		}

		public TopicId () {
		}

		// access the channel pool url
		public string PoolUrl {
			set {
				poolUrl = value;
			}
			get {
				return poolUrl;
			}
		}

		// Access channel exponent
		public double Exponent {
			set {
				exponent = value;
			}
			get {
				return exponent;
			}
		}

		// Access CDN address
		public string CDNUrl {
			set {
				cdnUrl = value;
			}
			get {
				return cdnUrl;
			}
		}

		// Access channel short name
		public string ChannelShortName {
			set {
				channelName = value;
			}
			get {
				return channelName;
			}
		}

		/// <summary>
		/// Each char is cast to byte, keeping only its low 8 bits, so names that differ only in
		/// those high bits hash to the same 20-byte id.
		/// </summary>
		public TopicId(string name) {
			byte [] byteName = new byte [name.Length];
			char [] charList = name.ToCharArray ();

			for (int i = 0; i < charList.Length; i++) {
				byteName [i] = (byte) charList[i];
			}

			byte [] rawId = md.ComputeHash (byteName);
			SetNodeId (rawId);
		}
	}
}
