/*
 * Acts as a writer sink that keeps only the last header buffer passed to OnHeader, reports itself
 * as real time, and ignores data units and the end of writing.
 */
using WindowsMediaLib;

namespace MediaLib
{
	public class WMWriterSink : IWMWriterSink
	{
		private WMBuffer headerBuffer;
		public WMBuffer HeaderBuffer
		{
			get
			{
				return headerBuffer;
			}
		}

		public int OnHeader(INSSBuffer pHeader)
		{
			// The cast throws InvalidCastException if the header is not a WMBuffer.
			headerBuffer = (WMBuffer)pHeader;
			return 0;
		}

		public int IsRealTime(out bool pfRealTime)
		{
			 pfRealTime = true;
			 return 0;
		}

		public int AllocateDataUnit(int cbDataUnit, out INSSBuffer ppDataUnit)
		{
			// Each unit gets 1024 spare bytes, so a request for 4000 bytes yields a 5024-byte
			// buffer.
			ppDataUnit = new WMBuffer(cbDataUnit + 1024);
			return 0;
		}

		public int OnDataUnit(INSSBuffer pDataUnit)
		{
			return 0;
		}

		public int OnEndWriting()
		{
			return 0;
		}
	}
}
