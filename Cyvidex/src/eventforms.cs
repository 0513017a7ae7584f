/*
 * Defines two windows: a borderless layered form that paints itself from a skin bitmap with
 * per-pixel alpha, and a modal error dialog that shows an exception and records whether the user
 * chose restart or close. The layered form redraws from its stored bitmap on every size change,
 * slicing it into fixed 30-pixel corner and edge tiles. Depending on a flag given at construction,
 * the error dialog's support button either raises OnSupportButtonClicked for its owner or copies
 * the exception text to the clipboard.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

using log4net;

using Pelbeza.Sys;
using Pelbeza.Sys.Net;
using Pelbeza.Sys.OS.Interop;
using Pelbeza.Configuration;

namespace Cyvidex
{
    public class ResizeableLayeredForm : ResizeableForm
    {
        private Bitmap m_Bitmap;

        public ResizeableLayeredForm()
        {
            base.FormBorderStyle = FormBorderStyle.None;
            base.SizeChanged += new EventHandler(ResizeableLayeredForm_SizeChanged);
        }

        void ResizeableLayeredForm_SizeChanged(object sender, EventArgs e)
        {
            if (m_Bitmap != null)
                SetBitmap(m_Bitmap);
        }

        /// <summary>
        /// Setting this draws nothing; the skin appears on the next size change, which renders it
        /// at the new dimensions.
        /// </summary>
        public Bitmap Bitmap
        {
            set
            {
                m_Bitmap = value;
            }
        }

        protected void SetBitmap(Bitmap bitmap)
        {
            SetBitmap(bitmap, 255);
        }

        /// <summary>
        /// The skin is read as a 90x90 grid of 30-pixel cells: the four corner cells at offsets 0
        /// and 60 are copied unscaled, and the middle edge cells are stretched along each side.
        /// Example: for a 200x100 form the top edge cell at (30,0) is stretched to 140x30 at x=30,
        /// and the side cells to 30x40 at y=30. The centre cell is never copied.
        /// </summary>
        protected void SetBitmap(Bitmap bitmap, byte opacity)
        {
            IntPtr diBits = User32.GetDC(IntPtr.Zero);
            IntPtr hdcDst = Gdi32.CreateCompatibleDC(diBits);
            IntPtr hdcMem = Gdi32.CreateCompatibleDC(diBits);
            IntPtr newBM = IntPtr.Zero;
            IntPtr oldBM = IntPtr.Zero;
            IntPtr newBMVB = IntPtr.Zero;
            IntPtr oldBMVB = IntPtr.Zero;
            Bitmap nbmVB = null;

            try
            {
                // Color.FromArgb(0) is transparent black, used as the background colour when
                // converting to a GDI bitmap.
                newBM = bitmap.GetHbitmap(Color.FromArgb(0));			// grab a GDI handle from this GDI+ bitmap
                oldBM = Gdi32.SelectObject(hdcMem, newBM);				// select the bitmap into the memory device context

                nbmVB = new Bitmap(this.Width, this.Height, bitmap.PixelFormat);
                newBMVB = nbmVB.GetHbitmap(Color.FromArgb(0));
                oldBMVB = Gdi32.SelectObject(hdcDst, newBMVB);

                Gdi32.BitBlt(hdcDst, 0, 0, 30, 30, hdcMem, 0, 0, Gdi32.TernaryRasterOperations.SRCCOPY);
                Gdi32.BitBlt(hdcDst, this.Width - 30, 0, 30, 30, hdcMem, 60, 0, Gdi32.TernaryRasterOperations.SRCCOPY);
                Gdi32.BitBlt(hdcDst, 0, this.Height - 30, 30, 30, hdcMem, 0, 60, Gdi32.TernaryRasterOperations.SRCCOPY);
                Gdi32.BitBlt(hdcDst, this.Width - 30, this.Height - 30, 30, 30, hdcMem, 60, 60, Gdi32.TernaryRasterOperations.SRCCOPY);

                Gdi32.StretchBlt(hdcDst, 30, 0, this.Width - 60, 30, hdcMem, 30, 0, 30, 30, Gdi32.TernaryRasterOperations.SRCCOPY);
                Gdi32.StretchBlt(hdcDst, 30, this.Height - 30, this.Width - 60, 30, hdcMem, 30, 60, 30, 30, Gdi32.TernaryRasterOperations.SRCCOPY);
                Gdi32.StretchBlt(hdcDst, 0, 30, 30, this.Height - 60, hdcMem, 0, 30, 30, 30, Gdi32.TernaryRasterOperations.SRCCOPY);
                Gdi32.StretchBlt(hdcDst, this.Width - 30, 30, 30, this.Height - 60, hdcMem, 60, 30, 30, 30, Gdi32.TernaryRasterOperations.SRCCOPY);


                User32.Size newSize = new User32.Size(nbmVB.Width, nbmVB.Height);				// new size of the bitmap
                User32.Point sourceLocation = new User32.Point(0, 0);
                User32.Point newLocation = new User32.Point(this.Left, this.Top);

                User32.BLENDFUNCTION blend = new User32.BLENDFUNCTION();
                blend.BlendOp = User32.AC_SRC_OVER;											// Only works for 32-bit bitmaps so beware
                blend.BlendFlags = 0;														// Always 0
                blend.SourceConstantAlpha = opacity;
                blend.AlphaFormat = User32.AC_SRC_ALPHA;									// Again, this only works with 32-bit bitmaps

                // Places the window at its current position and size and composes it with
                // per-pixel alpha scaled by opacity; this call needs the WS_EX_LAYERED style that
                // CreateParams adds.
                User32.UpdateLayeredWindow(this.Handle, diBits, ref newLocation, ref newSize, hdcDst, ref sourceLocation, 0, ref blend, User32.ULW_ALPHA);
            }
            finally
            {
                // free used object
                User32.ReleaseDC(IntPtr.Zero, diBits);
                // Each bitmap is selected back out before deletion, because GDI does not delete an
                // object that is still selected into a device context.
                if (newBM != IntPtr.Zero)
                {
                    Gdi32.SelectObject(hdcMem, oldBM);
                    Gdi32.DeleteObject(newBM);
                }
                if (newBMVB != IntPtr.Zero)
                {
                    Gdi32.SelectObject(hdcDst, oldBMVB);
                    Gdi32.DeleteObject(newBMVB);
                }
                Gdi32.DeleteDC(hdcMem);
                Gdi32.DeleteDC(hdcDst);
                if (nbmVB != null)
                    nbmVB.Dispose();
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= (int)User32.WindowStyles.WS_EX_LAYERED;			// enable the popup window to support transparancy
                return cp;
            }
        }
    }

    class FatalErrorBox : System.Windows.Forms.Form
    {
        public enum eAction { RESTART, CLOSE };

        private System.Windows.Forms.RichTextBox ErrorMessage;
        private System.Windows.Forms.Button CloseButton;
        private System.Windows.Forms.Button SupportButton;
        private System.Windows.Forms.Button RestartButton;
        private System.Windows.Forms.Label DescriptionLabel;

        private System.Exception exception;
        /// <summary>
        /// Holds RESTART, the enum's zero value, until a button sets it.
        /// </summary>
        private eAction action;
        private bool sendLog;

        /// <summary>
        /// Access the action selected
        /// </summary>
        public eAction Action { get { return action; } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="e">The exception</param>
        public FatalErrorBox(System.Exception e) : this(e, false) { }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public FatalErrorBox(System.Exception e, bool sendLog)
        {
            this.exception = e;
            // sendLog must be set before InitializeComponent, which reads it to choose the support
            // button's caption.
            this.sendLog = sendLog;
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ErrorMessage = new System.Windows.Forms.RichTextBox();
            this.CloseButton = new System.Windows.Forms.Button();
            this.SupportButton = new System.Windows.Forms.Button();
            this.RestartButton = new System.Windows.Forms.Button();
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ErrorMessage
            // 
            this.ErrorMessage.AcceptsTab = true;
            this.ErrorMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ErrorMessage.BackColor = System.Drawing.Color.White;
            this.ErrorMessage.Location = new System.Drawing.Point(12, 38);
            this.ErrorMessage.Name = "ErrorMessage";
            this.ErrorMessage.ReadOnly = true;
            this.ErrorMessage.Size = new System.Drawing.Size(535, 233);
            this.ErrorMessage.TabIndex = 0;
            this.ErrorMessage.Text = "";
            this.ErrorMessage.TextChanged += new System.EventHandler(this.ErrorMessage_TextChanged);
            // 
            // CloseButton
            // 
            this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseButton.BackColor = System.Drawing.Color.White;
            this.CloseButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.CloseButton.Location = new System.Drawing.Point(419, 287);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(129, 23);
            this.CloseButton.TabIndex = 1;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = false;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // SupportButton
            // 
            this.SupportButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.SupportButton.BackColor = System.Drawing.Color.White;
            this.SupportButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.SupportButton.Location = new System.Drawing.Point(147, 287);
            this.SupportButton.Name = "SupportButton";
            this.SupportButton.Size = new System.Drawing.Size(129, 23);
            this.SupportButton.TabIndex = 2;
            if (sendLog)
                this.SupportButton.Text = "Send the Log";
            else
                this.SupportButton.Text = "Copy to Clipboard";
            this.SupportButton.UseVisualStyleBackColor = false;
            this.SupportButton.Click += new System.EventHandler(this.SupportButton_Click);
            // 
            // RestartButton
            // 
            this.RestartButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.RestartButton.BackColor = System.Drawing.Color.White;
            this.RestartButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.RestartButton.Location = new System.Drawing.Point(282, 287);
            this.RestartButton.Name = "RestartButton";
            this.RestartButton.Size = new System.Drawing.Size(129, 23);
            this.RestartButton.TabIndex = 3;
            this.RestartButton.Text = "Restart Quasazo";
            this.RestartButton.UseVisualStyleBackColor = false;
            this.RestartButton.Click += new System.EventHandler(this.RestartButton_Click);
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.AutoSize = true;
            this.DescriptionLabel.Location = new System.Drawing.Point(13, 13);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(319, 13);
            this.DescriptionLabel.TabIndex = 4;
            this.DescriptionLabel.Text = "Quasazo has encountered the following fatal error and will close.";
            // 
            // FatalErrorBox
            // 
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(559, 322);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.RestartButton);
            this.Controls.Add(this.SupportButton);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.ErrorMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FatalErrorBox";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Quasazo Fatal Error";
            this.Load += new System.EventHandler(this.FatalErrorBox_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        // Event: we use this to send the log file
        EventHandler supportButtonClicked;
        public event EventHandler OnSupportButtonClicked
        {
            // Synchronized accessors lock on this instance, so handlers can be added or removed
            // from other threads.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { supportButtonClicked += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { supportButtonClicked -= value; }
        }

        // Property: we use this to enable, disable the log sending button
        public bool SupportButtonEnabled
        {
            set { this.SupportButton.Enabled = value; }
        }

        // respond to the support button being clicked
        private void SupportButton_Click(object sender, System.EventArgs e)
        {
            if (sendLog)
            {
                // Hidden rather than closed, so neither DialogResult nor Action is set here;
                // Action still reads its default RESTART.
                this.Hide();
                // The local copy keeps a handler removed on another thread between the null check
                // and the call from turning the delegate null.
                EventHandler handler = supportButtonClicked;
                if (handler != null)
                    handler(this, e);
            }
            else
            {
                // ToString gives type, message and stack trace, the same text the box displays.
                Clipboard.SetDataObject(exception.ToString());
            }
        }


        private void RestartButton_Click(object sender, System.EventArgs e)
        {
            // Both buttons report OK, so callers tell them apart only through Action.
            DialogResult = DialogResult.OK;
            action = eAction.RESTART;
            Close();
        }

        private void CloseButton_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
            action = eAction.CLOSE;
            Close();
        }

        private void ErrorMessage_TextChanged(object sender, System.EventArgs e)
        {

        }

        private void FatalErrorBox_Load(object sender, EventArgs e)
        {
            // The icon path is relative to the working directory, so the load throws if main.ico
            // is not there.
            this.Icon = new Icon("main.ico");
            this.ErrorMessage.Text = exception.ToString();
        }
    }
}
