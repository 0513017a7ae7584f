// Stub: factory functions and error texts of the WindowsMediaLib replacement (see Interfaces.cs).
using System;
using System.Runtime.InteropServices;

namespace WindowsMediaLib
{
    public static class WMUtils
    {
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int NS_E_INVALID_DATA = unchecked((int)0xC00D002F);
        public const int NS_E_NO_MORE_SAMPLES = unchecked((int)0xC00D0BCF);

        public static int WMCreateReader(IntPtr pUnkCert, Rights dwRights, out IWMReader ppReader)
        {
            ppReader = new AsfReader();
            return 0;
        }

        public static int WMCreateSyncReader(IntPtr pUnkCert, Rights dwRights, out IWMSyncReader ppSyncReader)
        {
            ppSyncReader = new AsfSyncReader();
            return 0;
        }

        public static int WMCreateProfileManager(out IWMProfileManager ppProfileManager)
        {
            ppProfileManager = new AsfProfileManager();
            return 0;
        }

        public static int WMCreateWriter(IntPtr pUnkReserved, out IWMWriter ppWriter)
        {
            ppWriter = new AsfWriter();
            return 0;
        }

        /// <summary>
        /// The network sink (a Windows Media HTTP server) is not provided.
        /// </summary>
        public static int WMCreateWriterNetworkSink(out IWMWriterNetworkSink ppSink)
        {
            ppSink = null;
            return E_NOTIMPL;
        }
    }

    public static class WMError
    {
        public static string GetErrorText(int hr)
        {
            switch (hr)
            {
                case 0: return "No error.";
                case WMUtils.E_NOTIMPL: return "Not implemented.";
                case WMUtils.E_INVALIDARG: return "The parameter is incorrect.";
                case WMUtils.NS_E_INVALID_DATA: return "The data is not valid ASF.";
                case WMUtils.NS_E_NO_MORE_SAMPLES: return "No more samples in the current range.";
                default: return "HRESULT 0x" + hr.ToString("X8");
            }
        }
    }

    /// <summary>
    /// INSSBuffer over a pinned managed array, freed with the object.
    /// </summary>
    internal class NSSBuffer : INSSBuffer
    {
        private byte[] data;
        private GCHandle handle;
        private int length;

        public NSSBuffer(int size)
        {
            data = new byte[size];
            handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        }

        public NSSBuffer(byte[] bytes, int offset, int count) : this(count)
        {
            Array.Copy(bytes, offset, data, 0, count);
            length = count;
        }

        ~NSSBuffer()
        {
            handle.Free();
        }

        public int GetLength(out int pdwLength)
        {
            pdwLength = length;
            return 0;
        }

        public int SetLength(int dwLength)
        {
            if (dwLength < 0 || dwLength > data.Length)
                return WMUtils.E_INVALIDARG;
            length = dwLength;
            return 0;
        }

        public int GetMaxLength(out int pdwLength)
        {
            pdwLength = data.Length;
            return 0;
        }

        public int GetBuffer(out IntPtr ppdwBuffer)
        {
            ppdwBuffer = handle.AddrOfPinnedObject();
            return 0;
        }

        public int GetBufferAndLength(out IntPtr ppdwBuffer, out int pdwLength)
        {
            ppdwBuffer = handle.AddrOfPinnedObject();
            pdwLength = length;
            return 0;
        }

        /// <summary>
        /// Copies the used bytes of any INSSBuffer.
        /// </summary>
        public static byte[] ToArray(INSSBuffer buffer)
        {
            IntPtr ptr;
            int len;
            buffer.GetBufferAndLength(out ptr, out len);
            byte[] bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);
            return bytes;
        }
    }
}
