/*
 * Checks the assembly's embedded resources before startup continues and hands back the validated
 * font catalogue. Load first requires the manifest names to match a fixed list exactly, then runs
 * two other asset checks, then pins the font schema and the chibi image to known SHA-256 digests,
 * checks the decoded chibi bitmap's size and corner transparency, and finally passes the catalogue
 * bytes to CatalogV3Loader. Any failed check throws InvalidDataException, so no partial bundle is
 * returned.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.Startup
{
    /// <summary>
    /// Result of a successful Load; it is only built after every check in Load has passed.
    /// </summary>
    internal sealed class ManagerResourceBundle
    {
        internal InstallCatalogV3 FontCatalog;
    }

    internal static class ManagerResources
    {
        internal const string FontCatalogResource = "Bribetro.Manager.CatalogV3";
        internal const string FontSchemaResource = "Bribetro.Manager.CatalogSchemaV3";

        /// <summary>
        /// Uppercase hex with no separators, because Sha256 below produces that form and the
        /// comparison is ordinal.
        /// </summary>
        internal const string ExpectedFontSchemaSha256 =
            "05685F6ECB06666280EF5B6F8C3A4DBAC3336349CDE310C38A395EA21BE41B7B";

        internal const string ExpectedChibiSha256 =
            "FA13717A486E526F963C780F63C73C755F6D7D8E63E6E62736017FA7A48A85BC";

        // Exact whitelist of production embedded resources (anything else is hostile).
        private static readonly string[] ProductionResources = new string[]
        {
            FontCatalogResource,
            FontSchemaResource,
            "Bribetro.Manager.SplashCharacter",
            "Bribetro.Manager.MidnightPortrait",
            "Bribetro.Manager.ArchiveStar",
            "Bribetro.Manager.EditorialFont",
            "Bribetro.Manager.EditorialLicense",
            "Bribetro.Manager.RoundCjk",
            "Bribetro.Manager.Character",
            "Bribetro.Manager.Chibi",
            "Bribetro.Manager.Icon",
            "Bribetro.Manager.FontLicense"
        };

        /// <summary>
        /// The name whitelist runs first, so every later read works on a resource set that is
        /// already known to be exact.
        /// </summary>
        internal static ManagerResourceBundle Load()
        {
            ValidateResourceNames();
            MidnightAssets.Validate();
            SplashCharacterArt.Warm();

            byte[] schemaBytes = ReadBytes(FontSchemaResource, 256 * 1024);
            if (!string.Equals(Sha256(schemaBytes), ExpectedFontSchemaSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("内置 Phase2c 字体 schema 身份不正确");
            }

            // The size limit is 4 * 1024 * 1024 = 4194304 bytes, compared with 256 * 1024 = 262144
            // bytes for the schema and catalogue.
            byte[] chibiBytes = ReadBytes("Bribetro.Manager.Chibi", 4 * 1024 * 1024);
            if (!string.Equals(Sha256(chibiBytes), ExpectedChibiSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("内置底部角色资源身份不正确");
            }

            Bitmap chibi = EmbeddedAssets.Chibi;
            // Both opposite corners must have alpha 0, so the bitmap must be 1222×1287 and carry
            // transparency; an opaque image with the right size still fails.
            if (chibi.Width != 1222 || chibi.Height != 1287 ||
                chibi.GetPixel(0, 0).A != 0 || chibi.GetPixel(chibi.Width - 1, chibi.Height - 1).A != 0)
            {
                throw new InvalidDataException("内置底部角色资源尺寸或透明度不正确");
            }

            // These bytes are not hashed here; the catalogue loader validates them.
            byte[] fontBytes = ReadBytes(FontCatalogResource, 256 * 1024);

            // Validate the pinned font catalogue.
            return new ManagerResourceBundle { FontCatalog = CatalogV3Loader.ValidatePinnedEmbedded(fontBytes) };
        }

        internal static void ValidateResourceNames()
        {
            string[] actual = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            Array.Sort(actual, StringComparer.Ordinal);
            // Sorting a clone leaves the static list in its original order.
            string[] expected = (string[])ProductionResources.Clone();
            Array.Sort(expected, StringComparer.Ordinal);
            // Sorting both arrays ordinally and then comparing count and each element means any
            // missing, extra or renamed resource throws.
            if (actual.Length != expected.Length)
            {
                throw new InvalidDataException("Phase2d 内置资源白名单数量不匹配");
            }
            for (int i = 0; i < expected.Length; i = checked(i + 1))
            {
                if (!string.Equals(actual[i], expected[i], StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Phase2d 内置资源白名单不匹配");
                }
            }
        }

        internal static byte[] ReadBytes(string name, int maximumBytes)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidDataException("缺少内置资源：" + name);
                }
                // An empty resource is rejected because its length is zero.
                if (stream.Length <= 0 || stream.Length > maximumBytes)
                {
                    throw new InvalidDataException("内置资源大小非法：" + name);
                }
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[8192];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // The running total is checked again for every chunk, so the copy can
                        // never go past maximumBytes even if the stream yields more than its
                        // reported Length.
                        if (checked(buffer.Length + read) > maximumBytes)
                        {
                            throw new InvalidDataException("内置资源超过大小限制：" + name);
                        }
                        buffer.Write(chunk, 0, read);
                    }
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns 64 uppercase hex characters, two per digest byte.
        /// </summary>
        private static string Sha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(checked(digest.Length * 2));
                for (int i = 0; i < digest.Length; i = checked(i + 1))
                {
                    sb.Append(digest[i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }
    }
}
