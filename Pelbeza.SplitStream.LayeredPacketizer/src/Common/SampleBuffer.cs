/*
 * Wraps one sample allocated by an IWMWriter, exposing its native buffer pointer, capacity and a
 * FREE/USED flag so a pool can lend and reclaim it.
 */
using System;
using WindowsMediaLib;


namespace Pelbeza.SplitStream.LayeredPacketizer.Common
{
	public class SampleBuffer
	{
		public enum Status
		{
			FREE = 0,
			USED
		}

		public INSSBuffer pSample;
		public int        length;
		public Status     status;
		public int        size;
		public IntPtr     pBuffer;

		// Constructor.
		public SampleBuffer(int wantedSize, IWMWriter asfWriter)
		{
			int hr = asfWriter.AllocateSample(wantedSize, out pSample);
			string str = WMError.GetErrorText(hr);
			// A failing HRESULT throws here, before any field is set.
			DirectShowLib.DsError.ThrowExceptionForHR(hr);
			if (pSample == null)
			{
				throw new Exception("Error while allocating an asfWriter sample");
			}
			status = Status.FREE;
			length = 0;
			size = wantedSize;
			pSample.GetBuffer(out pBuffer);
		}
	} // class SampleBuffer

} // Pelbeza.SplitStream.LayeredPacketizer.Common
