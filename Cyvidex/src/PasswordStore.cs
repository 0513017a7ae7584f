using System;
using System.Collections;
using System.Xml;

namespace Cyvidex
{
    /// <summary>
    /// The remembered sign-in: the email last used and a password per email, kept in the
    /// SettingsStore folder (file "passwords" unless Load names another).
    /// </summary>
    public class PasswordStore : SettingsStore
    {
        private string name = "passwords";
        private Hashtable passwords = new Hashtable();
        private string lastEmail = string.Empty;

        public string LastEmail
        {
            get { return lastEmail; }
            set { lastEmail = value; }
        }

        public void Load(string name)
        {
            this.name = name;
            passwords.Clear();
            Read(name);
        }

        public void Save()
        {
            Write(name);
        }

        /// <summary>
        /// An empty string when no password is kept for the email.
        /// </summary>
        public string GetPassword(string email)
        {
            string password = (string)passwords[email];
            return password == null ? string.Empty : password;
        }

        public void SetPassword(string email, string password)
        {
            passwords[email] = password;
        }

        protected override void ReadElements(XmlElement root)
        {
            base.ReadElements(root);
            foreach (XmlElement element in root.GetElementsByTagName("password"))
            {
                passwords[element.GetAttribute("email")] = element.InnerText;
            }
        }

        protected override void WriteElements(XmlElement root)
        {
            base.WriteElements(root);
            foreach (DictionaryEntry entry in passwords)
            {
                XmlElement element = root.OwnerDocument.CreateElement("password");
                element.SetAttribute("email", (string)entry.Key);
                element.InnerText = (string)entry.Value;
                root.AppendChild(element);
            }
        }
    }
}
