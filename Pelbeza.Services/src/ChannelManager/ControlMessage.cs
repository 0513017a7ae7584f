using System;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Specialized;
using System.Collections;
using System.IO;
using Pelbeza.Services.ChannelManager.Interfaces;
using log4net;
using System.Reflection;

namespace Pelbeza.Services.ChannelManager {
	/// <summary>
	/// Summary description for ControlMessage.
	/// </summary>
	public class ControlMessage : IXmlSerializable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// Bakery public key
		private static string bakery_publickey = "<RSAKeyValue><Modulus>vEDOV/vzl1agHa5MU7vK/0vStQ2WJ5hesQi6LB6lOZE5OzbKlrPkjLd/mibKg3J+ZVOB2U29tXoWobQRjWTX8ODyMNlr9jVe3g+s1t3GGAwWQkqmI5xgmCkGamQ4pNEvsAg4EPiEVDrfu2ZQpvdT213y37yyEsAKFDeoZQa3MX0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		private const String NS = "";

		private String body;
		
		public String Body {
			get { return body; }
			set { body = value; }
		}

		/// <summary>
		/// ListDictionary enumerates in insertion order, so headers are written in the order they
		/// were added.
		/// </summary>
		private ListDictionary headers = new ListDictionary();

		/// <summary>
		/// Ver metodos para añadir/eliminar/consultar cabeceras.
		/// </summary>
		public void AddHeader(String name, String value) 
		{
			headers.Add(name, value);
		}
		
		public void RemoveHeader(String name) 
		{
			headers.Remove(name);
		}

		public void ClearHeaders() 
		{
			headers.Clear();
		}
			
		public bool ContainsHeader(String name)
		{
			return headers.Contains(name);
		}
		
		public String GetHeader(String name) 
		{
			// Returns null when the header is absent.
			return (String) headers[name];
		}

		/// <summary>
		/// Obtiene el enumerador de cabeceras.
		/// </summary>
		/// <returns>
		/// Diccionario que contiene las cabeceras del mensaje.
		/// </returns>
		public IDictionaryEnumerator GetEnumeratorForHeaders()
		{
			return headers.GetEnumerator();
		}
		
		/// <summary>
		/// Serializa mensaje y devuelve un array de bytes.
		/// </summary>
		/// <returns></returns>
		public Byte[] ToXmlByteArray()
		{
			Stream stream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			
			XmlSerializer serializer = new XmlSerializer(GetType(), new XmlRootAttribute("message"));
			serializer.Serialize(writer, this);
			
			return (stream as MemoryStream).ToArray();
		}

		/// <summary>
		/// Serializa un array de bytes que representan a un mensaje XML.
		/// </summary>
		/// <param name="input">
		/// La representación del mensaje XML
		/// </param>
		/// <returns>
		/// Mensaje serializado.
		/// </returns>
		public static ControlMessage FromXmlByteArray(Byte[] input)
		{
			Stream stream = new MemoryStream(input);
			XmlTextReader reader = new XmlTextReader(stream);
			// With no resolver, external DTDs and entities named in incoming bytes are not
			// fetched.
			reader.XmlResolver = null;

			XmlSerializer serializer = new XmlSerializer(typeof(ControlMessage), new XmlRootAttribute("message"));

			return (ControlMessage) serializer.Deserialize(reader);
		}
		
		#region IXmlSerializable Members

		public XmlSchema GetSchema() 
		{
			// es == null para serialización estática
			return null;
		}

		public void ReadXml(XmlReader reader) 
		{
			// Clearing first keeps headers from an earlier read out of a reused instance.
			ClearHeaders();

			reader.ReadStartElement("message", NS);

			do {
				reader.MoveToContent();

				// Other nodes fall to continue, which in a do-while still runs reader.Read() to
				// advance.
				switch (reader.LocalName) {
					case "header":
						reader.MoveToFirstAttribute();
						
						reader.ReadAttributeValue();
						
						// The header name is taken from the first attribute, whatever that
						// attribute is called.
						String name = reader.GetAttribute(0);
						
						reader.MoveToElement();
	
						String value = reader.ReadString();
						
						// A repeated header name throws, since ListDictionary.Add rejects
						// duplicate keys.
						AddHeader(name, value);
						break;
						
					case "body":
						body = reader.ReadString();
						break;
					default:
						continue;
				}
			} while (reader.Read());
		}

		public void WriteXml(XmlWriter writer) 
		{				
			// The serializer writes and closes the "message" root element around this content.
			DictionaryEntry entry;
			IDictionaryEnumerator enumerator = GetEnumeratorForHeaders();
			
			while (enumerator.MoveNext()) {
				entry = (DictionaryEntry) enumerator.Current;

				writer.WriteStartElement("header", NS);
				writer.WriteAttributeString("name", "", entry.Key.ToString());
				writer.WriteString(entry.Value.ToString());
				writer.WriteEndElement();
			}

			writer.WriteStartElement("body", NS);
			// Written as CDATA so markup in the body survives, and ReadString returns the CDATA
			// text on reading.
			writer.WriteCData(body);
			writer.WriteEndElement();
		}

		/// <summary>
		/// This method is used by the web service, to securely receive
		/// control messages, that can't be verified because they don't have a signature
		/// </summary>
		internal void SecureChannel() {
			secure = true;
		}

		private bool secure = false;

		/// <summary>
		/// Devuelve true si el mensaje ha sido firmado correctamente.
		/// </summary>
		/// <returns></returns>
		public bool isValid() {
			// Messages marked through SecureChannel bypass the signature check entirely.
			if (secure == true) {
				return true;
			}

			// A missing signature header gives null here, which Verify rejects.
			return ControlMessage.Verify(Body, GetHeader("signature"));
		}
		
		/// <summary>
		/// Método estático que devuelve true la firma pasada por parametros
		/// es válida para la cadena toVerify.
		/// </summary>
		public static bool Verify(string toVerify, string signature) 
		{
			if (toVerify == null || signature == null) {
				return false;
			}
			
			log.Info("ControlMessage: Attempting to verify signature");

			CspParameters csp = new CspParameters();
			// Uses the machine key store rather than the current user's profile.
			csp.Flags = CspProviderFlags.UseMachineKeyStore;
 
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp);

			// Only the public key is loaded, so this provider can verify but not sign.
			rsa.FromXmlString(bakery_publickey);

			Byte[]	bytesToVerify ; 
			Byte[]	signedBytes;
			
			bytesToVerify=System.Text.Encoding.UTF8.GetBytes(toVerify); 
			// A malformed base64 signature throws FormatException rather than returning false.
			signedBytes=System.Convert.FromBase64String(signature); 

			// Body is checked as its UTF-8 bytes against an RSA signature over their SHA1 hash.
			if (rsa.VerifyData(bytesToVerify, "SHA1", signedBytes)) 
			{ 
				log.Info("ControlMessage: Signature verified");
				return true; 
			} else {
				log.Warn("ControlMessage: Signature is INVALID!");
				return false;
			}
		}
		#endregion
	}
}
