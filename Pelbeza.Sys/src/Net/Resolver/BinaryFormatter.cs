/*
 * Serializes a DNSMessage into the DNS wire layout as a byte array. It writes a twelve-byte header
 * of six 16-bit fields, then the question records, then the answer, authority and additional
 * records in that order. Each multi-byte value passes through HostToNetworkOrder before
 * BinaryWriter, which writes little-endian, so on a little-endian host the bytes leave big-endian.
 * Questions carry a name, type and class; the three resource sections add a 32-bit TTL, a 16-bit
 * data length and the raw data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net;

namespace Pelbeza.Sys.Net.Resolver
{

	public class BinaryFormatter : IDNSRequestFormatter
	{
		#region IDNSRequestFormat Members

		public object Format(DNSMessage input)
		{
			MemoryStream stm = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stm);
			short word = IPAddress.HostToNetworkOrder(input.header.id);
			writer.Write(word);

			word = IPAddress.HostToNetworkOrder(input.header.flags);
			writer.Write(word);

			word = IPAddress.HostToNetworkOrder(input.header.nQuestions);
			writer.Write(word);

			word = IPAddress.HostToNetworkOrder(input.header.nAnswers);
			writer.Write(word);

			word = IPAddress.HostToNetworkOrder(input.header.nAuthorities);
			writer.Write(word);

			word = IPAddress.HostToNetworkOrder(input.header.nAdditionals);
			writer.Write(word);

			// The header counts are written as given, not taken from the lists. These checks run
			// only in debug builds, and the loops below write whatever the lists hold.
			Debug.Assert(input.header.nQuestions == input.questions.Count);
			Debug.Assert(input.header.nAnswers == input.answers.Count);
			Debug.Assert(input.header.nAuthorities == input.authorities.Count);
			Debug.Assert(input.header.nAdditionals == input.additionals.Count);

			for(int i=0; i< input.questions.Count; i++)
			{
				DNSBodyMessage msg = (DNSBodyMessage)input.questions[i];

				//get the name
				string[] subQuestions = msg.name.Split('.');
				for(int j=0; j< subQuestions.Length; j++)
				{
					writer.Write((byte)subQuestions[j].Length);
					writer.Write(Encoding.UTF8.GetBytes(subQuestions[j]));
				}
				writer.Write( (byte)0 ); //Sub question domain name end with 0 byte

				word = IPAddress.HostToNetworkOrder((short)msg.type);
				writer.Write(word);

				word = IPAddress.HostToNetworkOrder((short)msg.cls);
				writer.Write(word);
			}

			for(int i=0; i< input.answers.Count; i++)
			{
				// Each entry in the answer, authority and additional lists must be a
				// DNSBodyMessage2, or the cast throws.
				DNSBodyMessage2 msg = (DNSBodyMessage2)input.answers[i];

				//get the name
				string[] subQuestions = msg.name.Split('.');
				for(int j=0; j< subQuestions.Length; j++)
				{
					writer.Write((byte)subQuestions[j].Length);
					writer.Write(Encoding.UTF8.GetBytes(subQuestions[j]));
				}
				writer.Write( (byte)0 ); //Sub question domain name end with 0 byte

				word = IPAddress.HostToNetworkOrder((short)msg.type);
				writer.Write(word);

				word = IPAddress.HostToNetworkOrder((short)msg.cls);
				writer.Write(word);

				// The TTL is the only 32-bit field in a record.
				int longWord = IPAddress.HostToNetworkOrder(msg.ttl);
				writer.Write(longWord);

				// dataLength is written as stored, not computed from userData, so the caller must
				// keep the two in step.
				word = IPAddress.HostToNetworkOrder(msg.dataLength);
				writer.Write(word);
				
				writer.Write(msg.userData);
			}

			for(int i=0; i< input.authorities.Count; i++)
			{
				DNSBodyMessage2 msg = (DNSBodyMessage2)input.authorities[i];

				//get the name
				string[] subQuestions = msg.name.Split('.');
				for(int j=0; j< subQuestions.Length; j++)
				{
					writer.Write((byte)subQuestions[j].Length);
					writer.Write(Encoding.UTF8.GetBytes(subQuestions[j]));
				}
				writer.Write( (byte)0 ); //Sub question domain name end with 0 byte

				word = IPAddress.HostToNetworkOrder((short)msg.type);
				writer.Write(word);

				word = IPAddress.HostToNetworkOrder((short)msg.cls);
				writer.Write(word);

				int longWord = IPAddress.HostToNetworkOrder(msg.ttl);
				writer.Write(longWord);

				word = IPAddress.HostToNetworkOrder(msg.dataLength);
				writer.Write(word);

				writer.Write(msg.userData);
			}

			for(int i=0; i< input.additionals.Count; i++)
			{
				DNSBodyMessage2 msg = (DNSBodyMessage2)input.additionals[i];

				//get the name
				string[] subQuestions = msg.name.Split('.');
				for(int j=0; j< subQuestions.Length; j++)
				{
					writer.Write((byte)subQuestions[j].Length);
					writer.Write(Encoding.UTF8.GetBytes(subQuestions[j]));
				}
				writer.Write( (byte)0 ); //Sub question domain name end with 0 byte

				word = IPAddress.HostToNetworkOrder((short)msg.type);
				writer.Write(word);

				word = IPAddress.HostToNetworkOrder((short)msg.cls);
				writer.Write(word);

				int longWord = IPAddress.HostToNetworkOrder(msg.ttl);
				writer.Write(longWord);

				word = IPAddress.HostToNetworkOrder(msg.dataLength);
				writer.Write(word);

				writer.Write(msg.userData);
			}

			// The result is a byte[] returned as object, to match the IDNSRequestFormatter
			// signature.
			return stm.ToArray();
		}

		#endregion
	}
}
