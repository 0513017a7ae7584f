using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using DirectShowLib;
using WindowsMediaLib;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using System.Xml;
using System.Text; 

namespace MediaLib
{
	/// <summary>
	/// Summary description for WmAsf.
	/// </summary>
	public class WMAsf
	{
		/// <summary>
		/// Opens an in-memory stream through IWMReaderAdvanced2 and blocks up to four seconds for
		/// the open callback. Returns 0 on success, the failing HRESULT from the reader, or a fixed
		/// error code when the callback never reports Opened.
		/// </summary>
		public static int CreateReader(UCOMIStream memoryStream, out IWMReader reader,out IWMReaderAdvanced2 readerAdv2)
		{
			reader = null;
		    readerAdv2 = null;
			AutoResetEvent areOpen = new AutoResetEvent(false);
		
			//	Create Reader, no specific CLSID in this case
			int retVal = WMUtils.WMCreateReader(IntPtr.Zero, Rights.Playback, out reader);
			if(retVal!=0)
				return retVal;

		    readerAdv2 = reader as IWMReaderAdvanced2;

			//	Pass reference to our class 
			WMReaderCallback reader_callback = new WMReaderCallback(areOpen);

			//	Open the file
			retVal = readerAdv2.OpenStream(memoryStream, reader_callback, IntPtr.Zero);
			if(retVal!=0)
				return retVal;
		
			//	Wait until the callback lets us know it's ok to go on
			areOpen.WaitOne(4000,false);
			if(reader_callback.Status != Status.Opened)
				return -2147220946;

			return retVal;
		}

		/// <summary>
		/// Same open sequence as the stream overload but by file name; also waits at most four
		/// seconds for the callback.
		/// </summary>
		public static int CreateReader(string fileName,out IWMReader reader)
		{
			reader = null;
			AutoResetEvent areOpen = new AutoResetEvent(false);
		
			//	Create Reader, no specific CLSID in this case
			int retVal = WMUtils.WMCreateReader(IntPtr.Zero, Rights.Playback, out reader);
			if(retVal!=0)
				return retVal;
			//	Pass reference to our class 
			WMReaderCallback reader_callback = new WMReaderCallback(areOpen);

			//	Open the file
			retVal = reader.Open(fileName, reader_callback, IntPtr.Zero);
			if(retVal!=0)
				return retVal;
		
			//	Wait until the callback lets us know it's ok to go on
			areOpen.WaitOne(4000,false);
			if(reader_callback.Status != Status.Opened)
				return -2147220946;

			return retVal;
		}

		public static string HeaderToXml(UCOMIStream memoryStream)
		{
			IWMReader reader;

			IWMReaderAdvanced2 advReader;
			// CreateReader returns an HRESULT, so a failed open surfaces here as an exception
			// rather than a null reader.
			int ret = CreateReader(memoryStream, out reader, out advReader);
			string err = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);

			string content = ProcessHeader(reader);

			// Release com objects
			if (Marshal.IsComObject(advReader))
				Marshal.ReleaseComObject(advReader);
			if (Marshal.IsComObject(reader))
				Marshal.ReleaseComObject(reader);

			return content;
		}

		public static string HeaderToXml(string fileName)
		{
			IWMReader reader;

            int ret = CreateReader(fileName, out reader);
			string err = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);

			string content = ProcessHeader(reader);

			// Release com objects
			if (Marshal.IsComObject(reader))
				Marshal.ReleaseComObject(reader);

			return content;
		}

		/// <summary>
		/// Produces the saved profile text followed by the codec list text, in that order;
		/// XmlToHeader expects them back as two separate strings.
		/// </summary>
		static private string ProcessHeader(IWMReader reader)
		{
            StringBuilder strBuilder = new StringBuilder();

			// Manual stream selection
			string		strSaved;
			IWMReaderAdvanced	reaAdvanced	= reader as IWMReaderAdvanced;
			// Manual stream selection has to be on before the profile is cloned out of the reader.
			reaAdvanced.SetManualStreamSelection(true);

			// Remove all streams and save the state to our own clone of the profile
			IWMProfile	pProfile	= (IWMProfile) reaAdvanced;
			IWMProfileManager	pManager;
			int	ret	= WMUtils.WMCreateProfileManager(out pManager);
			strSaved = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);

			int size = 0;
			char[] t = null;

			// call the display the first time just to get the needed length of buffer
			ret = pManager.SaveProfile(pProfile, t, ref size);
			DsError.ThrowExceptionForHR(ret);

			// Zero means the size query succeeded; any failure has already thrown above.
			if (ret == 0)
			{
				// allocate a buffer of needed size
				t = new char[size];

				// and actually call the save again to get the data we want
				ret = pManager.SaveProfile(pProfile, t, ref size);
				strSaved = WMError.GetErrorText(ret);
				DsError.ThrowExceptionForHR(ret);
			}

			// The saved profile is null-terminated inside the buffer, so trailing zeros are cut
			// off before appending.
			strBuilder.Append(new string(t).TrimEnd('\0'));

			//  retrieve interfaces for access to the stream's attributes
			IWMHeaderInfo pHeader		= reader as IWMHeaderInfo;
			IWMHeaderInfo3	pHeader3	= pHeader as IWMHeaderInfo3;

			AsfCodecInfo asfCodecData = new AsfCodecInfo();
			int	numCodecs = 0;
			ret = pHeader3.GetCodecInfoCount(out numCodecs);
			for (int i = 0; i < numCodecs; i++)
			{
				short	len		= 0;
				short	ltitle	= 0;
				short	ldesc	= 0;
				short	codecinfolen = 0;
				CodecInfoType	codecType	= CodecInfoType.InfoUnknown;
				
				char[] ca1 = null;
				char[] ca2 = null;
				byte[] codecinfo = null;

				// Null buffers first to learn the three lengths, then a second call fills arrays
				// of exactly those sizes.
				ret = pHeader3.GetCodecInfo(i, ref len, null, ref ltitle, null, ref codecType, ref codecinfolen, null);

				ca1 = new char[len];
				ca2 = new char[ltitle];
				codecinfo = new byte[codecinfolen];

				ret = pHeader3.GetCodecInfo(i, ref len, ca1, ref ltitle, ca2, ref codecType, ref codecinfolen, codecinfo);

				AsfCodecInfo.CodecInfo codec = new AsfCodecInfo.CodecInfo();
				codec.codecData = codecinfo;
                codec.codecDesc = new string(ca2).TrimEnd('\0');
                codec.codecName = new string(ca1).TrimEnd('\0');
				codec.codecType = (int) codecType;
				asfCodecData.codecs.Add(codec);
			}

			strBuilder.Append(AsfCodecInfo.ToString(asfCodecData));

			// release IWMHeaderInfo
			if (pHeader3 != null && Marshal.IsComObject(pHeader3))
				Marshal.ReleaseComObject(pHeader3);

			// release IWMHeaderInfo
			if (pHeader != null && Marshal.IsComObject(pHeader))
				Marshal.ReleaseComObject(pHeader);

			// release IWMProfileManager
			if (pManager != null && Marshal.IsComObject(pManager))
				Marshal.ReleaseComObject(pManager);

			// release IWMProfile
			if (pProfile != null && Marshal.IsComObject(pProfile))
				Marshal.ReleaseComObject(pProfile);

			// release IWMReaderAdvanced
			if (reaAdvanced != null && Marshal.IsComObject(reaAdvanced))
				Marshal.ReleaseComObject(reaAdvanced);

			return strBuilder.ToString();
		}

		public static byte[] XmlToHeader(string strProfile)
			{
				return XmlToHeader(strProfile, string.Empty, string.Empty);
			}

		public static byte[] XmlToHeader(string strProfile,string strMetadata,string codecInfo)
		{
			return XmlToHeader(strProfile,strMetadata,codecInfo,1300);
		}

		/// <summary>
		/// Builds a binary header by loading the profile into a writer, adding optional
		/// aspect-ratio and codec entries, and taking only the header that BeginWriting delivers to
		/// the sink. Empty metadata or codec strings skip those steps.
		/// </summary>
		public static byte[] XmlToHeader(string strProfile,string strMetadata,string codecInfoString,int maxPacketSize)
		{
			IWMWriter writer;
			int ret = WMUtils.WMCreateWriter(IntPtr.Zero, out writer);
			string err = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);
			IWMProfileManager pm;
			ret = WMUtils.WMCreateProfileManager(out pm);
			err = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);
			IWMProfile p;
			ret = pm.LoadProfileByData(strProfile, out p);
			err = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);

			IWMPacketSize ps = p as IWMPacketSize;
			// The packet size may not be accepted as given; a mismatch is only logged, and the
			// header is built with whatever size the profile keeps.
			ps.SetMaxPacketSize(maxPacketSize);
            int size;
			ps.GetMaxPacketSize(out size);

			if (size != maxPacketSize)
			{
                Debug.WriteLine("Couldn't set max ASF packet size. Set: " + maxPacketSize + " current: " + size);
			}

			ret = writer.SetProfile(p);
			err = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);

			IWMHeaderInfo h = writer as IWMHeaderInfo;
			IWMHeaderInfo3 h3 = h as IWMHeaderInfo3;

			// Add metadata
			if(!strMetadata.Equals(string.Empty))
			{
				XmlDocument metadata_doc=new XmlDocument();
				metadata_doc.LoadXml(strMetadata);
				// Expects a /Metadata root with integer AspectRatioX and AspectRatioY children; a
				// missing node or a non-numeric value throws.
				int metadata = int.Parse(metadata_doc.SelectSingleNode("/Metadata/AspectRatioX").InnerXml);

				byte[] arrayTemp = new byte[4];
				IntPtr ptrTemp = Marshal.AllocHGlobal(arrayTemp.Length);
				// DWORD attribute value packed little-endian, e.g. 16 becomes 10 00 00 00.
				arrayTemp[0] = (byte)(metadata & 0xFF);
				arrayTemp[1] = (byte)((metadata >> 8) & 0xFF);
				arrayTemp[2] = (byte)((metadata >> 16) & 0xFF);
				arrayTemp[3] = (byte)((metadata >> 24) & 0xFF);

				Marshal.Copy(arrayTemp, 0, ptrTemp, arrayTemp.Length);

				// Attributes are set on stream number 2.
				ret = h.SetAttribute(2, "AspectRatioX", AttrDataType.DWORD, ptrTemp, (short)arrayTemp.Length);
				err = WMError.GetErrorText(ret);
				DsError.ThrowExceptionForHR(ret);

				metadata = int.Parse(metadata_doc.SelectSingleNode("/Metadata/AspectRatioY").InnerXml);
				arrayTemp[0] = (byte)(metadata & 0xFF);
				arrayTemp[1] = (byte)((metadata >> 8) & 0xFF);
				arrayTemp[2] = (byte)((metadata >> 16) & 0xFF);
				arrayTemp[3] = (byte)((metadata >> 24) & 0xFF);

				// The same unmanaged buffer is reused for the Y value before it is freed.
				Marshal.Copy(arrayTemp, 0, ptrTemp, arrayTemp.Length);

				ret = h.SetAttribute(2, "AspectRatioY", AttrDataType.DWORD, ptrTemp, (short)arrayTemp.Length);
				err = WMError.GetErrorText(ret);
				DsError.ThrowExceptionForHR(ret);
				Marshal.FreeHGlobal(ptrTemp);
			}
			// Set codec info
			if(!codecInfoString.Equals(string.Empty))
			{
				AsfCodecInfo codecInfo=AsfCodecInfo.FromString(codecInfoString);
				foreach (AsfCodecInfo.CodecInfo c in codecInfo.codecs)
				{
					// Each codec entry is copied into its own unmanaged block, which is freed
					// straight after AddCodecInfo.
					IntPtr ptrTemp = Marshal.AllocHGlobal(c.codecData.Length);
					Marshal.Copy(c.codecData, 0, ptrTemp, c.codecData.Length);
					ret = h3.AddCodecInfo(c.codecName, c.codecDesc, (CodecInfoType)c.codecType, (short)c.codecData.Length, ptrTemp);
					Marshal.FreeHGlobal(ptrTemp);
					err = WMError.GetErrorText(ret);
					DsError.ThrowExceptionForHR(ret);
				}
			}

			int input_count = 0;
			ret = writer.GetInputCount(out input_count);
			err = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);

			// Loop through the streams, this code assumes that
			// there is no requirement to call IWMWriter->SetInputProps
			// for these streams. It is not always true which may lead
			// to content that refuses to properly play back or may
			// hang during playback..
			for (int i = 0; i < input_count; i++)
			{
				// Null input properties keep the profile's defaults for each input.
				ret = writer.SetInputProps(i, null);
				err = WMError.GetErrorText(ret);
				DsError.ThrowExceptionForHR(ret);
			}

			// Add the sink for the header
			WMWriterSink sink = new WMWriterSink();

			IWMWriterAdvanced iwmAdvanced = writer as IWMWriterAdvanced;
			ret = iwmAdvanced.AddSink(sink);
			DsError.ThrowExceptionForHR(ret);

			// From the docs:
			// ... I am assuming that, from a header perspective,
			// you want to call BeginWriting, and then IWMWriterAdvanced2::GetWriterTime,
			// at which point you will get header information and
			// deliver it via whatever method you are employing.
			// Don't call DeliverSample. When you are ready to
			// terminate the header, call EndWriting ...
			ret = writer.BeginWriting();
			err = WMError.GetErrorText(ret);
			DsError.ThrowExceptionForHR(ret);

			WMBuffer buffer = sink.HeaderBuffer;
			byte[] bufferData = null;

			// A null header buffer makes the method return null.
			if (buffer != null)
			{
				int dataLength = 0;
				IntPtr ptrHeader = IntPtr.Zero;

				ret = buffer.GetBufferAndLength(
					out ptrHeader,
					out dataLength);
				err = WMError.GetErrorText(ret);
				DsError.ThrowExceptionForHR(ret);

				bufferData = new byte[dataLength];
				Marshal.Copy(ptrHeader, bufferData, 0, dataLength);

				buffer.Dispose();
			}

			// Release com objects
			if (h3 != null && Marshal.IsComObject(h3))
				Marshal.ReleaseComObject(h3);
			if (h != null && Marshal.IsComObject(h))
				Marshal.ReleaseComObject(h);
			if (pm != null && Marshal.IsComObject(pm))
				Marshal.ReleaseComObject(pm);
			if (p != null && Marshal.IsComObject(p))
				Marshal.ReleaseComObject(p);
			if (writer != null && Marshal.IsComObject(writer))
				Marshal.ReleaseComObject(writer);

			return bufferData;
		}
	}
}
