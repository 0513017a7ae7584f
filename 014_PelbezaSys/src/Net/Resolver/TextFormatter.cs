using System.IO;
using System.Xml.Serialization;

namespace Pelbeza.Sys.Net.Resolver
{
	public class TextFormatter : IDNSRequestFormatter
	{
		#region IDNSRequestFormatter Members

		public object Format(DNSMessage input)
		{
			// Messages with no additional records produce null, not an empty document.
			if(input.additionals.Count == 0)
				return null;

			// Serializes the whole message to XML and returns the bytes.
			XmlSerializer serializer = new XmlSerializer(typeof(DNSMessage));
			MemoryStream stm = new MemoryStream();
			serializer.Serialize(stm, input);

			return stm.ToArray();
		}
		#endregion
	}
}
