using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cyvidex
{
    /// <summary>
    /// A borderless window that the mouse moves (Moveable: drag anywhere) and sizes (Sizeable:
    /// drag an edge or corner band BorderWidth wide). An owned window, such as the border drawn
    /// around the player window, moves and sizes its owner instead, which places it again.
    /// </summary>
    public class ResizeableForm : Form
    {
        private bool moveable = true;
        private bool sizeable = true;
        protected int BorderWidth = 15;

        private string resizeDir = "";
        private bool dragging = false;
        private Point mouseDownPos;
        private Rectangle mouseDownBounds;

        public ResizeableForm()
        {
            FormBorderStyle = FormBorderStyle.None;
        }

        public bool Moveable
        {
            get { return moveable; }
            set { moveable = value; }
        }

        public bool Sizeable
        {
            get { return sizeable; }
            set { sizeable = value; }
        }

        private Form Target
        {
            get { return Owner != null ? Owner : this; }
        }

        /// <summary>
        /// The edge or corner under a client point ("Left", "TopRight", ...), or "" inside.
        /// </summary>
        protected string HitTest(Point pos)
        {
            string dir = "";
            if (pos.Y < BorderWidth)
                dir = "Top";
            else if (pos.Y >= Height - BorderWidth)
                dir = "Bottom";
            if (pos.X < BorderWidth)
                dir += "Left";
            else if (pos.X >= Width - BorderWidth)
                dir += "Right";
            return dir;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
                return;
            resizeDir = sizeable ? HitTest(e.Location) : "";
            dragging = resizeDir != "" || moveable;
            mouseDownPos = Control.MousePosition;
            mouseDownBounds = Target.Bounds;
            Capture = dragging;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging)
            {
                SetCursor(sizeable ? HitTest(e.Location) : "");
                return;
            }
            int dx = Control.MousePosition.X - mouseDownPos.X;
            int dy = Control.MousePosition.Y - mouseDownPos.Y;
            Rectangle bounds = mouseDownBounds;
            if (resizeDir == "")
            {
                bounds.Offset(dx, dy);
            }
            else
            {
                Size min = Target.MinimumSize;
                if (resizeDir.EndsWith("Left"))
                {
                    dx = Math.Min(dx, bounds.Width - min.Width);
                    bounds.X += dx;
                    bounds.Width -= dx;
                }
                else if (resizeDir.EndsWith("Right"))
                {
                    bounds.Width = Math.Max(bounds.Width + dx, min.Width);
                }
                if (resizeDir.StartsWith("Top"))
                {
                    dy = Math.Min(dy, bounds.Height - min.Height);
                    bounds.Y += dy;
                    bounds.Height -= dy;
                }
                else if (resizeDir.StartsWith("Bottom"))
                {
                    bounds.Height = Math.Max(bounds.Height + dy, min.Height);
                }
            }
            Target.Bounds = bounds;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            resizeDir = "";
            Capture = false;
        }

        private void SetCursor(string dir)
        {
            switch (dir)
            {
                case "Left":
                case "Right":
                    Cursor = Cursors.SizeWE;
                    break;
                case "Top":
                case "Bottom":
                    Cursor = Cursors.SizeNS;
                    break;
                case "TopLeft":
                case "BottomRight":
                    Cursor = Cursors.SizeNWSE;
                    break;
                case "TopRight":
                case "BottomLeft":
                    Cursor = Cursors.SizeNESW;
                    break;
                default:
                    Cursor = Cursors.Default;
                    break;
            }
        }
    }
}
