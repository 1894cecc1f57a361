/*
 * Writes a byte array to a path by first filling a uniquely named temporary file, forcing it to
 * disk, and then swapping it in with File.Replace when the target exists or File.Move when it does
 * not. It also hashes a file into uppercase hex SHA-256 text, and wraps a string in double quotes
 * with escapes.
 */
using System;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Bribetro.LostArkManager.Update
{
    internal static class SelfUpdateAtomicFile
    {
        internal static void WriteBytes(string path, byte[] bytes)
        {
            // Keeping the temporary file beside the target means the later Replace or Move stays
            // inside one directory; the GUID suffix keeps concurrent writers from sharing a name.
            string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew throws rather than reuse an existing file, and WriteThrough together
                // with Flush(true) pushes the bytes to disk before the swap makes them visible at
                // the target.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    string backup = path + ".old." + Guid.NewGuid().ToString("N");
                    // Replace swaps temp into path and keeps the previous contents under a unique
                    // backup name, which is then deleted once the swap has succeeded.
                    File.Replace(temp, path, backup, false);
                    if (File.Exists(backup)) File.Delete(backup);
                    return;
                }
                File.Move(temp, path);
            }
            finally
            {
                // After a successful Replace or Move the temporary name no longer exists, so this
                // only removes a stray temp file when writing or swapping threw.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        internal static string Sha256OfFile(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder text = new StringBuilder(64);
                // Each byte becomes two uppercase hex digits, so the 32-byte digest gives 64
                // characters; for example 0x0A becomes "0A".
                for (int i = 0; i < hash.Length; i++) text.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }

        internal static string Quote(string value)
        {
            StringBuilder text = new StringBuilder((value == null ? 0 : value.Length) + 16);
            text.Append('"');
            string raw = value ?? string.Empty;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '"' || c == '\\') text.Append('\\').Append(c);
                else if (c < 0x20) text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else text.Append(c);
            }
            text.Append('"');
            return text.ToString();
        }
    }
}
