using System;
using System.Runtime.Serialization;
using Pelbeza.Sys.FastSerializer;

using AnnealingStream;

namespace Pelbeza.SplitStream.Provider
{
#if !(PocketPC || Smartphone || WindowsCE || MONOTOUCH)
	[Serializable]
#endif
	public class SSChannelId : TopicId, IFastSerializable
	{
		private string channelName;
		public string ChannelName
		{
			get { return  this.channelName; }
		}

		public SSChannelId(FastSerializationInfo info, StreamingContext context) :
			base(info, context)
		{
			SerializationReader sr = SerializationReader.GetReader(info, "SSChannelId");
			this.channelName = sr.ReadString();
		}

		public override void GetObjectData
			(FastSerializationInfo info, StreamingContext context) 
		{
			base.GetObjectData(info, context);
			SerializationWriter sw = SerializationWriter.GetWriter();
			sw.Write(this.channelName);
			sw.AddToInfo(info, "SSChannelId");
		}


		public SSChannelId(string channelName):
			base(channelName)
		{
			SetDomainAtLevel(0, 0);
			this.channelName = channelName;
		}
	}
}
