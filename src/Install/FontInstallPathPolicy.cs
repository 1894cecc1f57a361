using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.ClientRoot;

namespace Bribetro.LostArkManager.Install
{
    /// <summary>
    /// Lays out the game target, the per-client backup and state folder and the cache object of a
    /// font install, and refuses links, reparse points and non-regular files on the way.
    /// </summary>
    internal sealed class FontInstallPathPolicy
    {
        /// <summary>
        /// Uppercase hex only; a lowercase hash is refused.
        /// </summary>
        private static readonly Regex ShaPattern = new Regex(@"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Journal-supplied stage and discard names must match what StagePath and
        /// RecoveryDiscardPath build, with a 32-character lowercase hex id, so they cannot contain
        /// separators or leave TargetDirectory.
        /// </summary>
        private static readonly Regex StagePattern = new Regex(@"\A\.bribetro-font-(stage|discard)-[0-9a-f]{32}\.tmp\z", RegexOptions.CultureInvariant);
        private static readonly Regex RollbackPattern = new Regex(@"\A\.bribetro-font-rollback-[0-9a-f]{32}\.lpk\z", RegexOptions.CultureInvariant);
        private readonly string backupRoot;
        private readonly FontInstallTestHooks hooks;

        internal FontInstallPathPolicy(string controlledBackupRoot, FontInstallTestHooks testHooks)
        {
            if (string.IsNullOrWhiteSpace(controlledBackupRoot)) throw new ArgumentException("备份根目录不得为空", "controlledBackupRoot");
            backupRoot = ClientRootPathSafety.NormalizeLocalAbsolutePath(controlledBackupRoot, false);
            hooks = testHooks;
        }

        internal static string GetDefaultBackupRoot()
        {
            return Update.VerifiedManifestFiles.ProductionDirectory("font-backup");
        }

        internal FontInstallPaths PrepareClient(string explicitClientRoot)
        {
            string root = ClientRootPathSafety.NormalizeLocalAbsolutePath(explicitClientRoot, false);
            // The target is always <root>\EFGame\font.lpk.
            string targetDirectory = Path.Combine(root, "EFGame");
            ClientRootPathSafety.EnsurePlainDirectoryAndAncestors(targetDirectory);
            // Each client root gets its own backup, state and lock folder under the backup root.
            string client = Path.Combine(Path.Combine(backupRoot, "clients"), ClientKey(root));
            string backup = Path.Combine(client, "backup");
            string state = Path.Combine(client, "state");
            Directory.CreateDirectory(backup);
            Directory.CreateDirectory(state);
            // Checked after creation because EnsureSafeDirectory requires the folder to exist;
            // this rejects links anywhere in the chain.
            EnsureSafeDirectory(backup, "备份目录");
            EnsureSafeDirectory(state, "状态目录");
            return new FontInstallPaths
            {
                ClientRoot = root,
                TargetDirectory = targetDirectory,
                TargetPath = Path.Combine(targetDirectory, "font.lpk"),
                BackupRoot = backup,
                StateDirectory = state,
                JournalPath = Path.Combine(state, "journal.v3"),
                PreviousJournalPath = Path.Combine(state, "journal.v3.previous"),
                BackupPayloadPath = Path.Combine(backup, "font.lpk.original"),
                BackupSidecarPath = Path.Combine(backup, "font.lpk.original.meta"),
                WrittenLedgerPath = Path.Combine(state, "written.v1"),
                LockPath = Path.Combine(client, "lock")
            };
        }

        internal CompletedFontCache PrepareCompletedCache(FontInstallSpec spec)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            // The cache identity needs an uppercase SHA-256 and a positive size; a simple file
            // name keeps the object inside its folder.
            if (spec.ExpectedSha256 == null || !ShaPattern.IsMatch(spec.ExpectedSha256) || spec.ExpectedBytes <= 0) throw new InvalidDataException("字体缓存身份无效");
            if (!CachePathPolicy.IsSimpleFileName(spec.CacheFileName)) throw new InvalidDataException("字体缓存文件名无效");
            string cacheRoot = ClientRootPathSafety.NormalizeLocalAbsolutePath(spec.CacheRoot, false);
            // Each object lives in objects/<SHA256> under the cache root.
            string directory = Path.Combine(Path.Combine(cacheRoot, "objects"), spec.ExpectedSha256);
            return new CompletedFontCache
            {
                CacheRoot = cacheRoot,
                ObjectDirectory = directory,
                SourcePath = Path.Combine(directory, spec.CacheFileName),
                CompletionPath = Path.Combine(directory, CachePathPolicy.CompletionFileName),
                LeasePath = Path.Combine(directory, CachePathPolicy.LeaseFileName),
                Sha256 = spec.ExpectedSha256,
                Bytes = spec.ExpectedBytes
            };
        }

        internal IDisposable AcquireLock(FontInstallPaths paths)
        {
            return CachePathPolicy.AcquireLeaseFile(paths.LockPath);
        }

        /// <summary>
        /// Takes the same per-object lease the download cache holds, so no download can rewrite
        /// the object while it is copied.
        /// </summary>
        internal IDisposable AcquireCacheLease(CompletedFontCache cache)
        {
            if (!Directory.Exists(cache.ObjectDirectory)) throw new FileNotFoundException("字体缓存尚未下载", cache.SourcePath);
            EnsureSafeDirectory(cache.ObjectDirectory, "字体缓存目录");
            return CachePathPolicy.AcquireLeaseFile(cache.LeasePath);
        }

        internal void ValidateCompletedCacheUnderLease(CompletedFontCache cache, FontInstallSpec spec)
        {
            // Runs under the cache lease: both files must be plain, the marker must match byte for
            // byte, and the source length must equal the expected bytes. The content is not
            // rehashed here.
            EnsureSafeExistingFile(cache.CompletionPath, "缓存完成标记");
            EnsureSafeExistingFile(cache.SourcePath, "缓存字体");
            string expected = "BRIBETRO-CACHE-V1\nSHA256=" + spec.ExpectedSha256 + "\n" +
                "BYTES=" + spec.ExpectedBytes.ToString(CultureInfo.InvariantCulture) + "\n" +
                "FILE=" + spec.CacheFileName + "\n";
            if (new FileInfo(cache.CompletionPath).Length > 4096) throw new InvalidDataException("缓存完成标记过大");
            string marker = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(cache.CompletionPath));
            if (!string.Equals(marker, expected, StringComparison.Ordinal)) throw new InvalidDataException("缓存完成标记与所选字体不一致");
            if (new FileInfo(cache.SourcePath).Length != spec.ExpectedBytes) throw new InvalidDataException("缓存字体大小与所选字体不一致");
        }

        internal void EnsureSafeExistingFile(string path, string label)
        {
            if (!File.Exists(path)) throw new FileNotFoundException(label + "不存在", path);
            // Checks the file itself, then every folder above it.
            if (IsReparse(path) || (File.GetAttributes(path) & FileAttributes.Directory) != 0) throw new IOException(label + "不是普通文件：" + path);
            EnsureSafeDirectory(Path.GetDirectoryName(Path.GetFullPath(path)), label + "所在目录");
        }

        internal void EnsureSafeTarget(FontInstallPaths paths)
        {
            EnsureSafeDirectory(paths.TargetDirectory, "游戏 EFGame 目录");
            // A directory at the target path is refused; a missing target is allowed.
            if (Directory.Exists(paths.TargetPath)) throw new IOException("目标字体路径是目录");
            if (File.Exists(paths.TargetPath)) EnsureSafeExistingFile(paths.TargetPath, "目标字体");
        }

        internal void EnsureTargetDirectoryWritable(FontInstallPaths paths)
        {
            // The probe uses a fresh name and CreateNew, so it never overwrites a file. Access
            // denial becomes IOException, other IO errors pass through, and the probe is deleted
            // in finally.
            string probe = Path.Combine(paths.TargetDirectory, ".bribetro-font-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 512, FileOptions.WriteThrough))
                {
                    stream.WriteByte(0);
                    stream.Flush(true);
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new IOException("游戏 EFGame 目录不可写", exception);
            }
            finally
            {
                if (File.Exists(probe)) File.Delete(probe);
            }
        }

        internal string StagePath(FontInstallPaths paths, string transactionId)
        {
            return Path.Combine(paths.TargetDirectory, ".bribetro-font-stage-" + transactionId + ".tmp");
        }

        internal string RollbackPath(FontInstallPaths paths, string transactionId)
        {
            return Path.Combine(paths.TargetDirectory, ".bribetro-font-rollback-" + transactionId + ".lpk");
        }

        internal string RecoveryDiscardPath(FontInstallPaths paths, string transactionId)
        {
            return Path.Combine(paths.TargetDirectory, ".bribetro-font-discard-" + transactionId + ".tmp");
        }

        internal string ExistingStagePath(FontInstallPaths paths, string stageFileName)
        {
            // Names read back from the journal are revalidated before use.
            if (stageFileName == null || !StagePattern.IsMatch(stageFileName)) throw new InvalidDataException("journal stage 文件名无效");
            return Path.Combine(paths.TargetDirectory, stageFileName);
        }

        internal string ExistingRollbackPath(FontInstallPaths paths, string rollbackFileName)
        {
            if (rollbackFileName == null || !RollbackPattern.IsMatch(rollbackFileName)) throw new InvalidDataException("journal rollback 文件名无效");
            return Path.Combine(paths.TargetDirectory, rollbackFileName);
        }

        private void EnsureSafeDirectory(string directory, string label)
        {
            DirectoryInfo current = new DirectoryInfo(directory);
            if (!current.Exists) throw new DirectoryNotFoundException(label + "不存在：" + directory);
            // Walks every ancestor up to the volume root; an existing reparse point at any level
            // is refused.
            while (current != null)
            {
                if (current.Exists && IsReparse(current.FullName)) throw new IOException(label + "路径包含链接或重解析点：" + current.FullName);
                current = current.Parent;
            }
        }

        private bool IsReparse(string path)
        {
            // A test hook can force any path to count as a reparse point.
            if (hooks != null && hooks.TreatAsReparsePoint != null && hooks.TreatAsReparsePoint(Path.GetFullPath(path))) return true;
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        private static string ClientKey(string root)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Upper-casing lets case variants of one root share a folder; the first 12 hash
                // bytes give a 24-character uppercase hex key.
                byte[] hash = sha.ComputeHash(new UTF8Encoding(false).GetBytes(root.ToUpperInvariant()));
                return BitConverter.ToString(hash, 0, 12).Replace("-", string.Empty);
            }
        }
    }

    internal sealed class FontTransactionJournal
    {
        internal string State;
        internal string ClientRoot;
        internal string LiveSha256;
        internal long LiveBytes;
        internal string BeforeSha256;
        internal long BeforeBytes;
        internal string DesiredSha256;
        internal long DesiredBytes;
        internal string TransactionId;
        internal string StageFileName;
        internal string RollbackFileName;
        internal long UpdatedUtcTicks;

        internal bool IsStable { get { return string.Equals(State, "STABLE", StringComparison.Ordinal); } }
        /// <summary>
        /// Absent means an empty hash together with zero bytes.
        /// </summary>
        internal bool BeforeAbsent { get { return string.IsNullOrEmpty(BeforeSha256) && BeforeBytes == 0; } }
        internal bool LiveAbsent { get { return string.IsNullOrEmpty(LiveSha256) && LiveBytes == 0; } }

        /// <summary>An empty hash with zero bytes records an absent target.</summary>
        internal static FontTransactionJournal StableAt(string clientRoot, string liveSha256, long liveBytes)
        {
            // The Before and Desired sizes and UpdatedUtcTicks stay zero.
            return new FontTransactionJournal
            {
                State = "STABLE",
                ClientRoot = clientRoot,
                LiveSha256 = liveSha256 ?? string.Empty,
                LiveBytes = liveBytes,
                BeforeSha256 = string.Empty,
                DesiredSha256 = string.Empty,
                TransactionId = string.Empty,
                StageFileName = string.Empty,
                RollbackFileName = string.Empty
            };
        }
    }

    /// <summary>
    /// Present without Available means something exists but is unusable; UnavailableReason says
    /// why.
    /// </summary>
    internal sealed class FontBackupSlot
    {
        internal bool Present;
        internal bool Available;
        internal string Sha256 = string.Empty;
        internal long Bytes;
        internal string UnavailableReason = string.Empty;
    }

    /// <summary>
    /// One original backup per client: the payload plus a sidecar naming its bytes and SHA-256.
    /// The sidecar is written last, so a payload without it is an incomplete, unusable slot.
    /// </summary>
    internal sealed class FontBackupStore
    {
        private const string Magic = "BRIBETRO-FONT-BACKUP-V1";
        private static readonly Regex ShaPattern = new Regex(@"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        private readonly FontInstallPathPolicy policy;

        internal FontBackupStore(FontInstallPathPolicy pathPolicy)
        {
            if (pathPolicy == null) throw new ArgumentNullException("pathPolicy");
            policy = pathPolicy;
        }

        internal FontBackupSlot Read(FontInstallPaths paths)
        {
            // A directory at either path counts as present, so it is reported as unusable instead
            // of absent.
            bool payload = File.Exists(paths.BackupPayloadPath) || Directory.Exists(paths.BackupPayloadPath);
            bool sidecar = File.Exists(paths.BackupSidecarPath) || Directory.Exists(paths.BackupSidecarPath);
            if (!payload && !sidecar) return new FontBackupSlot { UnavailableReason = "备份不存在" };
            FontBackupSlot slot = new FontBackupSlot { Present = true };
            if (!payload || !sidecar)
            {
                slot.UnavailableReason = payload ? "备份说明缺失" : "备份内容缺失";
                return slot;
            }
            try
            {
                FileDigest recorded = ReadSidecar(paths);
                FileDigest actual = FontFileDigest.Of(policy, paths.BackupPayloadPath, "原始字体备份");
                if (!actual.Matches(recorded.Bytes, recorded.Sha256))
                {
                    slot.UnavailableReason = "备份内容与记录不一致";
                    return slot;
                }
                slot.Available = true;
                slot.Sha256 = recorded.Sha256;
                slot.Bytes = recorded.Bytes;
                return slot;
            }
            catch (Exception exception)
            {
                if (!(exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException || exception is DecoderFallbackException)) throw;
                slot.UnavailableReason = exception.Message;
                return slot;
            }
        }

        internal void Capture(FontInstallPaths paths, string sourcePath, FileDigest live)
        {
            string payloadTemp = paths.BackupPayloadPath + ".tmp." + Guid.NewGuid().ToString("N");
            string sidecarTemp = paths.BackupSidecarPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                policy.EnsureSafeExistingFile(sourcePath, "待备份字体");
                using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
                {
                    NativeFileSafety.ValidateOpenFile(source, sourcePath, "待备份字体");
                    // FileShare.Read blocks writers to the source during the copy.
                    WriteFlushed(payloadTemp, delegate (Stream target) { source.CopyTo(target); });
                }
                // The temporary copy is checked against the live digest before the sidecar is
                // written.
                FontFileDigest.Require(policy, payloadTemp, live.Bytes, live.Sha256, "备份临时文件");
                byte[] sidecar = new UTF8Encoding(false).GetBytes(Magic + "\nSHA256=" + live.Sha256 + "\nBYTES=" + live.Bytes.ToString(CultureInfo.InvariantCulture) + "\n");
                WriteFlushed(sidecarTemp, delegate (Stream target) { target.Write(sidecar, 0, sidecar.Length); });
                // Payload is moved before sidecar, so a crash between the moves leaves a payload
                // without a sidecar, which Read reports as incomplete. File.Move throws if the
                // destination exists, so Capture needs an empty slot.
                File.Move(payloadTemp, paths.BackupPayloadPath);
                File.Move(sidecarTemp, paths.BackupSidecarPath);
            }
            finally
            {
                if (File.Exists(payloadTemp)) File.Delete(payloadTemp);
                if (File.Exists(sidecarTemp)) File.Delete(sidecarTemp);
            }
            // Re-reads the slot through Read to confirm the written backup.
            FontBackupSlot written = Read(paths);
            if (!written.Available || written.Bytes != live.Bytes || !string.Equals(written.Sha256, live.Sha256, StringComparison.Ordinal))
                throw new IOException("原始字体备份写入后复核失败：" + written.UnavailableReason);
        }

        internal FileStream OpenVerified(FontInstallPaths paths, FontBackupSlot backup)
        {
            policy.EnsureSafeExistingFile(paths.BackupPayloadPath, "原始字体备份");
            FileStream stream = new FileStream(paths.BackupPayloadPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan);
            try
            {
                NativeFileSafety.ValidateOpenFile(stream, paths.BackupPayloadPath, "原始字体备份");
                // Hashes through the open handle, then rewinds it for the caller, who owns the
                // stream; on any failure it is disposed here.
                if (!FontFileDigest.Of(stream).Matches(backup.Bytes, backup.Sha256)) throw new InvalidDataException("原始字体备份已变化");
                stream.Position = 0L;
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        internal void RemoveAbandonedTemps(FontInstallPaths paths)
        {
            // "*.tmp.*" matches the temporary names Capture builds.
            foreach (string path in Directory.GetFiles(paths.BackupRoot, "*.tmp.*", SearchOption.TopDirectoryOnly))
            {
                policy.EnsureSafeExistingFile(path, "遗留备份临时文件");
                File.Delete(path);
            }
        }

        private FileDigest ReadSidecar(FontInstallPaths paths)
        {
            policy.EnsureSafeExistingFile(paths.BackupSidecarPath, "备份说明");
            if (new FileInfo(paths.BackupSidecarPath).Length > 4096) throw new InvalidDataException("备份说明过大");
            string[] lines = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(paths.BackupSidecarPath)).Split('\n');
            long bytes;
            // The sidecar must be exactly "BRIBETRO-FONT-BACKUP-V1\nSHA256=<64 uppercase
            // hex>\nBYTES=<positive>\n".
            if (lines.Length != 4 || lines[0] != Magic || lines[3].Length != 0
                || !lines[1].StartsWith("SHA256=", StringComparison.Ordinal) || !ShaPattern.IsMatch(lines[1].Substring(7))
                || !lines[2].StartsWith("BYTES=", StringComparison.Ordinal)
                || !long.TryParse(lines[2].Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out bytes) || bytes <= 0)
                throw new InvalidDataException("备份说明格式无效");
            return new FileDigest { Sha256 = lines[1].Substring(7), Bytes = bytes };
        }

        private static void WriteFlushed(string path, Action<Stream> write)
        {
            // CreateNew fails if the temporary name exists; WriteThrough and Flush(true) push the
            // bytes to disk before the move.
            using (FileStream target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576, FileOptions.WriteThrough))
            {
                NativeFileSafety.ValidateOpenFile(target, path, "备份临时文件");
                write(target);
                target.Flush(true);
            }
        }
    }

    /// <summary>
    /// Re-checks through an open stream that it is the named regular file: the handle names the
    /// same path, the path is no directory, device or reparse point, and the stream is seekable.
    /// </summary>
    internal static class NativeFileSafety
    {
        internal static void ValidateOpenFile(FileStream stream, string path, string label)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            string expected = Path.GetFullPath(path);
            // Case-insensitive comparison of the path the handle reports with the requested one.
            if (!string.Equals(Path.GetFullPath(stream.Name), expected, StringComparison.OrdinalIgnoreCase)) throw new IOException(label + "句柄与路径不一致：" + expected);
            // Non-seekable streams such as pipes are refused.
            if (!stream.CanSeek) throw new IOException(label + "不是普通文件：" + expected);
            FileAttributes attributes = File.GetAttributes(expected);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Device)) != 0) throw new IOException(label + "不是普通文件：" + expected);
        }
    }

    /// <summary>
    /// Lists running processes through System.Diagnostics.Process; a process whose image path
    /// cannot be read is listed without it.
    /// </summary>
    internal sealed class SystemClientProcessProvider : IClientProcessProvider
    {
        public IEnumerable<ClientProcessSnapshot> EnumerateProcesses()
        {
            List<ClientProcessSnapshot> result = new List<ClientProcessSnapshot>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    // ProcessName or MainModule can throw for exited or protected processes; the
                    // field then stays null.
                    ClientProcessSnapshot snapshot = new ClientProcessSnapshot { ProcessId = process.Id };
                    try { snapshot.ProcessName = process.ProcessName; } catch (Exception) { }
                    try { snapshot.ExecutablePath = process.MainModule == null ? null : process.MainModule.FileName; } catch (Exception) { }
                    result.Add(snapshot);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// The production guard: before every replace the client root must still be a plain game
    /// folder with a plain target, and no game client may run from it. A refusal throws, so the
    /// transaction rolls back.
    /// </summary>
    internal sealed class ClientFontInstallMutationGuard : IFontInstallMutationGuard
    {
        private readonly IClientProcessProvider processes;

        internal ClientFontInstallMutationGuard(IClientProcessProvider processProvider)
        {
            if (processProvider == null) throw new ArgumentNullException("processProvider");
            processes = processProvider;
        }

        public void ValidateImmediatelyBeforeReplace(FontInstallReplaceKind replaceKind, string explicitClientRoot, string targetPath)
        {
            string root = ClientRootPathSafety.NormalizeLocalAbsolutePath(explicitClientRoot, false);
            // The root must still contain Binaries\Win64\LOSTARK.exe as a plain file.
            ClientRootPathSafety.EnsurePlainFileAndAncestors(Path.Combine(Path.Combine(Path.Combine(root, "Binaries"), "Win64"), "LOSTARK.exe"));
            ClientRootPathSafety.EnsurePlainDirectoryAndAncestors(Path.GetDirectoryName(Path.GetFullPath(targetPath)));
            if (File.Exists(targetPath)) ClientRootPathSafety.EnsurePlainFileAndAncestors(targetPath);
            string running = FindRunningClient(processes, root);
            if (running != null) throw new IOException("游戏客户端正在运行（" + running + "），请先退出游戏再" + (replaceKind == FontInstallReplaceKind.Install ? "安装" : "恢复"));
        }

        /// <summary>Returns the path of a process that runs from under the client root, or null.</summary>
        internal static string FindRunningClient(IClientProcessProvider processProvider, string clientRoot)
        {
            // The trailing separator keeps a root such as C:\Game from matching C:\Game2\a.exe.
            string prefix = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ClientProcessSnapshot process in processProvider.EnumerateProcesses())
            {
                // Processes whose image path could not be read are skipped and never match.
                if (process == null || string.IsNullOrEmpty(process.ExecutablePath)) continue;
                string path;
                try { path = Path.GetFullPath(process.ExecutablePath); }
                catch (Exception) { continue; }
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return path;
            }
            return null;
        }
    }
}

namespace Bribetro.LostArkManager.Install
{
    /// <summary>What the client-process check reads of one running process.</summary>
    internal sealed class ClientProcessSnapshot
    {
        internal int ProcessId;
        internal string ProcessName;
        internal string ExecutablePath;
    }
}
