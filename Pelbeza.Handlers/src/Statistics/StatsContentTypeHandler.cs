/*
 * Applies statistics control messages by reading the first CDATA section of the message body and
 * then acting on the first header that matches, checked in the order add, remove, update, start,
 * stop. The add, remove and update actions pass the raw CDATA text to a new StatsXmlConfig. The
 * start and stop actions parse that text as XML and call StatisticsLog once for each
 * /statsMessage/item, passing the item's inner XML. A message with none of these headers does
 * nothing.
 */
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.Services.Statistics;
using System.Xml;
using System.Reflection;
using log4net;

namespace Pelbeza.Handlers.Statistics
{
    public class StatsContentTypeHandler: IContentTypeHandler
    {
        #region IContentTypeHandler Members

        public static string HandlerName { get { return "statistics"; } }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void HandleContent(ControlMessage message, ISyncProtocolClient client)
        {
            string data = string.Empty;

            // The body is read as an element fragment with DTD processing prohibited and no
            // resolver, so no DTD or external resource is loaded while scanning.
            XmlTextReader reader = new XmlTextReader(message.Body, XmlNodeType.Element, null);
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.CDATA)
                {
                    data = reader.Value;
                    // Only the first CDATA node is used, and any later ones are ignored.
                    break;
                }
            }

            // A body with no CDATA leaves data empty and stops here, and CDATA shorter than five
            // characters is rejected the same way.
            if (data.Length < 5)
            {
                log.Error("Body on control message is not valid.");
                return;
            }

            //add
            if (message.ContainsHeader("add"))
            {
                StatsXmlConfig config = new StatsXmlConfig();
                config.AddConfigValue(data);
            }

            //remove
            else if (message.ContainsHeader("remove"))
            {
                StatsXmlConfig config = new StatsXmlConfig();
                config.RemoveConfigValue(data);
            }

            //update
            else if (message.ContainsHeader("update"))
            {
                StatsXmlConfig config = new StatsXmlConfig();
                config.UpdateConfigValue(data);
            }

            //start
            else if (message.ContainsHeader("start"))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(data);

                // Items are found only under a root named statsMessage, so any other root yields
                // no nodes and starts no logger.
                XmlNodeList nodes = doc.SelectNodes("/statsMessage/item");
                foreach (XmlNode node in nodes)
                    StatisticsLog.StartLogger(node.InnerXml);
            }

            //stop
            else if (message.ContainsHeader("stop"))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(data);

                XmlNodeList nodes = doc.SelectNodes("/statsMessage/item");
                foreach (XmlNode node in nodes)
                    StatisticsLog.StopLogger(node.InnerXml);
            }
        }
        #endregion
    }
}
