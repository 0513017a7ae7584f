// The accounts file of the stand-ins (data/accounts.xml), read at each request: who may sign in to
// the web service and with what (channels, user streams, an update offered at sign-in), and the
// Twitter credentials each account posts with.
using System.Xml;

namespace StandIns
{
	public class Accounts
	{
		private string file;

		public Accounts(string file)
		{
			this.file = file;
		}

		/// <summary>
		/// The element at path under an account (the account itself for "") whose name and
		/// password attributes are the ones given, or null.
		/// </summary>
		public XmlElement Find(string path, string name, string password)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			foreach (XmlElement e in doc.SelectNodes("/accounts/account" + path))
			{
				if (e.GetAttribute("name") == name && e.GetAttribute("password") == password)
				{
					return e;
				}
			}
			return null;
		}
	}
}
