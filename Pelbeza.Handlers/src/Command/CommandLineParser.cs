using System;
using System.Collections;

namespace Pelbeza.Handlers.Command
{
	/// <summary>
	/// Summary description for CommandLineParser.
	/// </summary>
	public class CommandLineParser
	{
		/// <summary>
		/// Private constructor; the class is used only through the static Parse method.
		/// </summary>
		private CommandLineParser()
		{
		}

		/// <summary>
		/// Parses string to array of strings. 
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static string []Parse(String str)
		{
            // Null or empty input yields an empty array rather than null.
            if (str == null || str.Length == 0)
            {
                return new string[] { };
            }
            str = str.Trim();

            // With no space after trimming, the whole input is returned as a single argument,
            // quotes and all.
            int ind = str.Trim().IndexOf(" ");	

            if (ind == -1)	// one word
            {
                return new string[] { str };
            }

            int len = str.Length;
            ArrayList list = new ArrayList();
            while(len > 0)
            {
                if(str[0] == '"')
                {
                    // A quoted token ends at the next matching quote not preceded by a backslash,
                    // or at the end of the input when the quote is not closed; the loop skips
                    // escaped quotes.
                    int l = str.IndexOf("\"",1,str.Length-1);
                    while(l > 0 && str[l-1] == '\\')
                        l = str.IndexOf("\"",l+1,str.Length-l-1);
                    ind = (l == -1) ? len : l + 1;
                }
                if(str[0] == '\'')
                {
                    int l = str.IndexOf("'",1,str.Length-1);
                    while(l > 0 && str[l-1] == '\\')
                        l = str.IndexOf("'",l+1,str.Length-l-1);
                    ind = (l == -1) ? len : l + 1;
                }
                // Outside quotes, ind is the first space, so the token runs up to it; inside
                // quotes it includes the closing quote.
                string s = str.Substring(0,ind);
                int k = len - ind;
                str = str.Substring(ind,k).Trim();
                // Only double quotes are stripped from tokens, so single-quoted arguments keep
                // their quote characters.
                list.Add(s.Trim(new char[]{'"'}));
                len = str.Length;
                ind = str.IndexOf(" ");
                if(ind == -1)
                {
                    // The last token gets leading and trailing double quotes and spaces trimmed;
                    // an empty remainder adds nothing.
                    string temp = str.Trim(new char[]{'"',' '});
                    if(temp.Length > 0)
                        list.Add(temp);
                    break;
                }
            }
			return (string [])list.ToArray(typeof(string));
		}
	}
}
