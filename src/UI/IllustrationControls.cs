/*
 * Three owner-drawn, non-focusable WinForms controls that paint decorative artwork with GDI+. Each
 * one is opaque and double-buffered and starts painting by clearing to the colour from
 * DrawingUtil.ParentSurface, so it blends into its container. ReadyIllustrationControl and
 * IconMark draw on a fixed design grid that is scaled to the control's current size. StatusBubble
 * instead scales each measurement through DrawingUtil.Px, and it resizes itself so the right edge
 * stays put whenever Status changes. StatusBubble.DrawHeart is static, so other code can draw the
 * same heart.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Bribetro.LostArkManager.UI {
    /// <summary>
    /// Paints a fixed 174×166 design-unit scene; if the control's aspect ratio differs from that,
    /// the drawing is stretched unevenly.
    /// </summary>
    internal sealed class ReadyIllustrationControl : Control {
        private const float DesignWidth = 174f;
        private const float DesignHeight = 166f;

        internal ReadyIllustrationControl() {
            // With Opaque set, the framework skips the background, so OnPaint must cover every
            // pixel itself. ResizeRedraw is needed because the scale depends on the current size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            // Not selectable, not a tab stop and given no accessible role, so keyboard users and
            // screen readers pass over this decoration.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Theme.Base;
            TabStop = false;
            AccessibleRole = AccessibleRole.None;
            AccessibleName = string.Empty;
        }

        protected override void OnPaint(PaintEventArgs e) {
            // The fill comes from the parent's surface, not from BackColor, so the BackColor set
            // in the constructor does not show while painting.
            e.Graphics.Clear(DrawingUtil.ParentSurface(this));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
            e.Graphics.CompositingMode = CompositingMode.SourceOver;
            // The scale is applied between Save and Restore so it does not stay on the Graphics
            // after this paint.
            GraphicsState state = e.Graphics.Save();
            // The division is done in floats. At 87×83 both factors are 0.5 and the scene draws at
            // half size.
            e.Graphics.ScaleTransform(Width / DesignWidth, Height / DesignHeight);
            // Draw order sets stacking: each later call paints over the earlier ones, so the
            // character sits on top.
            DrawSparkles(e.Graphics);
            DrawShell(e.Graphics);
            DrawStarfish(e.Graphics);
            DrawCharacter(e.Graphics);
            e.Graphics.Restore(state);
        }

        private static void DrawSparkles(Graphics graphics) {
            // Color.FromArgb(alpha, colour) keeps the theme hue and replaces its alpha; the second
            // star is smaller and fainter.
            DrawingUtil.DrawFourPointStar(graphics, new Rectangle(8, 13, 14, 14),
                                          Color.FromArgb(115, Theme.Sailor), Color.FromArgb(105, Theme.Rose));
            DrawingUtil.DrawFourPointStar(graphics, new Rectangle(26, 34, 7, 7),
                                          Color.FromArgb(75, Theme.Rose), Color.FromArgb(65, Theme.Sailor));
        }

        private static void DrawShell(Graphics graphics) {
            using (GraphicsPath shellPath = new GraphicsPath()) {
                shellPath.StartFigure();
                // The two Beziers trace a dome from (4,137) up to a peak at (18,120) and down to
                // (32,137); the line closes the flat base.
                shellPath.AddBezier(4, 137, 5, 128, 10, 121, 18, 120);
                shellPath.AddBezier(26, 121, 31, 128, 32, 137, 32, 137);
                shellPath.AddLine(32, 137, 4, 137);
                shellPath.CloseFigure();
                using (SolidBrush shellFill = new SolidBrush(Color.FromArgb(20, Theme.Rose))) {
                    graphics.FillPath(shellFill, shellPath);
                }
                using (Pen shellPen = new Pen(Color.FromArgb(100, Theme.Rose), 1.1f)) {
                    graphics.DrawPath(shellPen, shellPath);
                    // Four ribs run from the midpoint of the base out to points just inside the
                    // dome.
                    PointF center = new PointF(18, 137);
                    graphics.DrawLine(shellPen, center, new PointF(9, 128));
                    graphics.DrawLine(shellPen, center, new PointF(14, 122));
                    graphics.DrawLine(shellPen, center, new PointF(22, 122));
                    graphics.DrawLine(shellPen, center, new PointF(27, 128));
                }
            }
        }

        private static void DrawStarfish(Graphics graphics) {
            GraphicsState state = graphics.Save();
            // The star is built around the origin, so it is moved to (155,112) and tilted 12°. The
            // saved state is restored at the end so the tilt does not reach DrawCharacter.
            graphics.TranslateTransform(155f, 112f);
            graphics.RotateTransform(12f);
            PointF[] points = new PointF[10];
            // Ten vertices alternate between an outer radius of 11 and an inner radius of 4.7,
            // stepping 36° from −90° (straight up, since y grows downward). For example, i=0 gives
            // (0,−11) and i=1 gives about (2.76,−3.80).
            for (int i = 0; i < points.Length; i++) {
                double angle = -Math.PI / 2 + i * Math.PI / 5;
                float radius = i % 2 == 0 ? 11f : 4.7f;
                points[i] = new PointF((float)Math.Cos(angle) * radius,
                                       (float)Math.Sin(angle) * radius);
            }
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(18, Theme.Sailor))) {
                graphics.FillPolygon(fill, points);
            }
            using (Pen pen = new Pen(Color.FromArgb(105, Theme.Sailor), 1.1f)) {
                graphics.DrawPolygon(pen, points);
            }
            graphics.Restore(state);
        }

        private static void DrawCharacter(Graphics graphics) {
            Image bitmap = EmbeddedAssets.Chibi;
            // An 872×1264 pixel crop, starting at x=172, is mapped into 104×150 design units; the
            // ratios, about 0.690 and 0.693, nearly match, so there is little distortion.
            Rectangle source = new Rectangle(172, 0, 872, 1264);
            Rectangle bounds = new Rectangle(34, 16, 104, 150);
            using (ImageAttributes attributes = new ImageAttributes()) {
                ColorMatrix matrix = new ColorMatrix();
                // Matrix33 scales alpha, and every other entry stays identity, so the image is
                // drawn at 92% opacity.
                matrix.Matrix33 = 0.92f;
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                // TileFlipXY stops high-quality sampling from blending transparent pixels in along
                // the edges of the crop.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(bitmap, bounds, source.X, source.Y, source.Width, source.Height,
                                   GraphicsUnit.Pixel, attributes);
            }
        }
    }

    internal sealed class StatusBubble : Control {
        internal const int BubbleHeight = 26;
        internal const int TailHeight = 6;

        private string status = string.Empty;

        /// <summary>
        /// Null becomes empty. Each set refreshes the accessible name, resizes the bubble to fit
        /// and repaints it.
        /// </summary>
        internal string Status {
            get { return status; }
            set {
                status = value ?? string.Empty;
                AccessibleName = "当前状态：" + status;
                ResizeToContent();
                Invalidate();
            }
        }

        /// <summary>
        /// This is a plain field, so changing it does not repaint; the caller must Invalidate.
        /// </summary>
        internal Color DotColor = Theme.Sage;

        internal StatusBubble() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Theme.Base;
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            // At 96 DPI the default height of 32 equals BubbleHeight plus TailHeight.
            Size = new Size(104, 32);
        }

        private void ResizeToContent() {
            // Resizing is skipped until the control has a real width and a font.
            if (Width <= 1 || Font == null) {
                return;
            }
            // Right is read before any change so the new bounds keep the right edge fixed and the
            // bubble grows or shrinks to the left.
            int right = Right;
            int inset = DrawingUtil.Px(this, 11);
            int ornament = DrawingUtil.Px(this, 12);
            int gap = DrawingUtil.Px(this, 6);
            Size textSize = TextRenderer.MeasureText(status, Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // This mirrors the paint layout: inset + heart + gap + text + inset. At 100% scale,
            // text 60 px wide gives 11+12+6+60+11 = 100. checked throws OverflowException instead
            // of wrapping.
            int width = checked(inset + ornament + gap + textSize.Width + inset);
            // Returning early avoids a SetBounds call, and the layout it triggers, when the width
            // is unchanged.
            if (width == Width) {
                return;
            }
            SetBounds(checked(right - width), Top, width, Height);
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(DrawingUtil.ParentSurface(this));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int bubbleHeight = DrawingUtil.Px(this, BubbleHeight);
            int tailHeight = DrawingUtil.Px(this, TailHeight);
            // Width−1 keeps the rounded outline inside the drawable pixels, and Max(1, …) keeps
            // the width positive on very narrow controls.
            Rectangle outside = new Rectangle(0, 0, Math.Max(1, Width - 1), bubbleHeight);
            using (SolidBrush fill = new SolidBrush(Theme.Text)) {
                using (GraphicsPath shape = DrawingUtil.RoundedRectangle(outside,
                       DrawingUtil.Px(this, 11))) {
                    e.Graphics.FillPath(fill, shape);
                }
                int tailX = DrawingUtil.Px(this, 16);
                // The tail is a triangle whose base runs 2×tailHeight along the bubble's bottom
                // edge and whose point is tailHeight below it. It starts one pixel inside the
                // bubble so no seam shows.
                e.Graphics.FillPolygon(fill, new Point[] {
                    new Point(tailX, outside.Bottom - 1),
                    new Point(tailX + tailHeight * 2, outside.Bottom - 1),
                    new Point(tailX + tailHeight, outside.Bottom - 1 + tailHeight),
                });
            }

            int ornament = DrawingUtil.Px(this, 12);
            int inset = DrawingUtil.Px(this, 11);
            // The heart is centred vertically in the bubble: at 100%, (26−12)/2 = 7.
            Rectangle heart = new Rectangle(inset, (bubbleHeight - ornament) / 2, ornament, ornament);
            DrawHeart(e.Graphics, heart, DotColor);
            // The 17 subtracted here is the 6 px gap plus the 11 px right inset, matching
            // ResizeToContent. If the text is still wider, EndEllipsis cuts it short.
            Rectangle textBounds = new Rectangle(heart.Right + DrawingUtil.Px(this, 6), 0,
                                                 Math.Max(1, Width - heart.Right - DrawingUtil.Px(this, 17)),
                                                 bubbleHeight);
            TextRenderer.DrawText(e.Graphics, status, Font, textBounds, Theme.TitleBar,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// The heart is defined on a 16×16 grid and scaled into bounds. The transform is saved and
        /// restored so the caller's Graphics comes back unchanged.
        /// </summary>
        internal static void DrawHeart(Graphics graphics, Rectangle bounds, Color color) {
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform(bounds.X, bounds.Y);
            graphics.ScaleTransform(bounds.Width / 16f, bounds.Height / 16f);
            using (GraphicsPath heart = new GraphicsPath()) {
                heart.StartFigure();
                // The four curves run from the bottom tip (8,14.2) to the left lobe, into the
                // cleft at (8,5.4), over the right lobe and back to the tip, mirrored about x=8.
                heart.AddBezier(8f, 14.2f, 1.2f, 9.2f, 1.2f, 4.6f, 4.4f, 3.4f);
                heart.AddBezier(4.4f, 3.4f, 6.6f, 2.7f, 7.7f, 4.2f, 8f, 5.4f);
                heart.AddBezier(8f, 5.4f, 8.3f, 4.2f, 9.4f, 2.7f, 11.6f, 3.4f);
                heart.AddBezier(11.6f, 3.4f, 14.8f, 4.6f, 14.8f, 9.2f, 8f, 14.2f);
                heart.CloseFigure();
                using (SolidBrush brush = new SolidBrush(color)) {
                    graphics.FillPath(brush, heart);
                }
            }
            graphics.Restore(state);
        }
    }

    internal sealed class IconMark : Control {
        /// <summary>
        /// This is a plain field, so changing it does not repaint; the caller must Invalidate.
        /// </summary>
        internal Color InkColor = Theme.Muted;

        internal IconMark() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Theme.Card;
            TabStop = false;
            AccessibleRole = AccessibleRole.None;
            AccessibleName = string.Empty;
            Size = new Size(16, 16);
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(DrawingUtil.ParentSurface(this));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            GraphicsState state = e.Graphics.Save();
            // The drawing is defined on a 16×16 grid, matching the default Size, so the factors
            // are 1 until the control is resized.
            e.Graphics.ScaleTransform(Width / 16f, Height / 16f);
            using (Pen pen = new Pen(InkColor, 1.4f)) {
                pen.LineJoin = LineJoin.Round;
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // The first line runs along the top edge of the frame, and the short diagonal
                // drops from its end into the frame; round caps and joins soften the 1.4-unit
                // strokes.
                e.Graphics.DrawLine(pen, 1.8f, 4.4f, 6.4f, 4.4f);
                e.Graphics.DrawLine(pen, 6.4f, 4.4f, 7.6f, 6f);
                using (GraphicsPath frame = new GraphicsPath()) {
                    frame.AddRectangle(new RectangleF(1.8f, 4.4f, 12.4f, 8.6f));
                    e.Graphics.DrawPath(pen, frame);
                }
            }
            e.Graphics.Restore(state);
        }
    }
}
