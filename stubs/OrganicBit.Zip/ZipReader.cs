// Stub of OrganicBit.Zip.ZipReader: reads a zip file through System.IO.Compression.ZipArchive.

using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace OrganicBit.Zip
{
	/// <summary>
	/// Reads a zip file entry by entry: MoveNext steps to the next entry, Read reads the data of
	/// the current one, Reset goes back before the first.
	/// </summary>
	public class ZipReader : ZipArchiveFile
	{
		private int index = -1;
		private string comment;

		public ZipReader(string fileName)
		{
			FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
			comment = ReadComment(file);
			archive = new ZipArchive(file, ZipArchiveMode.Read);
		}

		/// <summary>
		/// The archive comment, from the end of central directory record.
		/// </summary>
		public string Comment
		{
			get { return comment; }
		}

		public ZipEntry Current
		{
			get { return new ZipEntry(archive.Entries[index].FullName); }
		}

		public bool MoveNext()
		{
			CloseEntry();
			if (index + 1 >= archive.Entries.Count)
			{
				return false;
			}
			index++;
			return true;
		}

		public void Reset()
		{
			CloseEntry();
			index = -1;
		}

		/// <summary>
		/// Reads the uncompressed data of the current entry; 0 at its end.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			if (entryStream == null)
			{
				entryStream = archive.Entries[index].Open();
			}
			return entryStream.Read(buffer, offset, count);
		}

		// The end of central directory record (signature PK\5\6) is the last 22 bytes plus the
		// comment, whose length is at offset 20.
		private static string ReadComment(FileStream file)
		{
			int tail = (int)Math.Min(file.Length, 22 + 0xFFFF);
			byte[] buffer = new byte[tail];
			file.Seek(-tail, SeekOrigin.End);
			file.Read(buffer, 0, tail);
			file.Seek(0, SeekOrigin.Begin);
			for (int i = tail - 22; i >= 0; i--)
			{
				if (buffer[i] == 0x50 && buffer[i + 1] == 0x4b && buffer[i + 2] == 5 && buffer[i + 3] == 6)
				{
					int length = Math.Min(buffer[i + 20] | (buffer[i + 21] << 8), tail - i - 22);
					return Encoding.Default.GetString(buffer, i + 22, length);
				}
			}
			return String.Empty;
		}
	}
}
