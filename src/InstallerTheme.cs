/*
 * The installer window's palette and drawing helpers, and GroupPanel, the titled rounded panel that
 * groups the window's fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelriTro.Desktop
{
    internal static class InstallerTheme
    {
        internal static readonly Color Background = Color.FromArgb(248, 247, 252);
        internal static readonly Color Primary = Color.FromArgb(0, 97, 142);
        internal static readonly Color PrimaryContainer = Color.FromArgb(225, 240, 247);
        internal static readonly Color Text = Color.FromArgb(28, 27, 31);
        internal static readonly Color MutedText = Color.FromArgb(96, 96, 108);
        internal static readonly Color Outline = Color.FromArgb(196, 199, 208);

        internal static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
        {
            int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// A white rounded panel with its title drawn at the top left.
    /// </summary>
    internal sealed class GroupPanel : Panel
    {
        private string title = string.Empty;

        public GroupPanel()
        {
            BackColor = InstallerTheme.Background;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        public string Title
        {
            get { return title; }
            set { title = value ?? string.Empty; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = InstallerTheme.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 12))
            using (SolidBrush fill = new SolidBrush(Color.White))
            using (Pen border = new Pen(InstallerTheme.Outline))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(border, path);
            }

            using (Font font = new Font("Segoe UI", 11F, FontStyle.Bold))
            {
                TextRenderer.DrawText(e.Graphics, title, font, new Point(14, 12), InstallerTheme.Primary);
            }
        }
    }
}
