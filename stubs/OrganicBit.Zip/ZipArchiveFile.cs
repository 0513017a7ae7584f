// Part of the OrganicBit.Zip stub: what ZipReader and ZipWriter share, a ZipArchive and the
// stream of its current entry.

using System.IO;
using System.IO.Compression;

namespace OrganicBit.Zip
{
	/// <summary>
	/// A zip file open through ZipArchive, with the stream of the entry in use.
	/// </summary>
	public abstract class ZipArchiveFile
	{
		internal ZipArchive archive;
		internal Stream entryStream;

		public void Close()
		{
			CloseEntry();
			archive.Dispose();
		}

		internal void CloseEntry()
		{
			if (entryStream != null)
			{
				entryStream.Close();
				entryStream = null;
			}
		}
	}
}
