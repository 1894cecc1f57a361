/*
 * Persists one client root path as a fixed magic line, then "ROOT64=" with the path's UTF-8 bytes
 * in Base64, then a final LF. TryRead accepts only that exact shape, returns a normalized path,
 * and turns every failure into false. WriteValidatedRoot builds the same shape, leaves a file that
 * already holds the same root untouched, and refuses to overwrite a file TryRead cannot parse. New
 * content goes to a uniquely named temporary file in the same folder, is moved or swapped into
 * place, and is then read back to confirm.
 */
using System;
using System.IO;
using System.Text;

namespace Bribetro.LostArkManager.ClientRoot {
    internal sealed class ClientRootSettingsStore {
        private const string Magic = "BRIBETRO-CLIENT-ROOT-V1";
        private const int MaximumSettingsBytes = 4096;
        private const int MaximumRootUtf8Bytes = 2048;
        /// <summary>
        /// Throws on invalid byte sequences instead of substituting characters, so damaged bytes
        /// fail rather than producing a different path.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private readonly string path;

        internal ClientRootSettingsStore(string settingsPath) {
            path = ClientRootPathSafety.NormalizeLocalAbsolutePath(settingsPath, false);
        }

        internal string Path {
            get { return path; }
        }

        internal bool TryRead(out string clientRoot) {
            clientRoot = null;
            try {
                if (!File.Exists(path)) return false;
                ClientRootPathSafety.EnsurePlainFileAndAncestors(path);
                byte[] content = ClientRootPathSafety.ReadBoundedPlainFile(path, MaximumSettingsBytes);
                if (content.Length <= 0 || content.Length > MaximumSettingsBytes) return false;
                ClientRootPathSafety.EnsurePlainFileAndAncestors(path);
                string text = StrictUtf8.GetString(content);
                string header = Magic + "\nROOT64=";
                // The text must be exactly the header, one Base64 run and a single trailing LF. No
                // CR or NUL is allowed, and the only LF after the header must be the last
                // character.
                if (!text.StartsWith(header, StringComparison.Ordinal) || !text.EndsWith("\n", StringComparison.Ordinal) || text.IndexOf('\r') >= 0 || text.IndexOf('\0') >= 0 || text.IndexOf('\n', header.Length) != text.Length - 1) {
                    return false;
                }
                string encoded = text.Substring(header.Length, text.Length - header.Length - 1);
                if (encoded.Length == 0) return false;
                byte[] rootBytes = Convert.FromBase64String(encoded);
                // Re-encoding the decoded bytes and comparing rejects non-canonical forms, such as
                // embedded whitespace that FromBase64String would accept.
                if (rootBytes.Length == 0 || rootBytes.Length > MaximumRootUtf8Bytes || !string.Equals(Convert.ToBase64String(rootBytes), encoded, StringComparison.Ordinal)) {
                    return false;
                }
                string decoded = StrictUtf8.GetString(rootBytes);
                clientRoot = ClientRootPathSafety.NormalizeLocalAbsolutePath(decoded, false);
                return true;
            } catch {
                clientRoot = null;
                return false;
            }
        }

        /// <summary>
        /// The root must already exist as a plain directory chain, and its UTF-8 form must be 1 to
        /// 2048 bytes.
        /// </summary>
        internal void WriteValidatedRoot(string validatedClientRoot) {
            string root = ClientRootPathSafety.NormalizeLocalAbsolutePath(validatedClientRoot, false);
            ClientRootPathSafety.EnsurePlainDirectoryAndAncestors(root);
            byte[] rootBytes = StrictUtf8.GetBytes(root);
            if (rootBytes.Length == 0 || rootBytes.Length > MaximumRootUtf8Bytes) {
                throw new InvalidDataException("已验证游戏目录长度越界");
            }
            byte[] content = StrictUtf8.GetBytes(Magic + "\nROOT64=" + Convert.ToBase64String(rootBytes) + "\n");
            if (content.Length > MaximumSettingsBytes) {
                throw new InvalidDataException("游戏目录设置大小越界");
            }
            string directory = System.IO.Path.GetDirectoryName(path);
            ClientRootPathSafety.CreatePlainDirectoryTree(directory);
            bool existed = File.Exists(path);
            // An existing file that fails TryRead throws and is kept as it is. One that already
            // holds the same root, compared ignoring case, ends the call without writing.
            if (existed) {
                string current;
                if (!TryRead(out current)) {
                    throw new InvalidDataException("现有游戏目录设置损坏；已保留原文件，拒绝覆盖");
                }
                if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) return;
            }
            string temporaryPath = System.IO.Path.Combine(directory, ".client-root.v1." + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // CreateNew fails if the name already exists. WriteThrough and Flush(true) push
                // the bytes to disk before the file is moved into place.
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaximumSettingsBytes, FileOptions.WriteThrough)) {
                    stream.Write(content, 0, content.Length);
                    stream.Flush(true);
                }
                ClientRootPathSafety.EnsurePlainFileAndAncestors(temporaryPath);
                if (existed) {
                    // File.Replace swaps in over an existing target without a backup copy; when
                    // there is no target, Move is used instead.
                    File.Replace(temporaryPath, path, null, true);
                } else {
                    File.Move(temporaryPath, path);
                }
                ClientRootPathSafety.EnsurePlainFileAndAncestors(path);
                string written;
                if (!TryRead(out written) || !string.Equals(written, root, StringComparison.OrdinalIgnoreCase)) {
                    throw new IOException("游戏目录设置原子写入后校验失败");
                }
            } finally {
                // Removes the temporary file if it is still there and not a reparse point. Delete
                // errors are swallowed so they do not replace an earlier exception.
                try {
                    if (File.Exists(temporaryPath) && (File.GetAttributes(temporaryPath) & FileAttributes.ReparsePoint) == 0) {
                        File.Delete(temporaryPath);
                    }
                } catch {
                }
            }
        }
    }
}
