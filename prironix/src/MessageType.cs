namespace prironix
{
	/// <summary>
	/// Header sizes, version and sequence kinds of the packet format, under the names PacketHelper
	/// uses; the values are those of VersionCommsConsts and CommsConsts.
	/// </summary>
	public class MessageType
	{
		public const int CommonHeaderLength = VersionCommsConsts.COMMON_HEADER_LENGTH / 8;
		public const int CommonHeaderVersion = VersionCommsConsts.COMMS_VERSION_NUMBER;
		/// <summary>
		/// Bytes of the message number field, a quarter of the pastry header's buffer.
		/// </summary>
		public const int MessageLength = 2;

		public const int NoSequence = CommsConsts.SINGLE_MESSAGE;
		public const int ClientToServerSequence = CommsConsts.START_SEQUENCE;
		public const int ServerToClientSequence = CommsConsts.END_SEQUENCE;
		public const int ClientServerSequence = CommsConsts.MID_SEQUENCE;

		public const int PING = VersionCommsConsts.TYPE_SP_RELAY_PING;
		public const int PoorConnection = VersionCommsConsts.TYPE_SP_CHANNEL_QUALITY_PROBLEM;
	}
}
