/*
 * Holds the manager's dark palette and the drawing helpers its custom controls share. Theme
 * defines each colour once and MidnightColors gives some of them a second class name. DrawingUtil
 * scales logical sizes to the screen DPI, which it measures once and keeps in a static field. It
 * also builds rounded-rectangle paths, finds the colour showing behind a control and paints a
 * gradient four-point star.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Bribetro.LostArkManager.UI
{
    /// <summary>The one dark palette of the manager.</summary>
    internal static class Theme
    {
        internal static readonly Color Stage = Color.FromArgb(12, 16, 29);
        internal static readonly Color Base = Color.FromArgb(20, 26, 43);
        internal static readonly Color TitleBar = Color.FromArgb(16, 21, 37);
        internal static readonly Color Card = Color.FromArgb(29, 37, 58);
        internal static readonly Color CardHover = Color.FromArgb(39, 49, 75);
        internal static readonly Color Line = Color.FromArgb(56, 68, 98);
        internal static readonly Color Track = Color.FromArgb(45, 55, 83);
        internal static readonly Color Muted = Color.FromArgb(137, 148, 175);
        internal static readonly Color Soft = Color.FromArgb(201, 210, 230);
        internal static readonly Color Text = Color.FromArgb(238, 242, 250);
        internal static readonly Color Pearl = Color.FromArgb(243, 238, 230);
        internal static readonly Color Sailor = Color.FromArgb(127, 178, 240);
        internal static readonly Color Rose = Color.FromArgb(231, 155, 176);
        internal static readonly Color Sage = Color.FromArgb(143, 209, 168);
    }

    /// <summary>The Midnight names for the same palette.</summary>
    internal static class MidnightColors
    {
        internal static readonly Color Base = Theme.Base;
        internal static readonly Color Rose = Theme.Rose;
        internal static readonly Color Sailor = Theme.Sailor;
        internal static readonly Color Soft = Theme.Soft;
        internal static readonly Color Text = Theme.Text;
        internal static readonly Color Track = Theme.Track;
    }

    internal static class DrawingUtil
    {
        /// <summary>
        /// Zero means the DPI has not been measured yet. The first Px call fills it and later calls
        /// reuse it, so a DPI change after that is not picked up.
        /// </summary>
        private static int screenDpi;

        /// <summary>Scales logical pixels (96 DPI) to the display's DPI.</summary>
        internal static int Px(Control control, int logicalPixels)
        {
            if (screenDpi == 0)
            {
                // Graphics.FromHwnd(IntPtr.Zero) reads the screen's DPI. A value below 96 is
                // raised to 96 so sizes never shrink, and any failure settles on 96.
                try { using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) screenDpi = Math.Max(96, (int)Math.Round(graphics.DpiX)); }
                catch (Exception) { screenDpi = 96; }
            }
            // At 144 DPI, Px(c, 10) gives round(10 × 144 / 96) = 15; at 96 the value passes
            // through unchanged.
            return screenDpi == 96 ? logicalPixels : (int)Math.Round(logicalPixels * screenDpi / 96.0);
        }

        internal static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            // The corner diameter is capped by the shorter side. Bounds of 100×20 with radius 16
            // give min(32, 20) = 20, so the short ends become full semicircles. A zero or negative
            // radius or size falls back to a plain rectangle.
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }
            // Arcs run clockwise from the top-left corner, the path joins consecutive arcs with
            // straight edges, and CloseFigure adds the last edge. The caller owns and disposes the
            // returned path.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>The back colour of the nearest opaque ancestor, or the base colour.</summary>
        internal static Color ParentSurface(Control control)
        {
            // The search starts at the parent, not at the control itself, and passes over any
            // ancestor whose colour has alpha below 255, such as Transparent. A null control, or a
            // chain with no opaque colour, yields Theme.Base.
            for (Control parent = control == null ? null : control.Parent; parent != null; parent = parent.Parent)
            {
                if (parent.BackColor.A == 255) return parent.BackColor;
            }
            return Theme.Base;
        }

        internal static void DrawFourPointStar(Graphics graphics, Rectangle bounds, Color first, Color second)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            float cx = bounds.Left + bounds.Width / 2f, cy = bounds.Top + bounds.Height / 2f;
            // Tips sit at the edge midpoints, and the four inner vertices sit at 22% of each
            // half-size from the centre. A 20×20 box at the origin has its centre at (10, 10) and
            // its upper-right inner vertex at (12.2, 7.8).
            float rx = bounds.Width / 2f, ry = bounds.Height / 2f, ix = rx * 0.22f, iy = ry * 0.22f;
            PointF[] points =
            {
                new PointF(cx, bounds.Top), new PointF(cx + ix, cy - iy), new PointF(bounds.Right, cy), new PointF(cx + ix, cy + iy),
                new PointF(cx, bounds.Bottom), new PointF(cx - ix, cy + iy), new PointF(bounds.Left, cy), new PointF(cx - ix, cy - iy)
            };
            using (LinearGradientBrush brush = new LinearGradientBrush(bounds, first, second, LinearGradientMode.ForwardDiagonal))
                graphics.FillPolygon(brush, points);
        }
    }
}
