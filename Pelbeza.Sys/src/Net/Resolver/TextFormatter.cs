/*
 * Serializes a DNSMessage to XML with XmlSerializer and returns the bytes, as an alternative to
 * the binary wire formatter.
 */
using System.IO;
using System.Xml.Serialization;

namespace Pelbeza.Sys.Net.Resolver
{
	public class TextFormatter : IDNSRequestFormatter
	{
		#region IDNSRequestFormatter Members

		public object Format(DNSMessage input)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(DNSMessage));
			MemoryStream stm = new MemoryStream();
			serializer.Serialize(stm, input);

			return stm.ToArray();
		}
		#endregion
	}
}
