using System.IO;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacFunnelInfo.
	/// </summary>
	internal class MMSLinkViewerToMacFunnelInfo : MMSTcpMessageHeader
	{
		/// <summary>
		/// Three fields are read; padding after them up to chunkLen 8-byte units is skipped.
		/// </summary>
		public MMSLinkViewerToMacFunnelInfo(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream);
			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			playIncarnation = br.ReadUInt32();
			int padding = chunkLen * 8 - 12;
			if (padding > 0)
				br.ReadBytes(padding);
		}
	
		protected int chunkLen;
		protected int MID = 0x00030018;
		protected uint playIncarnation;
		
		/// <summary>
		/// chunkLen, chunkCount and messageLength are not recomputed, so the values that were read
		/// or the defaults go out unchanged.
		/// </summary>
		public override void GetObjectData(Stream stream)
		{
			base.GetObjectData(stream);
			BinaryWriter bw = new  BinaryWriter(stream);
			bw.Write(chunkLen);
			bw.Write(MID);
			bw.Write(playIncarnation);
		}
	}
}
