// Stand-in for the Windows gdi32 calls that the program makes: Mono on Linux has no gdi32, so a
// device context is a managed object holding a copy of the bitmap selected into it, and the blits
// draw with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Pelbeza.Sys.OS.Interop
{
	public class Gdi32
	{
		public enum TernaryRasterOperations : uint
		{
			SRCCOPY = 0x00CC0020
		}

		internal class DeviceContext
		{
			public IntPtr selected;
			public Bitmap bitmap;
		}

		internal static DeviceContext FromHandle(IntPtr hdc)
		{
			return hdc == IntPtr.Zero ? null : (DeviceContext)GCHandle.FromIntPtr(hdc).Target;
		}

		/// <summary>
		/// Under Mono an HBITMAP from Bitmap.GetHbitmap is a GDI+ bitmap.
		/// </summary>
		[DllImport("gdiplus.dll")]
		private static extern int GdipDisposeImage(IntPtr image);

		/// <summary>
		/// Stand-in for the Windows call: a new managed device context.
		/// </summary>
		public static IntPtr CreateCompatibleDC(IntPtr hdc)
		{
			return GCHandle.ToIntPtr(GCHandle.Alloc(new DeviceContext()));
		}

		/// <summary>
		/// Stand-in for the Windows call: the context draws on a copy of the bitmap from then on.
		/// </summary>
		public static IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj)
		{
			DeviceContext dc = FromHandle(hdc);
			IntPtr old = dc.selected;
			if (dc.bitmap != null)
				dc.bitmap.Dispose();
			dc.bitmap = hgdiobj == IntPtr.Zero ? null : Image.FromHbitmap(hgdiobj);
			dc.selected = hgdiobj;
			return old;
		}

		/// <summary>
		/// Stand-in for the Windows call.
		/// </summary>
		public static bool BitBlt(IntPtr hdc, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, TernaryRasterOperations dwRop)
		{
			return StretchBlt(hdc, nXDest, nYDest, nWidth, nHeight, hdcSrc, nXSrc, nYSrc, nWidth, nHeight, dwRop);
		}

		/// <summary>
		/// Stand-in for the Windows call; copies the source pixels as SRCCOPY does. libgdiplus
		/// scales a source rectangle wrongly and copies outside the target, so the part is cut out
		/// first and the drawing clipped.
		/// </summary>
		public static bool StretchBlt(IntPtr hdcDest, int nXOriginDest, int nYOriginDest, int nWidthDest, int nHeightDest, IntPtr hdcSrc, int nXOriginSrc, int nYOriginSrc, int nWidthSrc, int nHeightSrc, TernaryRasterOperations dwRop)
		{
			Bitmap source = FromHandle(hdcSrc).bitmap;
			Rectangle target = new Rectangle(nXOriginDest, nYOriginDest, nWidthDest, nHeightDest);
			using (Bitmap part = source.Clone(new Rectangle(nXOriginSrc, nYOriginSrc, nWidthSrc, nHeightSrc), source.PixelFormat))
			using (Graphics graphics = Graphics.FromImage(FromHandle(hdcDest).bitmap))
			{
				graphics.SetClip(target);
				graphics.CompositingMode = CompositingMode.SourceCopy;
				graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
				graphics.DrawImage(part, target);
			}
			return true;
		}

		/// <summary>
		/// Stand-in for the Windows call, for bitmaps from Bitmap.GetHbitmap.
		/// </summary>
		public static bool DeleteObject(IntPtr hObject)
		{
			return GdipDisposeImage(hObject) == 0;
		}

		/// <summary>
		/// Stand-in for the Windows call.
		/// </summary>
		public static bool DeleteDC(IntPtr hdc)
		{
			GCHandle handle = GCHandle.FromIntPtr(hdc);
			DeviceContext dc = (DeviceContext)handle.Target;
			if (dc.bitmap != null)
				dc.bitmap.Dispose();
			handle.Free();
			return true;
		}
	}
}
