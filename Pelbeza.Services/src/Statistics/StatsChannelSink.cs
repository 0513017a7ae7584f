/*
 * Publishes statistics values as text replies on a synchronous protocol client. Integers go out as
 * "name : value" on one line, and strings as "name:" followed by a CRLF and the value.
 */
using System;
using log4net;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.Services.Statistics
{
    public class StatsChannelSink : IStatisticsLogSink
    {
        private ISyncProtocolClient client;
        public StatsChannelSink(ISyncProtocolClient client)
        {
            this.client = client;
        }

        public void OnPublish(string valueName, int value)
        {
            // For example, ("peers", 3) sends "peers : 3".
            client.ReplyString(valueName + " : " + value);
        }

        public void OnPublish(string valueName, string value)
        {
            client.ReplyString(valueName + ":\r\n" + value);
        }

        public void OnPublish(string valueName, Object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
