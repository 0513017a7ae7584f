// Stand-in for the Windows user32 calls that the program makes: Mono on Linux has none of them,
// so each method does the same with Windows Forms, or nothing where Mono has no counterpart.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pelbeza.Sys.OS.Interop
{
	public class User32
	{
		public const byte AC_SRC_OVER = 0x00;
		public const byte AC_SRC_ALPHA = 0x01;
		public const int ULW_ALPHA = 0x02;

		public enum WindowStyles : uint
		{
			WS_EX_LAYERED = 0x00080000
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct Point
		{
			public int x;
			public int y;

			public Point(int x, int y)
			{
				this.x = x;
				this.y = y;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct Size
		{
			public int cx;
			public int cy;

			public Size(int cx, int cy)
			{
				this.cx = cx;
				this.cy = cy;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct BLENDFUNCTION
		{
			public byte BlendOp;
			public byte BlendFlags;
			public byte SourceConstantAlpha;
			public byte AlphaFormat;
		}

		/// <summary>
		/// Stand-in for the Windows call: Cursor.Position.
		/// </summary>
		public static bool GetCursorPos(ref Point lpPoint)
		{
			lpPoint = new Point(Cursor.Position.X, Cursor.Position.Y);
			return true;
		}

		/// <summary>
		/// Stand-in for the Windows call: activates the form with that handle.
		/// </summary>
		public static bool SetForegroundWindow(IntPtr hWnd)
		{
			Form form = Control.FromHandle(hWnd) as Form;
			if (form == null)
				return false;
			form.Activate();
			return true;
		}

		/// <summary>
		/// Stand-in for the Windows call: Mono has no window messages to send; returns 0.
		/// </summary>
		public static int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam)
		{
			return 0;
		}

		/// <summary>
		/// Stand-in for the Windows call: no screen context is needed by the Gdi32 stand-in.
		/// </summary>
		public static IntPtr GetDC(IntPtr hWnd)
		{
			return IntPtr.Zero;
		}

		/// <summary>
		/// Stand-in for the Windows call.
		/// </summary>
		public static int ReleaseDC(IntPtr hWnd, IntPtr hDC)
		{
			return 1;
		}

		/// <summary>
		/// Stand-in for the Windows call: the form shows the source context's bitmap as its
		/// background, at the blend's constant opacity.
		/// </summary>
		public static bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags)
		{
			Form form = Control.FromHandle(hwnd) as Form;
			Gdi32.DeviceContext dc = Gdi32.FromHandle(hdcSrc);
			if (form == null || dc == null || dc.bitmap == null)
				return false;
			form.BackgroundImage = (Image)dc.bitmap.Clone();
			form.Opacity = pblend.SourceConstantAlpha / 255.0;
			return true;
		}
	}
}
