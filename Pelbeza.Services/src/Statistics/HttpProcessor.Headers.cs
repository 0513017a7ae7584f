namespace Pelbeza.Services.Statistics
{
	public partial class HttpProcessor
	{
		/// <summary>
		/// Reads the header lines up to the blank line (or the end of the stream) into hashTable,
		/// keyed by name; a line with no colon is skipped.
		/// </summary>
		public void readHeaders()
		{
			string line;
			while ((line = sr.ReadLine()) != null && line.Length > 0)
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
					hashTable[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}
		}
	}
}
