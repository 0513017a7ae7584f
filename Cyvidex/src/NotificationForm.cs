/*
 * Shows a borderless, topmost popup near the bottom-right of the primary screen that fades in,
 * stays up for a set time and then fades out. Its picture is loaded from Notifier.png, the title
 * and message are drawn onto it, and the result is passed with an opacity byte to SetBitmap from
 * LayeredForm. FadeIn shows the form and starts the fade-in timer; that timer's last tick starts
 * the time-to-live timer, whose tick calls FadeOut, and the fade-out timer hides the form when
 * done. Both fade timers step the shared Alpha field. Clicks in the title or text areas raise
 * TitleClick or ContentClick, and a click in the close area starts the fade-out early.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Threading;

namespace Cyvidex
{
    public class NotificationForm : LayeredForm
    {
        #region "Data Members"
        protected string title;
        protected string message;

        protected System.Windows.Forms.Timer fadeInTimer;
        protected System.Windows.Forms.Timer fadeOutTimer;
        protected System.Windows.Forms.Timer timeToLiveTimer;

        protected RectangleF TitleRect;
        protected RectangleF TextRect;
        protected RectangleF CloseRect;

        protected Bitmap Background = null;
        /// <summary>
        /// Opacity as a fraction from 0 to 1, scaled to a byte for SetBitmap; it starts at 0 so the
        /// first fade-in begins fully transparent.
        /// </summary>
        protected double Alpha = 0;
        protected double AlphaStep = 0.25;
        #endregion

        #region Properties
        public string Title
        {
            set { title = value; }
            get { return title; }
        }
        public string Message
        {
            set
            {
                message = value;
                // Only Message redraws the bitmap, so Title must be set before Message for a new
                // title to appear.
                UpdateBitmap();
            }
            get { return message; }
        }
        public int DisplayDuration
        {
            // Milliseconds the popup stays fully opaque, counted from the end of the fade-in; the
            // default is 10000.
            set { timeToLiveTimer.Interval = value; }
            get { return timeToLiveTimer.Interval; }
        }
        #endregion

        #region "Events"
        public event EventHandler TitleClick;
        public event EventHandler ContentClick;
        #endregion

        public NotificationForm() : base()
        {
            ShowInTaskbar = false;
            TopMost = true;
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NotificationForm";
            ClientSize = new System.Drawing.Size(100, 100);

            // The first bitmap is drawn on Load, once the form is shown.
            Load += new EventHandler(NotificationForm_Load);

            fadeInTimer = new System.Windows.Forms.Timer();
            fadeInTimer.Interval = 30;
            fadeInTimer.Tick += new EventHandler(fadeInTimer_Tick);

            fadeOutTimer = new System.Windows.Forms.Timer();
            fadeOutTimer.Interval = 30;
            fadeOutTimer.Tick += new EventHandler(fadeOutTimer_Tick);

            timeToLiveTimer = new System.Windows.Forms.Timer();
            timeToLiveTimer.Interval = 10000;
            timeToLiveTimer.Tick += new EventHandler(timeToLiveTimer_Tick);

            MouseMove += new MouseEventHandler(NotificationForm_MouseMove);
            MouseDown += new MouseEventHandler(NotificationForm_MouseDown);
        }

        private void NotificationForm_MouseDown(object sender, MouseEventArgs e)
        {
            PointF mousePoint = new PointF(e.X, e.Y);

            // Areas are tested in this order, so where they overlap the first match wins.
            if (TitleRect.Contains(mousePoint))
            {
                if (TitleClick != null) TitleClick(this, System.EventArgs.Empty);
            }
            else if(TextRect.Contains(mousePoint))
            {
                if (ContentClick != null) ContentClick(this, System.EventArgs.Empty);
            }
            else if(CloseRect.Contains(mousePoint))
            {
                FadeOut();
            }
        }

        private void NotificationForm_MouseMove(object sender, MouseEventArgs e)
        {
            PointF mousePoint = new PointF(e.X, e.Y);

            if(TitleRect.Contains(mousePoint))
            {
                Cursor = Cursors.Hand;
            }
            else if(TextRect.Contains(mousePoint))
            {
                Cursor = Cursors.Hand;
            }
            else if(CloseRect.Contains(mousePoint))
            {
                Cursor = Cursors.Hand;
            }
            else
            {
                Cursor = Cursors.Default;
            }
        }

        private void fadeOutTimer_Tick(object sender, EventArgs e)
        {
            // From 1.0 with a step of 0.25, frames are drawn at 1.0, 0.75, 0.5, 0.25 and 0.0; the
            // next tick sees -0.25, stops, and resets Alpha to 0 so a later fade-in starts
            // transparent.
            if (Alpha >= 0.0)
            {
                SetBitmap(Background, (byte)(Alpha * 255));
                Alpha -= AlphaStep;
            }
            else
            {
                fadeOutTimer.Stop();
                Alpha = 0.0;
                this.Hide();
            }
        }

        private void fadeInTimer_Tick(object sender, EventArgs e)
        {
            // From 0 the frames run 0, 0.25, 0.5, 0.75, 1.0, about 30 ms apart; the sixth tick
            // sees 1.25 and ends the fade.
            if (Alpha <= 1)
            {
                SetBitmap(Background, (byte)(Alpha * 255));
                Alpha += AlphaStep;
            }
            else
            {
                fadeInTimer.Stop();
                // Clamping to 1.0 lets the fade-out start from exactly full opacity.
                Alpha = 1.0;
                timeToLiveTimer.Start();
            }
        }

        private void timeToLiveTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the timer fires only once per display.
            timeToLiveTimer.Stop();
            FadeOut();
        }

        private void UpdateBitmap()
        {
            // A fresh copy is loaded on each call, so text from an earlier call is not drawn over;
            // the relative path resolves against the current working directory.
            Background = new Bitmap("Notifier.png");

            Height = Background.Height;
            Width = Background.Width;

            // Places the form 15 pixels in from the right and bottom of the primary monitor's
            // maximized window area.
            Left = SystemInformation.PrimaryMonitorMaximizedWindowSize.Width - (Width + 15);
            Top = SystemInformation.PrimaryMonitorMaximizedWindowSize.Height - (Height + 15);

            // For a 300 by 150 image, the title area is at (15, 40), 270 wide and 15 high, and the
            // text area is at (15, 60), 270 wide and 70 high.
            TitleRect = new RectangleF(15, 40, Width - 30, 15);
            TextRect = new RectangleF(15, 60, Width - 30, Height - 80);
            CloseRect = new RectangleF(Width - 30, 15, Width - 15, 30);

            Graphics gMemory = Graphics.FromImage(Background);
            Font noticeFont = new Font("Arial", 12);
            Brush noticeBrush = new SolidBrush(Color.FromArgb(255, 255, 255));
            StringFormat sfText = new StringFormat();
            sfText.Alignment = StringAlignment.Near;
            sfText.LineAlignment = StringAlignment.Near;
            sfText.FormatFlags = StringFormatFlags.MeasureTrailingSpaces;
            sfText.Trimming = StringTrimming.Word;

            gMemory.DrawString(title, noticeFont, noticeBrush, TitleRect, sfText);
            gMemory.DrawString(message, noticeFont, noticeBrush, TextRect, sfText);

            gMemory.Dispose();
        }

        private void NotificationForm_Load(object sender, EventArgs e)
        {
            UpdateBitmap();
        }

        public void FadeIn()
        {
            // When already visible, the text is redrawn in place and the fade timers are not
            // restarted.
            if (!this.Visible)
            {
                this.Show();
                fadeInTimer.Start();
            }
            else
            {
                UpdateBitmap();
                SetBitmap(Background);
            }
        }

        public void FadeOut()
        {
            // Does nothing while the form is hidden.
            if (this.Visible)
            {
                fadeOutTimer.Start();
            }
        }
    }
}
