/*
 * Restricts paths to local drive-letter absolute paths, or "/" where that is the separator, and
 * refuses directories or files reached through reparse points. NormalizeLocalAbsolutePath is the
 * gate the other methods call first. The Ensure methods then walk from a path up to its root
 * checking attributes. ReadBoundedPlainFile and CreatePlainDirectoryTree repeat those checks after
 * touching the file system, and every failure is reported by an exception.
 */
using System;
using System.IO;

namespace Bribetro.LostArkManager.ClientRoot {
    internal static class ClientRootPathSafety {
        /// <summary>
        /// Reads the whole file into one array sized from the stream length. It fails if that
        /// length exceeds maximumBytes, if the stream ends early, or if another byte follows.
        /// FileShare.Read admits other readers but no writers while the file is open.
        /// </summary>
        internal static byte[] ReadBoundedPlainFile(string value, int maximumBytes) {
            if (maximumBytes <= 0) throw new ArgumentOutOfRangeException("maximumBytes");
            string filePath = NormalizeLocalAbsolutePath(value, false);
            EnsurePlainFileAndAncestors(filePath);
            byte[] content;
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan)) {
                long length = stream.Length;
                if (length < 0L || length > maximumBytes) {
                    throw new InvalidDataException("文件大小越界");
                }
                // The cast fits because length was just bounded by an int maximum.
                content = new byte[(int)length];
                int offset = 0;
                while (offset < content.Length) {
                    int read = stream.Read(content, offset, content.Length - offset);
                    if (read <= 0) throw new EndOfStreamException("文件读取提前结束");
                    offset += read;
                }
                // A byte past the recorded length means the file grew during the read, so the
                // content is rejected rather than returned truncated.
                if (stream.ReadByte() != -1) {
                    throw new InvalidDataException("文件在读取期间增长");
                }
            }
            EnsurePlainFileAndAncestors(filePath);
            return content;
        }

        /// <summary>
        /// Accepts only input that resolves to a bare root of the X:\ form or "/", and returns
        /// Path.GetPathRoot's string. A path such as D:\Games resolves deeper than its root and
        /// throws.
        /// </summary>
        internal static string NormalizeFixedDriveRoot(string value) {
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith("\\\\", StringComparison.Ordinal) || value.StartsWith("\\\\?\\", StringComparison.Ordinal) || value.StartsWith("\\\\.\\", StringComparison.Ordinal)) {
                throw new InvalidDataException("固定磁盘根路径无效");
            }
            string fullPath = Path.GetFullPath(value);
            string root = Path.GetPathRoot(fullPath);
            // Since && binds tighter than ||, this reads as IsUnixRoot, or a three-character root
            // of letter, colon and separator.
            if (IsUnixRoot(root) || !string.IsNullOrEmpty(root) && root.Length == 3 && char.IsLetter(root[0]) && root[1] == ':'
                && (root[2] == Path.DirectorySeparatorChar || root[2] == Path.AltDirectorySeparatorChar)) {
                string trimmed = fullPath.TrimEnd(new char[] { '\\', '/' });
                if (string.Equals(trimmed, root.TrimEnd(new char[] { '\\', '/' }), StringComparison.OrdinalIgnoreCase)) return root;
            }
            throw new InvalidDataException("固定磁盘枚举器返回了非根路径");
        }

        /// <summary>
        /// Rejects blank, invalid-character, UNC or device, relative, and unsafe-segment input
        /// before calling GetFullPath, then requires a drive-letter or "/" root. A drive root
        /// throws unless allowDriveRoot is true, in which case the root string is returned. Other
        /// paths lose trailing separators, so C:\Games\ becomes C:\Games.
        /// </summary>
        internal static string NormalizeLocalAbsolutePath(string value, bool allowDriveRoot) {
            if (string.IsNullOrWhiteSpace(value)) {
                throw new InvalidDataException("路径为空");
            }
            if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0) {
                throw new InvalidDataException("路径包含无效字符");
            }
            if (value.StartsWith("\\\\", StringComparison.Ordinal) || value.StartsWith("\\\\?\\", StringComparison.Ordinal) || value.StartsWith("\\\\.\\", StringComparison.Ordinal)) {
                throw new InvalidDataException("只接受本地盘符路径，不接受 UNC 或设备路径");
            }
            if (!Path.IsPathRooted(value)) {
                throw new InvalidDataException("路径必须是绝对路径");
            }
            // Segments are checked on the raw string because GetFullPath would resolve ".." and
            // could hide such segments.
            RejectUnsafeSegments(value);
            string fullPath = Path.GetFullPath(value);
            string root = Path.GetPathRoot(fullPath);
            if (!IsUnixRoot(root) && (string.IsNullOrEmpty(root) || root.Length != 3 || !char.IsLetter(root[0]) || root[1] != ':' || (root[2] != Path.DirectorySeparatorChar && root[2] != Path.AltDirectorySeparatorChar))) {
                throw new InvalidDataException("只接受本地盘符绝对路径");
            }
            string trimmed = fullPath.TrimEnd(new char[] { '\\', '/' });
            // For example, "C:\" trims to "C:", which equals the trimmed root, so it counts as a
            // drive root.
            bool isDriveRoot = string.Equals(trimmed, root.TrimEnd(new char[] { '\\', '/' }), StringComparison.OrdinalIgnoreCase);
            if (!allowDriveRoot && isDriveRoot) {
                throw new InvalidDataException("路径范围过大");
            }
            if (isDriveRoot) return root;
            return fullPath.TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        }

        /// <summary>
        /// Where the directory separator is '/', the file-system root "/" stands in for a drive root.
        /// </summary>
        internal static bool IsUnixRoot(string root) {
            return Path.DirectorySeparatorChar == '/' && string.Equals(root, "/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Splits on both separators. "." or ".." anywhere is refused; after the first segment, a
        /// colon or a trailing dot or space is also refused. The first segment is exempt so that
        /// "C:" passes.
        /// </summary>
        private static void RejectUnsafeSegments(string value) {
            string unified = value.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            string[] segments = unified.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < segments.Length; i++) {
                string segment = segments[i];
                if (string.Equals(segment, ".", StringComparison.Ordinal) || string.Equals(segment, "..", StringComparison.Ordinal)) {
                    throw new InvalidDataException("路径不得包含 . 或 .. 路径段");
                }
                if (i > 0 && (segment.IndexOf(':') >= 0 || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal))) {
                    throw new InvalidDataException("路径包含不安全路径段");
                }
            }
        }

        /// <summary>
        /// Checks the parent chain first, then that the file exists and is neither a directory nor
        /// a reparse point.
        /// </summary>
        internal static void EnsurePlainFileAndAncestors(string value) {
            string filePath = NormalizeLocalAbsolutePath(value, false);
            EnsurePlainDirectoryAndAncestors(Path.GetDirectoryName(filePath));
            if (!File.Exists(filePath)) {
                throw new FileNotFoundException("普通文件不存在", filePath);
            }
            FileAttributes attributes = File.GetAttributes(filePath);
            if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("文件不得是目录或重解析点");
            }
        }

        /// <summary>
        /// Drive roots are allowed here because the parent of a file directly under a root is that
        /// root. The start directory must exist, and each existing directory from it up to the root
        /// must lack the reparse flag.
        /// </summary>
        internal static void EnsurePlainDirectoryAndAncestors(string value) {
            string directoryPath = NormalizeLocalAbsolutePath(value, true);
            DirectoryInfo current = new DirectoryInfo(directoryPath);
            if (!current.Exists) {
                throw new DirectoryNotFoundException("目录不存在：" + directoryPath);
            }
            while (current != null) {
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("目录路径包含重解析点：" + current.FullName);
                }
                current = current.Parent;
            }
        }

        /// <summary>
        /// Checks the nearest existing ancestor's chain before creating anything, so creation does
        /// not start beneath a reparse point. The finished tree is checked again afterwards.
        /// </summary>
        internal static void CreatePlainDirectoryTree(string value) {
            string directoryPath = NormalizeLocalAbsolutePath(value, false);
            for (DirectoryInfo current = new DirectoryInfo(directoryPath); current != null; current = current.Parent) {
                if (current.Exists) {
                    EnsurePlainDirectoryAndAncestors(current.FullName);
                    break;
                }
            }
            Directory.CreateDirectory(directoryPath);
            EnsurePlainDirectoryAndAncestors(directoryPath);
        }
    }
}
