/*
 * Finds font.lpk in the EFGame folder under a client root and reports it as Unknown, Absent, or
 * Present with its SHA-256 text and size. It also checks whether a content-addressed cache already
 * holds a completed copy for a given hash. Read does not let path or I/O exceptions escape: each
 * such failure becomes Unknown, so callers can tell a file confirmed missing from one that could
 * not be inspected. IsTargetCached looks only at file existence and payload length and does not
 * rehash the cached file.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Bribetro.LostArkManager.Download;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal static class FontLocalTarget
    {
        private const int BufferSize = 1024 * 1024;
        /// <summary>
        /// Upper bound of 1 GiB; a larger file is reported as Unknown and never hashed.
        /// </summary>
        private const long MaximumBytes = 1024L * 1024L * 1024L;

        internal static FontLocalTargetState Read(string explicitClientRoot)
        {
            if (string.IsNullOrWhiteSpace(explicitClientRoot)) {
                return FontLocalTargetState.Unknown;
            }
            string root;
            string path;
            try {
                // A malformed, unsupported or over-long root makes GetFullPath or Combine throw
                // one of the exceptions caught below, and the result is Unknown rather than an
                // error.
                root = Path.GetFullPath(explicitClientRoot).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                path = Path.Combine(Path.Combine(root, "EFGame"), "font.lpk");
            } catch (ArgumentException) {
                return FontLocalTargetState.Unknown;
            } catch (NotSupportedException) {
                return FontLocalTargetState.Unknown;
            } catch (PathTooLongException) {
                return FontLocalTargetState.Unknown;
            }
            try {
                if (!File.Exists(path)) {
                    // File.Exists is false on an unreadable folder too; only a file that is really
                    // missing is Absent, and any other answer of GetAttributes is Unknown.
                    try { File.GetAttributes(path); }
                    catch (FileNotFoundException) { return FontLocalTargetState.Absent(); }
                    catch (DirectoryNotFoundException) { return FontLocalTargetState.Absent(); }
                    return FontLocalTargetState.Unknown;
                }
                var info = new FileInfo(path);
                // A symbolic link or junction at the target path is not followed; its state is
                // Unknown.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) {
                    return FontLocalTargetState.Unknown;
                }
                // An empty file and one over MaximumBytes are both Unknown, so Present is produced
                // only for files that passed this 1-byte-to-1-GiB length check.
                if (info.Length <= 0L || info.Length > MaximumBytes) {
                    return FontLocalTargetState.Unknown;
                }
                using (var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    BufferSize,
                    FileOptions.SequentialScan)) {
                    using (var sha = SHA256.Create()) {
                        // The hash text is uppercase hex without separators: BitConverter gives
                        // "AB-01-..." and removing the dashes leaves "AB01...", 64 characters for
                        // SHA-256. The size comes from the open stream, not from the earlier
                        // FileInfo.
                        var hash = sha.ComputeHash(stream);
                        return FontLocalTargetState.Present(
                            BitConverter.ToString(hash).Replace("-", string.Empty),
                            stream.Length);
                    }
                }
            } catch (IOException) {
                return FontLocalTargetState.Unknown;
            } catch (UnauthorizedAccessException) {
                return FontLocalTargetState.Unknown;
            } catch (SecurityException) {
                return FontLocalTargetState.Unknown;
            }
        }

        /// <summary>
        /// Accepts a cache entry only when both objects/&lt;sha256&gt;/font.lpk and the completion
        /// marker exist under the cache root and the payload length equals bytes. The sha256 text
        /// is used as the folder name exactly as given. Any path or I/O failure means not cached.
        /// </summary>
        internal static bool IsTargetCached(string cacheRoot, string sha256, long bytes)
        {
            if (string.IsNullOrWhiteSpace(cacheRoot) || string.IsNullOrEmpty(sha256) || bytes <= 0L) {
                return false;
            }
            try {
                var objectDirectory = Path.Combine(Path.Combine(cacheRoot, "objects"), sha256);
                var payload = Path.Combine(objectDirectory, "font.lpk");
                var marker = Path.Combine(objectDirectory, CachePathPolicy.CompletionFileName);
                if (!File.Exists(payload) || !File.Exists(marker)) {
                    return false;
                }
                return new FileInfo(payload).Length == bytes;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (ArgumentException) {
                return false;
            } catch (NotSupportedException) {
                return false;
            }
        }
    }
}
