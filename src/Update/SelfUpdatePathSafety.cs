using System;
using System.IO;
using Bribetro.LostArkManager.Install;

namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// Local path-shape and reparse-point gate used by the update transaction.
    /// Every confirmed update target must be a local absolute path with no
    /// traversal segment anywhere in its shape.
    /// </summary>
    internal static class SelfUpdatePathSafety
    {
        /// <summary>
        /// Returns the normalized full path with trailing separators trimmed. Only drive-letter
        /// roots such as C:\ pass; UNC, device and bare-root paths are rejected with
        /// InvalidDataException.
        /// </summary>
        internal static string RequireLocalAbsoluteShape(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException(label + " 为空");
            // Checked on the raw string before any normalization, so a leading double backslash is
            // refused before GetFullPath can resolve it.
            if (value.StartsWith("\\\\", StringComparison.Ordinal)) throw new InvalidDataException(label + " 只接受本地盘符路径，不接受 UNC 或设备路径");
            if (!Path.IsPathRooted(value)) throw new InvalidDataException(label + " 必须是显式绝对路径");
            string[] raw = value.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // Dot segments are rejected in the raw shape rather than resolved, because GetFullPath
            // would silently collapse them and hide the traversal.
            for (int i = 0; i < raw.Length; i++) if (string.Equals(raw[i], ".", StringComparison.Ordinal) || string.Equals(raw[i], "..", StringComparison.Ordinal)) throw new InvalidDataException(label + " 不得包含 . 或 .. 路径段");
            string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = Path.GetPathRoot(value);
            // The root of the raw value must be exactly three characters: a letter, a colon and a
            // separator. Anything else, such as C:foo or \foo, fails here before GetFullPath could
            // complete it from the current drive or directory.
            if (!ClientRoot.ClientRootPathSafety.IsUnixRoot(root) && (string.IsNullOrEmpty(root) || root.Length != 3 || !char.IsLetter(root[0]) || root[1] != ':' || (root[2] != Path.DirectorySeparatorChar && root[2] != Path.AltDirectorySeparatorChar))) throw new InvalidDataException(label + " 只接受本地盘符绝对路径");
            // A bare drive root such as C:\ is refused as too broad to act as an update target.
            if (full.Length < 4 || string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(label + " 范围过大");
            return full;
        }

        /// <summary>
        /// Walks from the path up to the drive root. Parts of the chain that do not exist are
        /// skipped, and any existing reparse point anywhere above aborts with IOException.
        /// </summary>
        internal static void RequireNoReparseAncestors(string path, string label, SelfUpdateTestHooks hooks)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            while (dir != null)
            {
                if ((dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) || IsForcedReparse(dir.FullName, hooks))
                    throw new IOException(label + " 包含重解析点：" + dir.FullName);
                dir = dir.Parent;
            }
        }

        internal static void RequireExistingFileNotReparse(string path, string label, SelfUpdateTestHooks hooks)
        {
            // A missing file passes; callers that need the file to exist check for it separately.
            if (!File.Exists(path)) return;
            FileAttributes attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReparsePoint) != 0 || IsForcedReparse(path, hooks)) throw new IOException(label + " 不得是重解析点：" + path);
        }

        /// <summary>
        /// Validates the manifest-controlled target. The file itself may not
        /// exist yet during an update, but its existing parent chain must not
        /// contain a reparse point and an existing target file must not be one.
        /// </summary>
        internal static string RequireSafeTarget(string rawPath, SelfUpdateTestHooks hooks)
        {
            string target = RequireLocalAbsoluteShape(rawPath, "targetPath");
            string parent = Path.GetDirectoryName(target);
            if (string.IsNullOrEmpty(parent)) throw new InvalidDataException("targetPath 没有父目录");
            if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("targetPath 的父目录不存在：" + parent);
            RequireNoReparseAncestors(parent, "targetPath 父目录", hooks);
            RequireExistingFileNotReparse(target, "targetPath", hooks);
            return target;
        }

        /// <summary>
        /// Verifies through a handle, after path checks, that a payload is a
        /// normal file.
        /// </summary>
        internal static void RequireSafeRegularFile(string path, string label, SelfUpdateTestHooks hooks)
        {
            // Path-level checks run before the handle is opened; ValidateOpenFile then re-checks
            // the opened handle itself.
            if (!File.Exists(path)) throw new FileNotFoundException(label + " 不存在", path);
            string parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent)) RequireNoReparseAncestors(parent, label + " 父目录", hooks);
            RequireExistingFileNotReparse(path, label, hooks);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
            {
                NativeFileSafety.ValidateOpenFile(stream, path, label);
            }
        }

        /// <summary>
        /// Turns the checks into a reason code. A missing file gives "missing"; other IO or access
        /// failures give "unsafe:" or "denied:".
        /// </summary>
        internal static bool IsSafeRegularFile(string path, string label, SelfUpdateTestHooks hooks, out string reason)
        {
            try { RequireSafeRegularFile(path, label, hooks); reason = "ok"; return true; }
            catch (FileNotFoundException) { reason = "missing"; return false; }
            catch (IOException exception) { reason = "unsafe:" + exception.Message; return false; }
            catch (UnauthorizedAccessException exception) { reason = "denied:" + exception.Message; return false; }
        }

        internal static bool IsDirectoryWritable(string directory, SelfUpdateTestHooks hooks)
        {
            if (hooks != null && hooks.DirectoryWritableOverride != null) return hooks.DirectoryWritableOverride(Path.GetFullPath(directory));
            // The random name keeps concurrent probes from colliding, and CreateNew never
            // overwrites an existing file.
            string probe = Path.Combine(directory, ".bribetro-update-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 512, FileOptions.WriteThrough))
                {
                    stream.WriteByte(0);
                    stream.Flush(true);
                }
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
            finally
            {
                // Cleanup failures are swallowed so the writability verdict already decided is not
                // replaced by an exception.
                try { if (File.Exists(probe)) File.Delete(probe); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static bool IsForcedReparse(string path, SelfUpdateTestHooks hooks)
        {
            return hooks != null && hooks.TreatAsReparsePoint != null && hooks.TreatAsReparsePoint(Path.GetFullPath(path));
        }
    }
}
