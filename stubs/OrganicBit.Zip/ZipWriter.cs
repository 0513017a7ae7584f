// Stub of OrganicBit.Zip.ZipWriter: writes a zip file through System.IO.Compression.ZipArchive.

using System.IO;
using System.IO.Compression;

namespace OrganicBit.Zip
{
	/// <summary>
	/// Writes a zip file: AddEntry starts an entry, Write fills the entry added last, and the
	/// file is complete after Close.
	/// </summary>
	public class ZipWriter : ZipArchiveFile
	{
		public ZipWriter(string fileName)
		{
			archive = new ZipArchive(new FileStream(fileName, FileMode.Create), ZipArchiveMode.Create);
		}

		public void AddEntry(ZipEntry entry)
		{
			CloseEntry();
			entryStream = archive.CreateEntry(entry.Name.Replace('\\', '/')).Open();
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			entryStream.Write(buffer, offset, count);
		}
	}
}
