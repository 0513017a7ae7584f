using System;
using System.Drawing;
using System.Windows.Forms;

using Pelbeza.Sys.OS.Interop;

namespace Cyvidex
{
    /// <summary>
    /// A borderless window drawn from a 32-bit bitmap with per-pixel alpha (a layered window): the
    /// bitmap is the whole window, at its own size.
    /// </summary>
    public class LayeredForm : Form
    {
        public LayeredForm()
        {
            FormBorderStyle = FormBorderStyle.None;
        }

        protected void SetBitmap(Bitmap bitmap)
        {
            SetBitmap(bitmap, 255);
        }

        /// <summary>
        /// Opacity 0 is fully transparent and 255 fully opaque.
        /// </summary>
        protected void SetBitmap(Bitmap bitmap, byte opacity)
        {
            IntPtr screenDc = User32.GetDC(IntPtr.Zero);
            IntPtr memDc = Gdi32.CreateCompatibleDC(screenDc);
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr oldBitmap = IntPtr.Zero;

            try
            {
                hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                oldBitmap = Gdi32.SelectObject(memDc, hBitmap);

                User32.Size size = new User32.Size(bitmap.Width, bitmap.Height);
                User32.Point sourceLocation = new User32.Point(0, 0);
                User32.Point newLocation = new User32.Point(this.Left, this.Top);

                User32.BLENDFUNCTION blend = new User32.BLENDFUNCTION();
                blend.BlendOp = User32.AC_SRC_OVER;
                blend.BlendFlags = 0;
                blend.SourceConstantAlpha = opacity;
                blend.AlphaFormat = User32.AC_SRC_ALPHA;

                User32.UpdateLayeredWindow(this.Handle, screenDc, ref newLocation, ref size, memDc, ref sourceLocation, 0, ref blend, User32.ULW_ALPHA);
            }
            finally
            {
                User32.ReleaseDC(IntPtr.Zero, screenDc);
                if (hBitmap != IntPtr.Zero)
                {
                    Gdi32.SelectObject(memDc, oldBitmap);
                    Gdi32.DeleteObject(hBitmap);
                }
                Gdi32.DeleteDC(memDc);
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= (int)User32.WindowStyles.WS_EX_LAYERED;
                return cp;
            }
        }
    }
}
