using System;
using Pelbeza.Sys;
using AnnealingStream;

using System.Runtime.Serialization;
using Pelbeza.Sys.FastSerializer;

namespace Pelbeza.SplitStream.Provider
{
#if !(PocketPC || Smartphone || WindowsCE || MONOTOUCH)
	[Serializable]
#endif
	public class SplitEvent : IFastSerializable
	{
		public long time;
		public byte priority;
		public byte stripenum;
		public byte[] payload = null;

		#region IFastSerializable Members

		public SplitEvent( FastSerializationInfo info, StreamingContext context )
		{
			SerializationReader sr = SerializationReader.GetReader( info, "SplitEvent" );
			this.time = sr.ReadInt64();
			this.priority = sr.ReadByte();
			this.stripenum = sr.ReadByte();
			this.payload = sr.ReadByteArray();
		}

		public virtual void GetObjectData
			( FastSerializationInfo info, StreamingContext context ) 
		{
			SerializationWriter sw = SerializationWriter.GetWriter();
			sw.Write(this.time);
			sw.Write(this.priority);
			sw.Write(this.stripenum);
			sw.Write(this.payload);
			sw.AddToInfo( info, "SplitEvent" );
		}

		#endregion

		public SplitEvent() {}

		public void CopyTo(SplitEvent destination)
		{
			destination.time = this.time;
			destination.stripenum = this.stripenum;
			destination.payload = this.payload; //copying a reference isn't perfect but is more efficient
			destination.priority = this.priority;
		}

		public SplitEvent(long time, byte stripenum)
		{
			this.time = time;
			this.stripenum = stripenum;
		}

		public override bool Equals (Object obj)
		{
			if (obj == null) return false;
			if (this.GetType() != obj.GetType()) return false;
			SplitEvent ev = (SplitEvent)obj;
			if (time != ev.time || priority != ev.priority ||
				stripenum != ev.stripenum) return false;
			if (payload == null || ev.payload == null) return payload == ev.payload;
			if (payload.Length != ev.payload.Length) return false;
			for (int i=0; i < payload.Length; i++)
			{
				if (payload[i] != ev.payload[i]) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			int h = 0;
			h ^= time.GetHashCode();
			h ^= priority.GetHashCode();
			h ^= stripenum.GetHashCode();
			if (payload != null)
				foreach (byte b in payload) h = h * 31 + b;

			return h;
		}
	}
}
