using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace Bribetro.LostArkManager
{
    /// <summary>The embedded images and the window icon, each loaded once from the resources.</summary>
    internal static class EmbeddedAssets
    {
        private static readonly object Sync = new object();
        private static Bitmap chibi, character;
        private static Icon windowIcon;

        /// <summary>
        /// The lock makes each image load once, even when two threads ask together. Every caller
        /// gets the same Bitmap, so disposing it affects all of them. The second argument caps the
        /// resource at 4 MiB here and 8 MiB for Character.
        /// </summary>
        internal static Bitmap Chibi { get { lock (Sync) return chibi ?? (chibi = Decode("Bribetro.Manager.Chibi", 4 * 1024 * 1024)); } }
        internal static Bitmap Character { get { lock (Sync) return character ?? (character = Decode("Bribetro.Manager.Character", 8 * 1024 * 1024)); } }

        internal static Icon WindowIcon
        {
            get
            {
                lock (Sync)
                {
                    if (windowIcon == null)
                    {
                        using (MemoryStream stream = new MemoryStream(Startup.ManagerResources.ReadBytes("Bribetro.Manager.Icon", 1024 * 1024)))
                        {
                            try { windowIcon = new Icon(stream); }
                            catch (ArgumentException exception) { throw new InvalidDataException("内置图标无法解码", exception); }
                        }
                    }
                    return windowIcon;
                }
            }
        }

        /// <summary>Decodes an embedded image into a bitmap that no longer needs the stream.</summary>
        internal static Bitmap Decode(string name, int maximumBytes)
        {
            using (MemoryStream stream = new MemoryStream(Startup.ManagerResources.ReadBytes(name, maximumBytes)))
            {
                try
                {
                    // Image.FromStream needs its stream for the image's lifetime, so a copy is
                    // taken before both are disposed.
                    using (Image image = Image.FromStream(stream)) return new Bitmap(image);
                }
                catch (ArgumentException exception) { throw new InvalidDataException("内置图片无法解码：" + name, exception); }
                catch (ExternalException exception) { throw new InvalidDataException("内置图片无法解码：" + name, exception); }
            }
        }
    }
}
