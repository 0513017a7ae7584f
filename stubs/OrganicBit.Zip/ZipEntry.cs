// Stub of OrganicBit.Zip.ZipEntry: an entry of a zip archive, named by its path inside it.

namespace OrganicBit.Zip
{
	/// <summary>
	/// An entry of a zip archive; a name ending in a slash is a directory.
	/// </summary>
	public class ZipEntry
	{
		private string name;

		public ZipEntry(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}

		public bool IsDirectory
		{
			get { return name.EndsWith("/") || name.EndsWith("\\"); }
		}
	}
}
