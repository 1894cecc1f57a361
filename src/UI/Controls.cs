/*
 * Defines owner-drawn WinForms controls that share Theme colours, pass sizes through
 * DrawingUtil.Px and clear their backgrounds with DrawingUtil.ParentSurface so they blend into
 * whatever hosts them. ActionButton keeps a caller-supplied design font and can shrink a private
 * copy until the label fits; it frees that copy when it is replaced or the button is disposed.
 * ProgressRail draws either a clamped percentage or a moving activity segment, driven by a timer
 * that runs only while an animation can actually be seen. When a Midnight flag is set,
 * ActionButton and ProgressRail skip their usual painting for a separate flat style. The remaining
 * classes are a small mark, a status dot, a dark menu renderer and a character image panel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Bribetro.LostArkManager.Runtime;

namespace Bribetro.LostArkManager.UI
{
    internal sealed class ActionButton : Button
    {
        /// <summary>
        /// When true, OnPaint hands all drawing to MidnightPaint.Button and none of the colour
        /// fields below are read.
        /// </summary>
        internal bool Midnight;
        internal bool MidnightSelected;
        internal MidnightButtonStyle MidnightStyle;
        internal float MidnightScale = 1.0f;
        private const int GlyphSize = 15;
        private const int GlyphGap = 7;
        internal ButtonGlyph Glyph;
        internal Color FillColor = Theme.Card;
        internal Color HoverColor = Theme.CardHover;
        internal Color PressedColor = Theme.CardHover;
        internal Color BorderColor = Theme.Line;
        internal Color LabelColor = Theme.Soft;
        internal int Radius = 3;
        private bool hovering;
        private bool pressing;
        /// <summary>
        /// Owned by the caller and never disposed here; every fitted size is built from its family
        /// and style.
        /// </summary>
        private Font designFont;
        /// <summary>
        /// A reduced font this button created and therefore owns; null whenever the design font
        /// itself is in use.
        /// </summary>
        private Font fittedFont;
        /// <summary>
        /// Re-entrancy guard: if assigning Font leads back into ApplyFit through a size or text
        /// event, that call returns at once.
        /// </summary>
        private bool fitting;
        /// <summary>
        /// Read only when SetDesignFont, a size change or a text change runs, so setting it
        /// afterwards has no effect until the next such event.
        /// </summary>
        internal bool AutoFit;

        /// <summary>
        /// With AutoFit on, Font is applied only through ApplyFit. That method returns early while
        /// the client area is 1 pixel or less, so the font is assigned at the first real size
        /// change.
        /// </summary>
        internal void SetDesignFont(Font value)
        {
            designFont = value;
            if (!AutoFit) Font = value; else ApplyFit();
        }

        /// <summary>
        /// Returns 0 before any design font has been set.
        /// </summary>
        internal float DesignFontSize { get { return designFont == null ? 0.0f : designFont.Size; } }

        private void ApplyFit()
        {
            // Leaves 18 scaled pixels of horizontal padding plus room for the glyph and its gap,
            // and 8 of vertical padding, matching the space OnPaint draws into.
            if (!AutoFit || fitting || designFont == null || ClientSize.Width <= 1 || ClientSize.Height <= 1) return;
            int glyphSpace = Glyph == ButtonGlyph.None ? 0 : DrawingUtil.Px(this, GlyphSize + GlyphGap);
            int availableWidth = Math.Max(1, ClientSize.Width - DrawingUtil.Px(this, 18) - glyphSpace);
            int availableHeight = Math.Max(1, ClientSize.Height - DrawingUtil.Px(this, 8));
            Font candidate = designFont;
            Font reduced = null;
            // Takes up to 16 steps of 0.35pt and never goes below 6pt. For example, a 9pt design
            // font can reach about 6.2pt after eight steps; the next step, about 5.85pt, breaks
            // the loop and keeps 6.2pt.
            for (int i = 0; i < 16; i++)
            {
                // Uses the same SingleLine and NoPadding flags that OnPaint uses, so the measured
                // size matches the drawn size.
                Size measured = TextRenderer.MeasureText(Text ?? string.Empty, candidate, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                if (measured.Width <= availableWidth && measured.Height <= availableHeight) break;
                float nextSize = candidate.Size - 0.35f;
                if (nextSize < 6.0f) break;
                // Only fonts created inside this loop are disposed. The design font is never
                // touched, because candidate starts as the design font and previous starts as
                // null.
                Font previous = reduced;
                reduced = new Font(designFont.FontFamily, nextSize, designFont.Style, GraphicsUnit.Point);
                if (previous != null) previous.Dispose();
                candidate = reduced;
            }
            fitting = true;
            try { Font = candidate; }
            finally { fitting = false; }
            // The old fitted font is disposed only after Font points at its replacement, so the
            // control never holds a disposed font.
            if (fittedFont != null && !ReferenceEquals(fittedFont, candidate)) fittedFont.Dispose();
            fittedFont = ReferenceEquals(candidate, designFont) ? null : candidate;
        }

        /// <summary>
        /// Drawing coordinates are laid out on a 16 by 16 grid and scaled to fit bounds. Saving and
        /// restoring the graphics state keeps the transforms from affecting later drawing.
        /// </summary>
        internal static void DrawHistoryGlyph(Graphics graphics, Rectangle bounds, Color color)
        {
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform(bounds.X, bounds.Y);
            graphics.ScaleTransform(bounds.Width / 16.0f, bounds.Height / 16.0f);
            using (Pen pen = new Pen(color, 1.4f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // The arc starts at 40 degrees and sweeps 290, leaving a 70 degree gap near the
                // upper right, where the filled triangle is placed.
                graphics.DrawArc(pen, 2.8f, 2.8f, 10.4f, 10.4f, 40.0f, 290.0f);
                // Two strokes start at the grid centre (8,8): one runs upward and one runs down to
                // the right.
                graphics.DrawLine(pen, 8.0f, 8.0f, 8.0f, 5.1f);
                graphics.DrawLine(pen, 8.0f, 8.0f, 10.4f, 9.2f);
            }
            using (SolidBrush brush = new SolidBrush(color))
            {
                graphics.FillPolygon(brush, new PointF[] { new PointF(13.9f, 3.0f), new PointF(10.4f, 4.1f), new PointF(13.1f, 6.5f) });
            }
            graphics.Restore(state);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ApplyFit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && fittedFont != null) { fittedFont.Dispose(); fittedFont = null; }
            base.Dispose(disposing);
        }

        internal ActionButton()
        {
            // UserPaint plus AllPaintingInWmPaint and double buffering let OnPaint own every pixel
            // without flicker. Opaque is off, so the base class still paints its background first.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Opaque, false);
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = Theme.Card;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            TabStop = true;
        }

        protected override void OnMouseEnter(EventArgs e) { hovering = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving the button also clears pressing, so dragging off while holding the mouse button
        /// stops showing the pressed colour.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hovering = false; pressing = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button sets pressing, but every press repaints.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressing = true; Focus(); } Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressing = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// Clears any leftover hover or press state when the button is disabled.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { hovering = false; pressing = false; Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// New text can need a different fitted size, so the fit runs before the repaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { ApplyFit(); Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Midnight)
            {
                // The focus cue follows the same rule as the normal path: the control is focused
                // and ShowFocusCues is set.
                MidnightPaint.Button(this, e.Graphics, hovering, pressing, Focused && ShowFocusCues);
                return;
            }
            Color surface = DrawingUtil.ParentSurface(this);
            e.Graphics.Clear(surface);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is taken off the width and height so the border pen stays inside the
            // control.
            Rectangle bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            // Pressed takes priority over hover, and hover over the resting fill.
            Color fill = pressing ? PressedColor : (hovering ? HoverColor : FillColor);
            Color label = Enabled ? LabelColor : Theme.Muted;
            using (GraphicsPath path = DrawingUtil.RoundedRectangle(bounds, DrawingUtil.Px(this, Radius)))
            {
                // A fully transparent fill or border is skipped, leaving only the parent surface
                // colour.
                if (fill.A > 0) using (SolidBrush brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
                if (BorderColor.A > 0) using (Pen pen = new Pen(BorderColor, DrawingUtil.Px(this, 1))) e.Graphics.DrawPath(pen, path);
            }
            // Any Glyph value other than None draws DrawHistoryGlyph.
            if (Glyph == ButtonGlyph.None)
            {
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, label,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                int glyph = DrawingUtil.Px(this, GlyphSize);
                int gap = DrawingUtil.Px(this, GlyphGap);
                Size textSize = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Glyph, gap and text are centred as one block, starting at least 6 scaled pixels
                // from the left. For example, with a client width of 120, glyph 15, gap 7 and text
                // 60, content is 82 and start is 19; the text rectangle begins at 41 and is 79
                // wide.
                int content = glyph + gap + textSize.Width;
                int start = Math.Max(DrawingUtil.Px(this, 6), (ClientSize.Width - content) / 2);
                DrawHistoryGlyph(e.Graphics, new Rectangle(start, (ClientSize.Height - glyph) / 2, glyph, glyph), label);
                Rectangle textBounds = new Rectangle(start + glyph + gap, 0, Math.Max(1, ClientSize.Width - start - glyph - gap), ClientSize.Height);
                TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, label,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            if (Focused && ShowFocusCues)
            {
                Rectangle focus = Rectangle.Inflate(bounds, -DrawingUtil.Px(this, 3), -DrawingUtil.Px(this, 3));
                // A dark focus colour is used on bright fills (brightness above 0.52) and Sailor
                // on darker ones, so the dotted rectangle stays visible.
                Color focusColor = fill.GetBrightness() > 0.52F ? Theme.Stage : Theme.Sailor;
                using (Pen pen = new Pen(Color.FromArgb(235, focusColor)))
                {
                    pen.DashStyle = DashStyle.Dot;
                    e.Graphics.DrawRectangle(pen, focus);
                }
            }
        }
    }

    internal sealed class TitleMark : Control
    {
        internal TitleMark()
        {
            // Opaque is set because OnPaint clears the whole client area itself.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(17, 17);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DrawingUtil.ParentSurface(this));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = DrawingUtil.RoundedRectangle(bounds, DrawingUtil.Px(this, 4)))
            using (SolidBrush brush = new SolidBrush(Theme.Card))
            using (Pen pen = new Pen(Color.FromArgb(175, Theme.Sailor)))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }
            // The 4 pixel inset is not scaled, unlike the corner radius.
            DrawingUtil.DrawFourPointStar(e.Graphics, Rectangle.Inflate(bounds, -4, -4), Color.FromArgb(210, Theme.Sailor), Color.FromArgb(225, Theme.Rose));
        }
    }

    internal sealed class StatusDot : Control
    {
        internal Color DotColor = Theme.Sage;

        internal StatusDot()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            BackColor = Theme.Base;
            Size = new Size(10, 10);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DrawingUtil.ParentSurface(this));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A faint halo (alpha 26) fills the full bounds, and the solid dot is drawn inset
            // inside it.
            using (SolidBrush haloBrush = new SolidBrush(Color.FromArgb(26, DotColor)))
            e.Graphics.FillEllipse(haloBrush, 0, 0, Width, Height);
            // The inset is at least 2 pixels, and the inner ellipse is at least 1 pixel in each
            // direction.
            int inset = Math.Max(2, DrawingUtil.Px(this, 3));
            using (SolidBrush brush = new SolidBrush(DotColor))
                e.Graphics.FillEllipse(brush, inset, inset, Math.Max(1, Width - inset * 2), Math.Max(1, Height - inset * 2));
        }
    }

    internal sealed class ProgressRail : Control
    {
        internal bool Midnight;
        internal Color MidnightFill = MidnightColors.Sailor;
        /// <summary>
        /// Always held in the range 0 to 100 by the Progress setter.
        /// </summary>
        private int progress = 64;
        private bool indeterminate;
        private const int ActivityFrameCount = 120;
        private const int ActivityInitialFrame = 22;
        private bool animateIndeterminate = true;
        /// <summary>
        /// Frame index from 0 to 119; each timer tick advances it by one and wraps, giving a 6
        /// second cycle at the 50 ms interval.
        /// </summary>
        private int activityFrame = ActivityInitialFrame;
        /// <summary>
        /// Prevents Dispose from stopping or disposing the timer twice.
        /// </summary>
        private bool activityTimerDisposed;
        private readonly Timer activityTimer;
        internal bool PearlThumb;

        internal int Progress
        {
            get { return progress; }
            set { progress = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }
        internal bool Indeterminate
        {
            get { return indeterminate; }
            set
            {
                if (indeterminate == value) return;
                indeterminate = value;
                // Turning indeterminate mode on restarts the animation at frame 22; turning it off
                // keeps the current frame.
                if (value) activityFrame = ActivityInitialFrame;
                UpdateActivityTimer();
                Invalidate();
            }
        }

        internal bool AnimateIndeterminate
        {
            get { return animateIndeterminate; }
            set
            {
                if (animateIndeterminate == value) return;
                animateIndeterminate = value;
                UpdateActivityTimer();
                Invalidate();
            }
        }

        internal int IndeterminateFrameForTest
        {
            get { return activityFrame; }
            set
            {
                // Wraps any integer into the range 0 to 119, including negative values: -1 gives
                // -1 % 120 = -1, and adding 120 gives 119.
                int frame = value % ActivityFrameCount;
                activityFrame = frame < 0 ? frame + ActivityFrameCount : frame;
                Invalidate();
            }
        }

        internal ProgressRail()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Theme.Card;
            Height = 14;
            TabStop = false;
            AccessibleRole = AccessibleRole.None;
            AccessibleName = string.Empty;
            activityTimer = new Timer();
            activityTimer.Interval = 50;
            // The tick handler only advances the frame and repaints; UpdateActivityTimer decides
            // whether ticks happen at all.
            activityTimer.Tick += delegate
            {
                activityFrame = (activityFrame + 1) % ActivityFrameCount;
                Invalidate();
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The timer cannot start before a handle exists, so it is re-evaluated here and again
            // whenever visibility changes.
            UpdateActivityTimer();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Stopping here keeps ticks from calling Invalidate on a control that has lost its
            // window; OnHandleCreated starts it again if the control is re-created.
            activityTimer.Stop();
            base.OnHandleDestroyed(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateActivityTimer();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before base disposal and disposed only afterwards, so no tick
            // runs during teardown.
            if (disposing && !activityTimerDisposed) activityTimer.Stop();
            base.Dispose(disposing);
            if (disposing && !activityTimerDisposed)
            {
                activityTimer.Dispose();
                activityTimerDisposed = true;
            }
        }

        private void UpdateActivityTimer()
        {
            // All five conditions must hold. High contrast is checked only when this runs, not
            // while the timer is ticking.
            bool animating = indeterminate && animateIndeterminate && Visible && IsHandleCreated
                && !SystemInformation.HighContrast;
            if (animating)
            {
                if (!activityTimer.Enabled) activityTimer.Start();
            }
            else if (activityTimer.Enabled) activityTimer.Stop();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Midnight)
            {
                e.Graphics.Clear(MidnightColors.Track);
                // Midnight mode uses a square-edged bar. In indeterminate mode the bar is 26% of
                // the width and slides from fully off the left edge (frame 0) toward the right
                // edge; for example, at width 200 the bar is 52 wide and at frame 60 it starts at
                // 252*0.5-52 = 74.
                int midnightSegmentWidth = indeterminate
                    ? Math.Max(1, Width * 26 / 100)
                    : Width * progress / 100;
                int midnightSegmentX = indeterminate
                    ? (int)((Width + midnightSegmentWidth) * (activityFrame / (float)ActivityFrameCount)) - midnightSegmentWidth
                    : 0;
                using (SolidBrush midnightBrush = new SolidBrush(MidnightFill))
                    e.Graphics.FillRectangle(midnightBrush, midnightSegmentX, 0, midnightSegmentWidth, Height);
                return;
            }
            e.Graphics.Clear(DrawingUtil.ParentSurface(this));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The track is a thin centred band, 5 scaled pixels tall, with fully rounded ends.
            int height = DrawingUtil.Px(this, 5);
            int y = (Height - height) / 2;
            Rectangle track = new Rectangle(0, y, Math.Max(1, Width - 1), height);
            using (GraphicsPath path = DrawingUtil.RoundedRectangle(track, height / 2))
            using (SolidBrush brush = new SolidBrush(Theme.Track))
                e.Graphics.FillPath(brush, path);
            if (indeterminate)
            {
                // For example, with a track 299 wide and 5 high, the segment is max(20, 102) = 102
                // and half the slack is 98. The inset is min(98, max(5, 12)) = 12, which leaves
                // 173 pixels of travel.
                int segmentWidth = Math.Max(height * 4, (int)Math.Round(track.Width * 0.34f));
                int travelWidth = Math.Max(0, track.Width - segmentWidth) / 2;
                int edgeInset = Math.Min(travelWidth, Math.Max(height, (int)Math.Round(track.Width * 0.04f)));
                int usableTravel = Math.Max(0, track.Width - segmentWidth - edgeInset * 2);
                double cycle = activityFrame / (double)ActivityFrameCount;
                // Cosine easing maps the cycle to 0, then 1, then back to 0, so the segment moves
                // to the right end and back with slow turns. At frame 22, eased is about 0.296,
                // and with 173 pixels of travel activityX is 12 + 51 = 63.
                float eased = (float)(0.5 - 0.5 * Math.Cos(cycle * Math.PI * 2.0));
                int activityX = track.Left + edgeInset + (int)Math.Round(usableTravel * eased);
                // The segment width is clipped so it never extends past the track's right end.
                Rectangle activity = new Rectangle(activityX, track.Top, Math.Min(segmentWidth, track.Right - activityX), track.Height);
                // High contrast replaces the gradient with a single solid colour.
                Color activityStart = SystemInformation.HighContrast ? Theme.Pearl : Theme.Sailor;
                Color activityEnd = SystemInformation.HighContrast ? Theme.Pearl : Theme.Rose;
                using (GraphicsPath path = DrawingUtil.RoundedRectangle(activity, height / 2))
                using (LinearGradientBrush brush = new LinearGradientBrush(activity, activityStart, activityEnd, LinearGradientMode.Horizontal))
                    e.Graphics.FillPath(brush, path);
                int gemmaSize = DrawingUtil.Px(this, 10);
                // The star is centred on the segment's right end but clamped to stay inside the
                // control.
                int gemmaX = Math.Max(0, Math.Min(Width - gemmaSize, activity.Right - gemmaSize / 2));
                DrawingUtil.DrawFourPointStar(e.Graphics,
                    new Rectangle(gemmaX, (Height - gemmaSize) / 2, gemmaSize, gemmaSize),
                    Theme.Pearl, Color.FromArgb(235, Theme.Sailor));
            }
            else if (PearlThumb)
            {
                // At least 1 pixel is filled even at 0%. For example, at 50% of 299 the value
                // 149.5 rounds to 150, the even neighbour.
                int width = Math.Max(1, (int)Math.Round(track.Width * progress / 100f));
                Rectangle fill = new Rectangle(track.Left, track.Top, width, track.Height);
                using (GraphicsPath path = DrawingUtil.RoundedRectangle(fill, height / 2))
                using (SolidBrush brush = new SolidBrush(Theme.Sailor))
                    e.Graphics.FillPath(brush, path);
                DrawPearl(e.Graphics, track.Left + width);
            }
            else
            {
                int width = Math.Max(1, (int)Math.Round(track.Width * progress / 100f));
                Rectangle fill = new Rectangle(track.Left, track.Top, width, track.Height);
                using (GraphicsPath path = DrawingUtil.RoundedRectangle(fill, height / 2))
                using (LinearGradientBrush brush = new LinearGradientBrush(fill, Theme.Sailor, Theme.Rose, LinearGradientMode.Horizontal))
                    e.Graphics.FillPath(brush, path);
                int gemmaSize = DrawingUtil.Px(this, 12);
                // The star sits centred on the fill's end and is clamped so it stays fully within
                // the control at 0% and 100%.
                int gemmaX = Math.Max(0, Math.Min(Width - gemmaSize, width - gemmaSize / 2));
                DrawingUtil.DrawFourPointStar(e.Graphics,
                    new Rectangle(gemmaX, (Height - gemmaSize) / 2, gemmaSize, gemmaSize),
                    Color.FromArgb(235, Theme.Sailor), Color.FromArgb(245, Theme.Rose));
            }
        }

        private void DrawPearl(Graphics graphics, int centerX)
        {
            int size = DrawingUtil.Px(this, 12);
            // Centred on the fill's end and clamped to the control's width, like the star in the
            // gradient style.
            int x = Math.Max(0, Math.Min(Width - size, centerX - size / 2));
            int y = (Height - size) / 2;
            using (SolidBrush brush = new SolidBrush(Theme.Pearl))
                graphics.FillEllipse(brush, x, y, size, size);
            using (Pen pen = new Pen(Color.FromArgb(ActivityFrameCount, Theme.Sailor), 1.0F))
                graphics.DrawEllipse(pen, x, y, size - 1, size - 1);
        }
    }

    /// <summary>
    /// Returns flat Theme colours for every gradient stop it overrides, so menus show solid fills
    /// instead of the default gradients.
    /// </summary>
    internal sealed class DarkMenuColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
        public override Color MenuBorder { get { return Theme.Line; } }
        public override Color MenuItemBorder { get { return Theme.Sailor; } }
        public override Color MenuItemSelected { get { return Theme.CardHover; } }
        public override Color MenuItemSelectedGradientBegin { get { return Theme.CardHover; } }
        public override Color MenuItemSelectedGradientEnd { get { return Theme.CardHover; } }
        public override Color MenuItemPressedGradientBegin { get { return Theme.CardHover; } }
        public override Color MenuItemPressedGradientMiddle { get { return Theme.CardHover; } }
        public override Color MenuItemPressedGradientEnd { get { return Theme.CardHover; } }
        public override Color SeparatorDark { get { return Theme.Line; } }
        public override Color SeparatorLight { get { return Theme.Card; } }
    }

    internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        internal DarkMenuRenderer() : base(new DarkMenuColorTable()) { }
        /// <summary>
        /// Sets the text colour from the item's enabled state before the base renderer draws it.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        { e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Muted; base.OnRenderItemText(e); }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        { e.ArrowColor = e.Item.Enabled ? Theme.Text : Theme.Muted; base.OnRenderArrow(e); }
    }

    internal sealed class CharacterPanel : Control
    {
        internal bool FullFrame;

        internal CharacterPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Base;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clears to Theme.Base rather than the parent surface, so the panel always sits on the
            // base colour.
            e.Graphics.Clear(Theme.Base);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
            e.Graphics.CompositingMode = CompositingMode.SourceOver;
            Bitmap source = EmbeddedAssets.Character;
            if (FullFrame)
            {
                // Full-frame mode fits the whole image inside the control, centres it horizontally
                // and aligns it to the bottom edge.
                float fullFrameScale = Math.Min((float)Width / source.Width, (float)Height / source.Height);
                float fullFrameWidth = source.Width * fullFrameScale;
                float fullFrameHeight = source.Height * fullFrameScale;
                e.Graphics.DrawImage(source, new RectangleF((Width - fullFrameWidth) / 2.0F, Height - fullFrameHeight, fullFrameWidth, fullFrameHeight));
                return;
            }
            // Otherwise the image is enlarged 8% past a fit and cropped. For example, a 400 by 600
            // image in a 200 by 300 panel gets scale 0.54, giving 216 by 324, x = -8.32 and y =
            // -24.
            float scale = Math.Min((float)Width / source.Width, (float)Height / source.Height) * 1.08F;
            float width = source.Width * scale;
            float height = source.Height * scale;
            // Placing the image at 52% of the horizontal slack moves it slightly right when it is
            // narrower than the panel, and moves slightly more of the overflow off the left edge
            // when it is wider.
            float x = (Width - width) * 0.52F;
            float y = Height - height;
            e.Graphics.DrawImage(source, new RectangleF(x, y, width, height));
            // A strip 34 scaled pixels wide fades from opaque Theme.Card at the left edge to
            // transparent, blending the image into the neighbouring card colour.
            int fade = DrawingUtil.Px(this, 34);
            Rectangle rect = new Rectangle(0, 0, fade, Height);
            using (LinearGradientBrush brush = new LinearGradientBrush(rect, Theme.Card, Color.FromArgb(0, Theme.Card), LinearGradientMode.Horizontal))
                e.Graphics.FillRectangle(brush, rect);
        }
    }
}
