/*
 * Describes one program on a channel as a storage record whose public fields map to columns of the
 * Program table, with an index declared on channelId and programId. An item is built empty, from a
 * DataRow returned by a query, or from a program XML node through FromXml. FromXml requires a
 * title and a start time, but only logs a bad duration. ProgramItemComparer sorts items by start
 * time.
 */
using System;
using System.Xml;
using System.Web;
using System.Data;
using System.Text;
using System.Collections.Generic;
using Pelbeza.Storage;
using log4net;

namespace Cyvidex
{
    [StorageAttribute("Program")]
    [StorageIndexAttribute(true, "ProgramItemIndex1", "channelId|programId")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ProgramItem : StorageItem
    {
        public class ProgramItemComparer : IComparer<ProgramItem>
        {
            /// <summary>
            /// Orders items by StartTime alone, earliest first, so two programs that start at the
            /// same moment compare as 0.
            /// </summary>
            public int Compare(ProgramItem Program1, ProgramItem Program2)
            {
                return DateTime.Compare(Program1.StartTime, Program2.StartTime);
            }
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        [StorageMemberAttribute(1, "channelId", "CHAR(32)", false, false)]
        public string ChannelId;
        [StorageMemberAttribute(2, "programId", "CHAR(32)", false, false)]
        public string ProgramId;
        [StorageMemberAttribute(3, "programName", "VARCHAR(64)", false, false)]
        public string ProgramName;
        [StorageMemberAttribute(4, "description", "VARCHAR(2048)", true, false)]
        public string Description;
        [StorageMemberAttribute(5, "link", "VARCHAR(255)", true, false)]
        public string Link;
        [StorageMemberAttribute(6, "linktext", "VARCHAR(255)", true, false)]
        public string LinkText;
        [StorageMemberAttribute(7, "guid", "VARCHAR(36)", true, false)]
        public string GUID;
        [StorageMemberAttribute(8, "pubDate", "DATETIME", false, false)]
        public DateTime PubDate;
        [StorageMemberAttribute(9, "category", "VARCHAR(64)", true, false)]
        public string Category;
        [StorageMemberAttribute(10, "rating", "VARCHAR(64)", true, false)]
        public string Rating;
        [StorageMemberAttribute(11, "geoRestriction", "VARCHAR(64)", false, false)]
        public string GeoRestriction;
        [StorageMemberAttribute(12, "startDate", "DATETIME", false, false)]
        public DateTime StartTime;
        [StorageMemberAttribute(13, "duration", "INTEGER", false, false)]
        public long Duration;
        /// <summary>
        /// Not a storage column, and no constructor sets it; callers assign it through Channel.
        /// </summary>
        private ProgramChannel channel;

        public ProgramChannel Channel
        {
            get
            {
                return channel;
            }
            set
            {
                channel = value;
            }
        }

        /// <summary>
        /// Strings start empty rather than null, and both DateTime fields hold DateTime.MinValue.
        /// </summary>
        public ProgramItem()
        {
            ChannelId = String.Empty;
            ProgramId = String.Empty;
            ProgramName = String.Empty;
            Description = String.Empty;
            Link = String.Empty;
            LinkText = String.Empty;
            GUID = String.Empty;
            PubDate = default(DateTime);
            Category = String.Empty;
            Rating = String.Empty;
            GeoRestriction = String.Empty;
            StartTime = default(DateTime);
            Duration = 0;
        }

        /// <summary>
        /// channelId, programId and programName are cast directly, so a DBNull in any of them
        /// throws InvalidCastException. The other columns fall back to an empty string or
        /// DateTime.MinValue.
        /// </summary>
        public ProgramItem(System.Data.DataRow Row)
        {
            ChannelId = (string)Row["channelId"];
            ProgramId = (string)Row["programId"];
            ProgramName = (string)Row["programName"];
            Description = (string)(Row["description"] != DBNull.Value ? Row["description"] : "");
            Link = (string)(Row["link"] != DBNull.Value ? Row["link"] : "");
            LinkText = (string)(Row["linktext"] != DBNull.Value ? Row["linktext"] : "");
            GUID = (string)(Row["guid"] != DBNull.Value ? Row["guid"] : "");
            PubDate = (DateTime)(Row["pubDate"] != DBNull.Value ? Row["pubDate"] : DateTime.MinValue);
            Category = (string)(Row["category"] != DBNull.Value ? Row["category"] : "");
            Rating = (string)(Row["rating"] != DBNull.Value ? Row["rating"] : "");
            GeoRestriction = (string)(Row["geoRestriction"] != DBNull.Value ? Row["geoRestriction"] : "");
            StartTime = (DateTime)(Row["startDate"] != DBNull.Value ? Row["startDate"] : DateTime.MinValue);
            // Going through ToString and long.Parse accepts whichever integer type the provider
            // returns, such as int or long, whereas unboxing with (long) would only accept a boxed
            // long.
            object x = Row["Duration"] != DBNull.Value ? Row["Duration"] : 0;
            Duration = long.Parse(x.ToString());
        }
        /// <summary>
        /// Includes only the ids, the name and the description.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Channel Id: " + ChannelId + " ");
            sb.Append("Program Id: " + ProgramId + " ");
            sb.Append("Program Name: " + ProgramName + " ");
            sb.Append("Program Desc: " + Description + " ");
            return sb.ToString();
        }

        /// <summary>
        /// The numeric programId is stored as its decimal string. Every failure in the title or
        /// start time ends in an XmlException.
        /// </summary>
        public static ProgramItem FromXml(string channelId, int programId, XmlNode node)
        {
            ProgramItem item = new ProgramItem();
            item.ChannelId = channelId;
            item.ProgramId = programId.ToString();
            // Title
            XmlNode titleNode = node.SelectSingleNode("title");
            // A node without a title element falls back to a name element.
            if (titleNode == null)
            {
                titleNode = node.SelectSingleNode("name");
            }
            if (titleNode == null)
            {
                throw new XmlException("Couldn't found program title");
            }
            // InnerXml keeps entities escaped, for example &amp;, and HtmlDecode turns them back
            // into characters. The title and description are trimmed before decoding, while the
            // link and link text are trimmed after it.
            item.ProgramName = HttpUtility.HtmlDecode(titleNode.InnerXml.Trim());

            // Description
            XmlNode descriptionNode = node.SelectSingleNode("description");
            if (descriptionNode != null)
                item.Description = HttpUtility.HtmlDecode(descriptionNode.InnerXml.Trim());
            else
                item.Description = "";
            // Link
            XmlNode linkNode = node.SelectSingleNode("link");
            if (linkNode != null)
                item.Link = HttpUtility.HtmlDecode(linkNode.InnerXml).Trim();
            else
                item.Link = "";
            // Link Text
            XmlNode linktextNode = node.SelectSingleNode("linktext");
            if (linktextNode != null)
                item.LinkText = HttpUtility.HtmlDecode(linktextNode.InnerXml).Trim();
            else
                item.LinkText = "";

            // Program Start Time
            XmlNode startNode = node.SelectSingleNode("start");
            if (startNode == null)
                throw new XmlException("Channel:" + channelId + " program:" + item.ProgramName + " doesn't have start time");
            // InnerXml is used untrimmed here, so a start value padded with whitespace has length
            // other than 14 and skips the reformatting below.
            string programStartDate = startNode.InnerXml;
            // The date may come in the following format YYYYmmDDhhMMss
            //                                           0123456789012345
            if (programStartDate.IndexOf('-') < 0 && programStartDate.Length == 14)
            {
                // Separators are inserted from the rightmost position leftward, so each insert
                // leaves the earlier offsets valid. YYYYmmDDhhMMss becomes YYYY-mm-DD hh:MM:ss.
                programStartDate = programStartDate.Insert(12, ":");
                programStartDate = programStartDate.Insert(10, ":");
                programStartDate = programStartDate.Insert(8, " ");
                programStartDate = programStartDate.Insert(6, "-");
                programStartDate = programStartDate.Insert(4, "-");
            }
            // DateTime.Parse follows the current culture. Any failure is replaced by an
            // XmlException naming the channel and program, and the original exception is
            // discarded.
            try
            {
                item.StartTime = DateTime.Parse(programStartDate);
            }
            catch
            {
                throw new XmlException("Couldn't parse startime on channel:" + channelId + " program:" + item.ProgramName);
            }

            // Duration
            item.Duration = 0;
            XmlNode durationNode = node.SelectSingleNode("duration");

            // With no duration element, durationNode is null and the resulting
            // NullReferenceException lands in the same catch. A missing or non-numeric duration
            // therefore only logs an error and leaves Duration at 0, and the item is still
            // returned.
            try
            {
                item.Duration = long.Parse(durationNode.InnerXml.Trim());
            }
            catch
            {
                log.Error("Couldn't parse duration on program:" + item.ProgramName + " channel:" + channelId);
            }

            return item;
        }
    }
}
