/*
 * Draws an ActionButton by hand in the Midnight look. The parent's surface is cleared in, and a
 * rounded shape is filled and outlined in colours picked from MidnightStyle, hover, press and
 * selection. The label, an optional history glyph, an underline and a focus ring are then layered
 * on top. Every size goes through DrawingUtil.Px, and no state is kept between paints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Bribetro.LostArkManager.UI;

namespace Bribetro.LostArkManager.Runtime
{
    /// <summary>Paints an ActionButton in its Midnight style.</summary>
    internal static class MidnightPaint
    {
        internal static void Button(ActionButton button, Graphics graphics, bool hovering, bool pressing, bool focused)
        {
            // Clearing to the parent's surface makes the corners outside the rounded shape, and
            // any empty fill, match what lies behind the button.
            Color surface = DrawingUtil.ParentSurface(button);
            graphics.Clear(surface);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is taken off width and height so the outline's right and bottom edges stay
            // inside the client area. Math.Max keeps a zero-sized button from giving an empty
            // rectangle.
            Rectangle bounds = new Rectangle(0, 0, Math.Max(1, button.Width - 1), Math.Max(1, button.Height - 1));
            int radius = (int)Math.Round(DrawingUtil.Px(button, 4) * button.MidnightScale);
            Color fill, border, label;
            switch (button.MidnightStyle)
            {
                case MidnightButtonStyle.Primary:
                    fill = pressing ? ControlPaint.Dark(Theme.Sailor, 0.1f) : hovering ? ControlPaint.Light(Theme.Sailor, 0.2f) : Theme.Sailor;
                    border = Color.Empty; label = Theme.Stage;
                    break;
                case MidnightButtonStyle.Language:
                    // A pill shape: a 28-pixel-high button has bounds height 27 and gets radius
                    // 13.
                    radius = bounds.Height / 2;
                    fill = button.MidnightSelected ? Theme.Sailor : hovering ? Theme.CardHover : Theme.Card;
                    border = button.MidnightSelected ? Color.Empty : Theme.Line; label = button.MidnightSelected ? Theme.Stage : Theme.Soft;
                    break;
                case MidnightButtonStyle.Text:
                case MidnightButtonStyle.Underline:
                    // Color.Empty means no fill or no border, and the fill and stroke steps below
                    // skip it. These styles therefore show only the cleared parent surface until
                    // hovered or pressed.
                    fill = hovering || pressing ? Theme.CardHover : Color.Empty;
                    border = Color.Empty; label = Theme.Sailor;
                    break;
                case MidnightButtonStyle.Chrome:
                    fill = pressing ? Theme.Card : hovering ? Theme.CardHover : Color.Empty;
                    border = Color.Empty; label = Theme.Muted;
                    break;
                default:
                    fill = pressing ? Theme.Card : hovering ? Theme.CardHover : Theme.Card;
                    border = Theme.Line; label = Theme.Text;
                    break;
            }
            if (!button.Enabled)
            {
                label = Theme.Muted;
                // Alpha 120 of 255 lets about half of the cleared surface show through the fill.
                if (!fill.IsEmpty) fill = Color.FromArgb(120, fill);
            }
            using (GraphicsPath path = DrawingUtil.RoundedRectangle(bounds, radius))
            {
                if (!fill.IsEmpty) using (SolidBrush brush = new SolidBrush(fill)) graphics.FillPath(brush, path);
                if (!border.IsEmpty) using (Pen pen = new Pen(border)) graphics.DrawPath(pen, path);
            }
            Rectangle textBounds = button.ClientRectangle;
            if (button.Glyph == ButtonGlyph.History)
            {
                // The glyph is a 15-unit square, 8 units from the left and centred vertically. The
                // text starts 6 units past it, at x = 29 when Px leaves values unchanged, and is
                // left-aligned rather than centred.
                int glyph = DrawingUtil.Px(button, 15);
                int left = DrawingUtil.Px(button, 8);
                ActionButton.DrawHistoryGlyph(graphics, new Rectangle(left, (button.ClientSize.Height - glyph) / 2, glyph, glyph), label);
                textBounds = new Rectangle(left + glyph + DrawingUtil.Px(button, 6), 0, Math.Max(1, button.ClientSize.Width - left - glyph - DrawingUtil.Px(button, 6)), button.ClientSize.Height);
            }
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding
                | (button.Glyph == ButtonGlyph.History ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(graphics, button.Text, button.Font, textBounds, label, flags);
            if (button.MidnightStyle == MidnightButtonStyle.Underline && (button.MidnightSelected || hovering))
            {
                // The underline spans the measured text, centred like the label, one pixel below
                // its lower edge. In a 100×30 client with 60×16 text, it runs from x = 20 to 80 at
                // y = 24.
                Size text = TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                int x = (button.ClientSize.Width - text.Width) / 2, y = (button.ClientSize.Height + text.Height) / 2 + 1;
                using (Pen pen = new Pen(label)) graphics.DrawLine(pen, x, y, x + text.Width, y);
            }
            if (focused)
            {
                Rectangle focus = Rectangle.Inflate(bounds, -DrawingUtil.Px(button, 3), -DrawingUtil.Px(button, 3));
                // Primary buttons are filled with Sailor, so their dotted ring, inset 3 units,
                // uses Stage to stay visible.
                using (Pen pen = new Pen(Color.FromArgb(235, button.MidnightStyle == MidnightButtonStyle.Primary ? Theme.Stage : Theme.Sailor)))
                {
                    pen.DashStyle = DashStyle.Dot;
                    graphics.DrawRectangle(pen, focus);
                }
            }
        }
    }
}
