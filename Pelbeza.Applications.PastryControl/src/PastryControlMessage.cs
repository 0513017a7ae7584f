/*
 * Carries a named control message with a string-keyed parameter table, and saves or restores both
 * through the fast serializer in a fixed order.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Pelbeza.Sys.FastSerializer;

namespace Pelbeza.Applications.PastryControl
{
	[Serializable]
	public class PastryControlMessage : IFastSerializable
	{
		public static string ROUTE_KEY = "route";
		public static string SENDTO_KEY = "sendto";
		public static string DELIVERTO_KEY = "deliverto";
		public static string REPLYTO_KEY = "replyto";
		public static string FROMID_KEY = "fromid";
		public static string FROMADDRESS_KEY = "fromaddress";
		public static string SEQUENCE_NUMBER = "sequenceno";

		public string name;
		public Hashtable parameters;


		public PastryControlMessage(string name)
		{
			this.name = name;
			parameters = new Hashtable();
			// Every new message starts with route "deliver" and sequence number "0", both stored
			// as strings; Add would throw if a key were added twice.
			parameters.Add(ROUTE_KEY, "deliver");
			parameters.Add(SEQUENCE_NUMBER, "0");
		}


		/// <summary>
		/// Restores fields in the same order GetObjectData writes them (name, then parameters),
		/// under the same "PastryControlMessage" tag.
		/// </summary>
		public PastryControlMessage(FastSerializationInfo info, StreamingContext context)
		{
			SerializationReader sr = SerializationReader.GetReader(info, "PastryControlMessage");
			name = ((BinaryReader) sr).ReadString();
			parameters = (Hashtable) sr.ReadObject();
		}

		#region IFastSerializable
		void IFastSerializable.GetObjectData(FastSerializationInfo info, StreamingContext context) {
			SerializationWriter sw = SerializationWriter.GetWriter();
			((BinaryWriter) sw).Write(name);
			sw.WriteObject(parameters);
			// Stores the written data in info under the tag the deserializing constructor looks
			// up.
			sw.AddToInfo(info, "PastryControlMessage");
		}
		#endregion

		public override string ToString() {
			StringBuilder output = new StringBuilder();
			output.Append("PastryControlMessage {\r\n  " + name + "\r\n");
			// Hashtable order is unspecified, so parameter lines may appear in any order.
			IDictionaryEnumerator it = parameters.GetEnumerator();
			while(it.MoveNext())
				output.AppendFormat("    {0}:{1}\r\n", it.Key, it.Value);
			output.Append("}");
			
			return output.ToString();
		}
	}
}
