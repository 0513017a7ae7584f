// Stub: a small managed replacement for the DirectShowLib interop library (DirectShow is not
// available here). It holds only the members that the project calls.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>
    /// HRESULT helper: turns a failing code into the matching exception.
    /// </summary>
    public static class DsError
    {
        /// <summary>
        /// Throws for a failure code (hr &lt; 0); success codes, including S_FALSE, pass.
        /// </summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
    }

    /// <summary>
    /// Media type description handed to reader callbacks; no member of it is read here.
    /// </summary>
    public class AMMediaType
    {
    }

    /// <summary>
    /// DirectShow major media types.
    /// </summary>
    public static class MediaType
    {
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
    }
}
