/*
 * Declares the Windows CreateStreamOnHGlobal call, which returns an HRESULT and a COM stream.
 */
using System;
using System.Runtime.InteropServices;

namespace Pelbeza.Sys.OS.Interop
{
	public class OLE32
	{
		[DllImport("OLE32.DLL")]
		public static extern int CreateStreamOnHGlobal(IntPtr hGlobalMemHandle,bool fDeleteOnRelease,out UCOMIStream pOutStm);
	}
}
