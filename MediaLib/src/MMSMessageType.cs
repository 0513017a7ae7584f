/*
 * Lists the MMS command codes that MMSTcp matches against the function field of each received
 * command packet, and that it records as the last request sent so timeout errors can name it.
 */
namespace MediaLib
{
    enum MMSMessageType
    {
        MMSMessageTypeNull = 0,
        /// <summary>
        /// Requests the client sends are 0x0003xxxx values, for example 196609 = 0x30001 and 196613
        /// = 0x30005.
        /// </summary>
        MMSLinkViewerToMacConnectType = 196609,
        MMSLinkViewerToMacConnectFunnelType = 196610,
        MMSLinkViewerToMacOpenFileType = 196613,
        MMSLinkViewerToMacStartPlayingType = 196615,
        MMSLinkViewerToMacCloseFileType = 196621,
        MMSLinkViewerToMacReadBlockType = 196629,
        MmsLinkViewerToMacPongType = 196635,
        MMSLinkViewerToMacCancelReadBlockType = 196645,
        MmsLinkViewerToMacStreamSwitchType = 196659,
        /// <summary>
        /// Replies and notices from the server are 0x0004xxxx values, for example 262145 = 0x40001
        /// and 262171 = 0x4001B.
        /// </summary>
        MMSLinkMacToViewerReportConnectedExType = 262145,
        MMSLinkMacToViewerReportConnectedFunnelType = 262146,
        MMSLinkMacToViewerReportDisconnectedFunnelType = 262147,
        MMSLinkMacToViewerReportStartedPlayingType = 262149,
        MMSLinkMacToViewerReportOpenFileType = 262150,
        MMSLinkMacToViewerReportStartStridingType = 262154,
        MMSLinkMacToViewerReportReadBlockType = 262161,
        MMSLinkMacToViewerReportFunnelInfoType = 262165,
        MMSLinkMacToViewerPingType = 262171,
        MMSLinkMacToViewerReportEndOfStreamType = 262174,
        MMSLinkMacToViewerReportStreamChangeType = 262176,
        MMSLinkMacToViewerReportStreamSwitchType = 262177
    }
}
