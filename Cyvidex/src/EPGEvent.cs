using System;
using System.Collections;
using System.Runtime.Serialization;
using Pelbeza.Sys.FastSerializer;

namespace Cyvidex
{
	/// <summary>
	/// A channel update event of the pushed EPG (EPGListenerTest): a tag such as SUBSCRIBE,
	/// ADD_CHANNEL or REMOVE_CHANNEL, its XML data and named header values, sent with the fast
	/// serializer.
	/// </summary>
	public class EPGEvent : IFastSerializable
	{
		private string tag;
		private string data;
		private Hashtable headers = new Hashtable();

		public EPGEvent(string tag, string data)
		{
			this.tag = tag;
			this.data = data;
		}

		public EPGEvent(FastSerializationInfo info, StreamingContext context)
		{
			SerializationReader reader = SerializationReader.GetReader(info, "EPGEvent");
			tag = reader.ReadString();
			data = reader.ReadString();
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string name = reader.ReadString();
				headers[name] = reader.ReadString();
			}
		}

		public void GetObjectData(FastSerializationInfo info, StreamingContext context)
		{
			SerializationWriter writer = SerializationWriter.GetWriter();
			writer.Write(tag);
			writer.Write(data);
			writer.Write(headers.Count);
			foreach (DictionaryEntry header in headers)
			{
				writer.Write((string)header.Key);
				writer.Write((string)header.Value);
			}
			writer.AddToInfo(info, "EPGEvent");
		}

		public string Tag
		{
			get { return tag; }
		}

		public string Data
		{
			get { return data; }
		}

		/// <summary>
		/// Null when the event has no such header.
		/// </summary>
		public string GetHeaderValue(string name)
		{
			return (string)headers[name];
		}
	}
}
