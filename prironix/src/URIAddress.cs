using System;
using System.Net;
using System.Runtime.Serialization;
using AnnealingStream;
using Pelbeza.Sys.FastSerializer;

namespace prironix
{
	/// <summary>
	/// The physical address of a node in prironix: its URI (pcp://machine:ip:ticks) and every
	/// endpoint it can be reached on, directly or through its traffic relay.
	/// </summary>
	[Serializable]
	public class URIAddress : NodePhysicalAddress, IFastSerializable
	{
		private string addressURI;
		private bool failed;
		private IPEndPoint ipv4LocalEndPoint;
		private IPEndPoint ipv4PublicEndPoint;
		private IPEndPoint ipv6EndPoint;
		private IPEndPoint relayIPv4EndPoint;
		private IPEndPoint relayIPv6EndPoint;

		public URIAddress()
		{
		}

		public URIAddress(string uri)
		{
			addressURI = uri;
		}

		public URIAddress(FastSerializationInfo info, StreamingContext context)
		{
			SerializationReader reader = SerializationReader.GetReader(info, "URIAddress");
			addressURI = reader.ReadString();
			ipv4LocalEndPoint = ReadEndPoint(reader);
			ipv4PublicEndPoint = ReadEndPoint(reader);
			ipv6EndPoint = ReadEndPoint(reader);
			relayIPv4EndPoint = ReadEndPoint(reader);
			relayIPv6EndPoint = ReadEndPoint(reader);
		}

		public void GetObjectData(FastSerializationInfo info, StreamingContext context)
		{
			SerializationWriter writer = SerializationWriter.GetWriter();
			writer.Write(addressURI);
			WriteEndPoint(writer, ipv4LocalEndPoint);
			WriteEndPoint(writer, ipv4PublicEndPoint);
			WriteEndPoint(writer, ipv6EndPoint);
			WriteEndPoint(writer, relayIPv4EndPoint);
			WriteEndPoint(writer, relayIPv6EndPoint);
			writer.AddToInfo(info, "URIAddress");
		}

		private static void WriteEndPoint(SerializationWriter writer, IPEndPoint ep)
		{
			writer.Write(ep == null ? null : ep.Address.GetAddressBytes());
			writer.Write(ep == null ? 0 : ep.Port);
		}

		private static IPEndPoint ReadEndPoint(SerializationReader reader)
		{
			byte[] address = reader.ReadByteArray();
			int port = reader.ReadInt32();
			return address == null ? null : new IPEndPoint(new IPAddress(address), port);
		}

		public string AddressURI
		{
			get { return addressURI; }
			set { addressURI = value; }
		}

		public IPEndPoint IPv4LocalEndPoint
		{
			get { return ipv4LocalEndPoint; }
			set { ipv4LocalEndPoint = value; }
		}

		public IPEndPoint IPv4PublicEndPoint
		{
			get { return ipv4PublicEndPoint; }
			set { ipv4PublicEndPoint = value; }
		}

		public IPEndPoint IPv6EndPoint
		{
			get { return ipv6EndPoint; }
			set { ipv6EndPoint = value; }
		}

		public IPEndPoint RelayIPv4EndPoint
		{
			get { return relayIPv4EndPoint; }
			set { relayIPv4EndPoint = value; }
		}

		public IPEndPoint RelayIPv6EndPoint
		{
			get { return relayIPv6EndPoint; }
			set { relayIPv6EndPoint = value; }
		}

		public override bool Failed
		{
			get { return failed; }
			set { failed = value; }
		}

		public override string ToString()
		{
			return addressURI;
		}
	}
}
