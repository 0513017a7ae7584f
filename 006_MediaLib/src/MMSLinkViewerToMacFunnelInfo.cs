using System.IO;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacFunnelInfo.
	/// </summary>
	internal class MMSLinkViewerToMacFunnelInfo : MMSTcpMessageHeader
	{
		/// <summary>
		/// Only three fields are read; padding after them is not skipped.
		/// </summary>
		public MMSLinkViewerToMacFunnelInfo(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream);
			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			playIncarnation = br.ReadUInt32();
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
