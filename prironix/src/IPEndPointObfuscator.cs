using System;
using System.Net;
using System.IO;
using System.Text;
using System.Reflection;

namespace prironix
{
	/// <summary>
	/// Summary description for IPEndPointObfuscator.
	/// </summary>
	internal class IPEndPointObfuscator
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		public IPEndPointObfuscator()
		{
		}

		public static byte[] ObfuscateToBytes(IPEndPoint ep)
		{
			if(ep == null) 
				return null;

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			ms.Seek(0, SeekOrigin.Begin);

			if(ep.Address.GetAddressBytes().Length == 4)
			{
				// IPv4 addresses
				// NAT devices often rewrite IP header information within payload so we need to mangle the header ourselves
				bw.Write((byte)~ep.Address.GetAddressBytes()[0]);
				bw.Write((byte)~ep.Address.GetAddressBytes()[1]);
				bw.Write((byte)~ep.Address.GetAddressBytes()[2]);
				bw.Write((byte)~ep.Address.GetAddressBytes()[3]);
				bw.Write(BitConverter.GetBytes(~ep.Port)[0]);
				bw.Write(BitConverter.GetBytes(~ep.Port)[1]);
				bw.Write(BitConverter.GetBytes(~ep.Port)[2]);
				bw.Write(BitConverter.GetBytes(~ep.Port)[3]);
			}
			else
			{
				bw.Write(ep.Address.GetAddressBytes());
				bw.Write(ep.Port);
			}

			return ms.ToArray();
		}
		
		public static IPEndPoint DeObfuscate(byte[] epBytes)
		{
			if(epBytes == null) 
				return null;

			try
			{
				if(epBytes.Length == 8)
				{
					//IPv4 address
					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < 4; i++)
					{
						sb.Append((byte)~epBytes[i]);
						if(i < 3)
						{
							sb.Append(".");
						}
					}
					IPAddress ip = IPAddress.Parse(sb.ToString());
					byte[] port = new byte[4];
					port[0] = (byte)~(byte)epBytes[4];
					port[1] = (byte)~(byte)epBytes[5];
					port[2] = (byte)~(byte)epBytes[6];
					port[3] = (byte)~(byte)epBytes[7];

					// Inverting each port byte again gives back the original port value.
					return new IPEndPoint(ip, BitConverter.ToInt32(port, 0));
				}
				else if (epBytes.Length == 20)
				{
					//IPv6 address
					MemoryStream ms = new MemoryStream(epBytes);
					BinaryReader br = new BinaryReader(ms);
				
					return new IPEndPoint(new IPAddress(br.ReadBytes(16)), br.ReadInt32());
				}
				else
				{
					throw new ArgumentException("Unknown type");
				}
			}
			catch(Exception ex)
			{
				// Any other length, and any parse failure, is logged and yields null, the same
				// result as a null input.
				log.Error(ex);
				return null;
			}
		}

		


	}
}
