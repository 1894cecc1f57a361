/*
 * Shared building blocks for the splash window. They cover font choice, DPI reading and on-screen
 * placement, colour and text helpers that draw in pixel units, and the step that pushes a finished
 * frame to the window. SplashDrawing builds its fonts from Typography's family names.
 * SplashCharacterArt keeps one decoded image for reuse, while MidnightAssets decodes and reads
 * resources only to prove they load.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bribetro.LostArkManager.UI;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Startup
{
    /// <summary>
    /// Fonts by installed family name; the embedded font resources are not loaded (libgdiplus draws
    /// nothing with a private font collection; the system substitutes a CJK family where this one
    /// is missing).
    /// </summary>
    internal static class Typography
    {
        internal const string ChromeFamily = "Microsoft YaHei UI";
        internal const string NumericFamily = "Segoe UI";

        /// <summary>
        /// Sizes here are in points, while SplashDrawing's fonts take pixel sizes.
        /// </summary>
        internal static Font Chrome(float size)
        {
            return new Font(ChromeFamily, size, FontStyle.Regular, GraphicsUnit.Point);
        }
    }

    internal static class SplashDpi
    {
        internal static int Read(Control control)
        {
            using (Graphics graphics = control.CreateGraphics()) return (int)Math.Round(graphics.DpiX);
        }

        /// <summary>Moves bounds inside the working area, keeping its size where it fits.</summary>
        internal static Rectangle Clamp(Rectangle bounds, Rectangle workingArea)
        {
            // Min pulls the left edge back until the right side fits, and Max then pins it to the
            // area's left. For x 1900 and width 400 in a 0..1920 area, x becomes 1520. If the
            // bounds are wider than the area, x is the area's left and the far side overhangs,
            // since the size is always kept.
            int x = Math.Max(workingArea.Left, Math.Min(bounds.Left, workingArea.Right - bounds.Width));
            int y = Math.Max(workingArea.Top, Math.Min(bounds.Top, workingArea.Bottom - bounds.Height));
            return new Rectangle(x, y, bounds.Width, bounds.Height);
        }
    }

    /// <summary>Colours and primitives of the splash, drawn in logical units.</summary>
    internal static class SplashDrawing
    {
        /// <summary>
        /// Each splash colour is an alias of a Theme colour, so the splash follows the main theme.
        /// </summary>
        internal static readonly Color Background = Theme.Base;
        internal static readonly Color TextColor = Theme.Text;
        internal static readonly Color Secondary = Theme.Soft;
        internal static readonly Color Muted = Theme.Muted;
        internal static readonly Color Rail = Theme.Track;
        internal static readonly Color Progress = Theme.Sailor;
        internal static readonly Color Hover = Theme.CardHover;
        internal static readonly Color Pressed = Theme.Card;
        internal static readonly Color Stroke = Theme.Line;
        internal static readonly Color FocusColor = Theme.Rose;

        internal static void Configure(Graphics graphics)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
        }

        internal static void Box(Graphics graphics, RectangleF rect, Color color)
        {
            using (SolidBrush brush = new SolidBrush(color)) graphics.FillRectangle(brush, rect);
        }

        internal static void Text(Graphics graphics, string text, float x, float y, float size, Color color, bool bold)
        {
            Text(graphics, text, x, y, size, color, bold, false);
        }

        /// <summary>numericText draws digits and byte counts in the Latin family.</summary>
        internal static void Text(Graphics graphics, string text, float x, float y, float size, Color color, bool bold, bool numericText)
        {
            // GenericTypographic drops the padding GDI+ normally adds, so (x, y) is the text's own
            // top-left corner. The drawn text also lines up with Width, which measures with the
            // same format.
            using (Font font = Create(size, bold, numericText))
            using (SolidBrush brush = new SolidBrush(color))
                graphics.DrawString(text ?? string.Empty, font, brush, x, y, StringFormat.GenericTypographic);
        }

        internal static float Width(Graphics graphics, string text, float size, bool numericText)
        {
            // The width is measured in the regular weight even for bold text, so drawn bold text
            // can run wider than this value.
            using (Font font = Create(size, false, numericText))
                return graphics.MeasureString(text ?? string.Empty, font, PointF.Empty, StringFormat.GenericTypographic).Width;
        }

        /// <summary>The static brand layer: the name, the subtitle and the running version.</summary>
        internal static void Brand(Graphics graphics, float dx, float dy)
        {
            // Fixed splash positions are shifted by dx and dy, so the layer moves as one. The star
            // spans 58..76, the name starts 8 units after it, and the subtitle sits below with the
            // version to the right.
            DrawingUtil.DrawFourPointStar(graphics, Rectangle.Round(new RectangleF(58f + dx, 436f + dy, 18f, 18f)), Theme.Sailor, Theme.Rose);
            Text(graphics, "BRIBETRO", 84f + dx, 432f + dy, 22f, TextColor, true, true);
            Text(graphics, "LOST ARK 中文字体与中文语音管理器", 58f + dx, 466f + dy, 13f, Secondary, false);
            Text(graphics, "v" + ManagerUpdatePresentation.CurrentVersion(), 420f + dx, 440f + dy, 12f, Muted, false, true);
        }

        private static Font Create(float size, bool bold, bool numericText)
        {
            // GraphicsUnit.Pixel makes size a pixel height. At 96 DPI, a 22 here is smaller than
            // Chrome(22), which is about 29 pixels.
            return new Font(numericText ? Typography.NumericFamily : Typography.ChromeFamily, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Pushes a finished splash frame. On Windows it is an UpdateLayeredWindow upload with
    /// per-pixel alpha; elsewhere (X11 has no layered windows) the frame becomes the form's
    /// background image.
    /// </summary>
    internal static class SplashWindowEffects
    {
        /// <summary>
        /// These mirror the Win32 POINT, SIZE and BLENDFUNCTION layouts; Pack = 1 keeps the blend
        /// function at four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct NativeSize { public int Width, Height; }
        [StructLayout(LayoutKind.Sequential, Pack = 1)] private struct BlendFunction { public byte Op, Flags, Alpha, Format; }
        [DllImport("user32.dll", SetLastError = true)] private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref NativePoint dst, ref NativeSize size, IntPtr hdcSrc, ref NativePoint src, int key, ref BlendFunction blend, int flags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);

        internal static bool Present(IntPtr handle, Bitmap frame, Point location)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return PresentLayered(handle, frame, location);
            Form form = Control.FromHandle(handle) as Form;
            if (form == null) return false;
            Image previous = form.BackgroundImage;
            form.BackColor = SplashDrawing.Background;
            form.BackgroundImageLayout = ImageLayout.None;
            // The frame is copied, so the form owns its image and the caller may reuse or dispose
            // the frame. The old background is disposed only after the new one is in place.
            form.BackgroundImage = new Bitmap(frame);
            if (previous != null) previous.Dispose();
            return true;
        }

        private static bool PresentLayered(IntPtr handle, Bitmap frame, Point location)
        {
            IntPtr screen = GetDC(IntPtr.Zero);
            IntPtr memory = CreateCompatibleDC(screen);
            // The frame becomes an HBITMAP over transparent black, selected into a
            // screen-compatible memory DC that serves as the source.
            IntPtr bitmap = frame.GetHbitmap(Color.FromArgb(0));
            IntPtr old = SelectObject(memory, bitmap);
            try
            {
                NativePoint destination = new NativePoint { X = location.X, Y = location.Y };
                NativePoint source = new NativePoint();
                NativeSize size = new NativeSize { Width = frame.Width, Height = frame.Height };
                // Alpha 255 adds no overall fading, Format 1 marks the source as carrying
                // per-pixel alpha, and flag 2 requests alpha blending, so the colour key 0 is
                // unused.
                BlendFunction blend = new BlendFunction { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
                return UpdateLayeredWindow(handle, screen, ref destination, ref size, memory, ref source, 0, ref blend, 2);
            }
            finally
            {
                // The old object is selected back before the bitmap is deleted, because GDI does
                // not free a bitmap still selected into a DC. Each handle is released even if the
                // update throws.
                SelectObject(memory, old);
                DeleteObject(bitmap);
                DeleteDC(memory);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }
    }

    /// <summary>The splash character art, decoded once from its resource.</summary>
    internal static class SplashCharacterArt
    {
        private static readonly object Sync = new object();
        private static Bitmap art;

        internal static void Warm()
        {
            lock (Sync)
            {
                // The lock makes concurrent callers decode only once; the second argument is the
                // size cap passed to Decode.
                if (art == null) art = EmbeddedAssets.Decode("Bribetro.Manager.SplashCharacter", 8 * 1024 * 1024);
            }
        }

        internal static Image Resolve(out Rectangle sourceCrop)
        {
            Warm();
            // Every call returns the same cached bitmap, so callers must not dispose it; the crop
            // is always the whole image.
            sourceCrop = new Rectangle(0, 0, art.Width, art.Height);
            return art;
        }
    }

    /// <summary>
    /// Checks the Midnight-theme resources: the portrait and star images decode, and the font and
    /// licence resources are present and non-empty, each within its size cap.
    /// </summary>
    internal static class MidnightAssets
    {
        internal static void Validate()
        {
            // Each result is disposed or discarded at once, since only success matters. Nothing
            // here catches, so any exception reaches the caller of Validate.
            EmbeddedAssets.Decode("Bribetro.Manager.MidnightPortrait", 8 * 1024 * 1024).Dispose();
            EmbeddedAssets.Decode("Bribetro.Manager.ArchiveStar", 1024 * 1024).Dispose();
            ManagerResources.ReadBytes("Bribetro.Manager.EditorialFont", 16 * 1024 * 1024);
            ManagerResources.ReadBytes("Bribetro.Manager.RoundCjk", 32 * 1024 * 1024);
            ManagerResources.ReadBytes("Bribetro.Manager.EditorialLicense", 256 * 1024);
            ManagerResources.ReadBytes("Bribetro.Manager.FontLicense", 256 * 1024);
        }
    }
}
