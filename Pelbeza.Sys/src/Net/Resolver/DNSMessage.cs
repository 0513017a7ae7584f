using System;
using System.Collections;
using System.Threading;
using System.Xml.Serialization;

namespace Pelbeza.Sys.Net.Resolver
{
	/// <summary>
	/// The fixed DNS header: id, flags and the count of each section.
	/// </summary>
	public class DNSHeader
	{
		public short id;
		public short flags;
		public short nQuestions;
		public short nAnswers;
		public short nAuthorities;
		public short nAdditionals;
	}

	/// <summary>
	/// A question: name, type and class.
	/// </summary>
	[XmlInclude(typeof(DNSBodyMessage2))]
	public class DNSBodyMessage
	{
		public string name;
		public Constants.RRType type;
		public Constants.RRClass cls;
	}

	/// <summary>
	/// A resource record: a question with time to live and data.
	/// </summary>
	public class DNSBodyMessage2 : DNSBodyMessage
	{
		public int ttl;
		public short dataLength;
		public byte[] userData;
	}

	/// <summary>
	/// A DNS message, sent as wire bytes by BinaryFormatter or as XML by TextFormatter.
	/// </summary>
	public class DNSMessage
	{
		private static int lastId;

		public DNSHeader header = new DNSHeader();
		[XmlArrayItem(typeof(DNSBodyMessage))]
		public ArrayList questions = new ArrayList();
		[XmlArrayItem(typeof(DNSBodyMessage2))]
		public ArrayList answers = new ArrayList();
		[XmlArrayItem(typeof(DNSBodyMessage2))]
		public ArrayList authorities = new ArrayList();
		[XmlArrayItem(typeof(DNSBodyMessage2))]
		public ArrayList additionals = new ArrayList();

		/// <summary>
		/// A host address query for name that carries data in an additional record.
		/// </summary>
		public static DNSMessage CreateSimpleRequest(string name, byte[] data)
		{
			DNSMessage request = new DNSMessage();
			request.header.id = (short)Interlocked.Increment(ref lastId);
			request.header.flags = unchecked((short)Constants.queryRecursiveFlag);
			DNSBodyMessage question = new DNSBodyMessage();
			question.name = name;
			question.type = Constants.RRType.hostAddress;
			question.cls = Constants.RRClass.internet;
			request.AddQuestion(question);
			request.AddAdditional(Record(question, data));
			return request;
		}

		/// <summary>
		/// The reply with the given id and error to question, answering with answer and carrying
		/// additional in an additional record (each left out when null).
		/// </summary>
		public static DNSMessage CreateSimpleResponse(short id, DNSBodyMessage question, Constants.ErrorFlag error, byte[] answer, byte[] additional)
		{
			DNSMessage response = new DNSMessage();
			response.header.id = id;
			response.header.flags = unchecked((short)(Constants.responseFlag | (int)error));
			response.AddQuestion(question);
			if (answer != null)
			{
				response.answers.Add(Record(question, answer));
				response.header.nAnswers = (short)response.answers.Count;
			}
			if (additional != null)
				response.AddAdditional(Record(question, additional));
			return response;
		}

		private void AddQuestion(DNSBodyMessage question)
		{
			questions.Add(question);
			header.nQuestions = (short)questions.Count;
		}

		private void AddAdditional(DNSBodyMessage2 record)
		{
			additionals.Add(record);
			header.nAdditionals = (short)additionals.Count;
		}

		private static DNSBodyMessage2 Record(DNSBodyMessage question, byte[] data)
		{
			DNSBodyMessage2 record = new DNSBodyMessage2();
			record.name = question.name;
			record.type = question.type;
			record.cls = question.cls;
			record.ttl = Constants.defaultTtl;
			record.dataLength = (short)data.Length;
			record.userData = data;
			return record;
		}
	}
}
