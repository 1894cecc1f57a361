/*
 * Stores a font-install transaction journal as a fixed 14-line UTF-8 text record and defines the
 * plain data holders used around it. Read first refuses to continue if a temporary journal file is
 * left in the state directory, then reads the journal under a size cap, parses it strictly and
 * validates it against the given paths. Write stamps the time, validates, writes a uniquely named
 * temporary file with write-through, and swaps it in, keeping the prior journal as the previous
 * copy. FontFileDigest hashes files to uppercase SHA-256 hex plus length, and FontKnownSet holds
 * uppercase hashes for lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Bribetro.LostArkManager.Install
{
    internal sealed class FontInstallJournalStore
    {
        /// <summary>
        /// Must be the exact first line of the file; Deserialize compares it ordinally and rejects
        /// anything else.
        /// </summary>
        private const string Magic = "BRIBETRO-FONT-TRANSACTION-V3";
        /// <summary>
        /// Caps how large a journal Read will accept, and doubles as the write stream's buffer
        /// size.
        /// </summary>
        private const int MaximumBytes = 4096;
        /// <summary>
        /// Accepts only 64 uppercase hex characters; \A and \z anchor the whole string, so a
        /// trailing newline fails where $ would let it through. FontFileDigest emits uppercase, so
        /// its hashes match this pattern.
        /// </summary>
        private static readonly Regex ShaPattern = new Regex(@"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// 32 lowercase hex digits, the shape of a Guid formatted with "N".
        /// </summary>
        private static readonly Regex TransactionPattern = new Regex(@"\A[0-9a-f]{32}\z", RegexOptions.CultureInvariant);
        private readonly FontInstallPathPolicy policy;
        internal FontInstallJournalStore(FontInstallPathPolicy pathPolicy)
        {
            if (pathPolicy == null) throw new ArgumentNullException("pathPolicy");
            policy = pathPolicy;
        }
        /// <summary>
        /// Returns null when no journal exists; throws on leftover temporaries or on any malformed
        /// or mismatched content.
        /// </summary>
        internal FontTransactionJournal Read(FontInstallPaths paths)
        {
            // Runs before the existence check, so a leftover temporary blocks reading even when
            // there is no journal yet.
            FailClosedOnResidue(paths);
            if (!File.Exists(paths.JournalPath)) return null;
            policy.EnsureSafeExistingFile(paths.JournalPath, "journal");
            FontTransactionJournal result = Deserialize(ReadAllBounded(paths.JournalPath));
            Validate(result, paths);
            return result;
        }
        internal void Write(FontInstallPaths paths, FontTransactionJournal journal)
        {
            // Mutates the caller's object before validation, so the stamp stays even if validation
            // then throws.
            journal.UpdatedUtcTicks = DateTime.UtcNow.Ticks;
            Validate(journal, paths);
            byte[] bytes = new UTF8Encoding(false).GetBytes(Serialize(journal));
            // The random suffix keeps names unique and matches the "state.v3.tmp.*" pattern that
            // FailClosedOnResidue scans for.
            string temp = Path.Combine(paths.StateDirectory, "state.v3.tmp." + Guid.NewGuid().ToString("N"));
            try
            {
                // CreateNew throws rather than overwriting an existing file; WriteThrough together
                // with Flush(true) pushes the bytes to disk before the swap.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaximumBytes, FileOptions.WriteThrough))
                {
                    NativeFileSafety.ValidateOpenFile(stream, temp, "journal 临时文件");
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                policy.EnsureSafeExistingFile(temp, "journal 临时文件");
                if (File.Exists(paths.JournalPath))
                {
                    policy.EnsureSafeExistingFile(paths.JournalPath, "journal");
                    // Clears the old previous copy so File.Replace can move the current journal
                    // into that slot as its backup.
                    if (File.Exists(paths.PreviousJournalPath)) File.Delete(paths.PreviousJournalPath);
                    File.Replace(temp, paths.JournalPath, paths.PreviousJournalPath, false);
                }
                else File.Move(temp, paths.JournalPath);
                policy.EnsureSafeExistingFile(paths.JournalPath, "journal");
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// If a Write is cut off before its finally block runs, the temporary stays behind and
        /// every later Read throws until the file is removed.
        /// </summary>
        private void FailClosedOnResidue(FontInstallPaths paths)
        {
            string[] temporaries = Directory.GetFiles(paths.StateDirectory, "state.v3.tmp.*", SearchOption.TopDirectoryOnly);
            if (temporaries.Length > 0) throw new InvalidDataException("检测到未分类的 journal 临时残留，拒绝继续");
            if (File.Exists(paths.PreviousJournalPath)) policy.EnsureSafeExistingFile(paths.PreviousJournalPath, "journal previous");
        }
        private byte[] ReadAllBounded(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, MaximumBytes, FileOptions.SequentialScan))
            {
                NativeFileSafety.ValidateOpenFile(stream, path, "journal");
                // Checked before allocating, so a large file cannot force a large buffer; any
                // journal over 4096 bytes is rejected.
                if (stream.Length > MaximumBytes) throw new InvalidDataException("journal 超出大小限制");
                byte[] data = new byte[checked((int)stream.Length)]; int r = 0;
                // Read may return fewer bytes than asked, so this loops; a zero return ends the
                // loop early and the length check below reports the short read.
                while (r < data.Length) { int n = stream.Read(data, r, checked(data.Length - r)); if (n <= 0) break; r = checked(r + n); }
                if (r != data.Length) throw new InvalidDataException("journal 读取不完整");
                return data;
            }
        }
        /// <summary>
        /// Writes 13 newline-terminated lines; the root and file names are Base64 of UTF-8, so
        /// newlines inside them cannot break the line structure. Null hashes are written as empty,
        /// and null names encode to an empty string.
        /// </summary>
        private static string Serialize(FontTransactionJournal v)
        {
            return Magic + "\n" + "STATE=" + v.State + "\n" + "CLIENTROOT64=" + Encode(v.ClientRoot) + "\n" +
                "LIVESHA256=" + (v.LiveSha256 ?? string.Empty) + "\n" + "LIVEBYTES=" + v.LiveBytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                "BEFORESHA256=" + (v.BeforeSha256 ?? string.Empty) + "\n" + "BEFOREBYTES=" + v.BeforeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                "DESIREDSHA256=" + (v.DesiredSha256 ?? string.Empty) + "\n" + "DESIREDBYTES=" + v.DesiredBytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                "TRANSACTIONID=" + (v.TransactionId ?? string.Empty) + "\n" + "STAGEFILE64=" + Encode(v.StageFileName) + "\n" + "ROLLBACKFILE64=" + Encode(v.RollbackFileName) + "\n" +
                "UPDATEDUTCTICKS=" + v.UpdatedUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
        }
        private static FontTransactionJournal Deserialize(byte[] bytes)
        {
            string text;
            // The throwing decoder turns any invalid byte sequence into InvalidDataException
            // instead of silently inserting replacement characters.
            try { text = new UTF8Encoding(false, true).GetString(bytes); } catch (DecoderFallbackException error) { throw new InvalidDataException("journal 不是严格 UTF-8", error); }
            string[] lines = text.Split(new[] { '\n' });
            // Thirteen lines each ending in '\n' split into 14 parts with an empty last one. A
            // missing final newline or an extra line changes that count and is rejected. CRLF
            // endings leave '\r' in each value, which breaks the numeric fields.
            if (lines.Length != 14 || !string.Equals(lines[0], Magic, StringComparison.Ordinal) || lines[13].Length != 0) throw new InvalidDataException("journal 结构无效");
            return new FontTransactionJournal
            {
                State = Field(lines[1], "STATE="), ClientRoot = Decode(Field(lines[2], "CLIENTROOT64=")),
                LiveSha256 = Field(lines[3], "LIVESHA256="), LiveBytes = Int64Field(lines[4], "LIVEBYTES="),
                BeforeSha256 = Field(lines[5], "BEFORESHA256="), BeforeBytes = Int64Field(lines[6], "BEFOREBYTES="),
                DesiredSha256 = Field(lines[7], "DESIREDSHA256="), DesiredBytes = Int64Field(lines[8], "DESIREDBYTES="),
                TransactionId = Field(lines[9], "TRANSACTIONID="), StageFileName = Decode(Field(lines[10], "STAGEFILE64=")),
                RollbackFileName = Decode(Field(lines[11], "ROLLBACKFILE64=")), UpdatedUtcTicks = Int64Field(lines[12], "UPDATEDUTCTICKS=")
            };
        }
        /// <summary>
        /// Both paths call this, so an invalid journal is never written and never returned. Stable
        /// journals may carry only the live identity; transactional ones need a desired identity,
        /// an ID and file names derived from that ID.
        /// </summary>
        private static void Validate(FontTransactionJournal v, FontInstallPaths paths)
        {
            if (v == null) throw new ArgumentNullException("journal");
            // The client root is compared case-insensitively, so paths differing only in letter
            // case still match.
            if (!string.Equals(v.ClientRoot, paths.ClientRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("journal 客户端根目录不匹配");
            if (!IsKnownState(v.State)) throw new InvalidDataException("journal 状态未知，拒绝继续");
            RequireOptionalIdentity(v.LiveSha256, v.LiveBytes, "live");
            RequireOptionalIdentity(v.BeforeSha256, v.BeforeBytes, "before");
            RequireOptionalIdentity(v.DesiredSha256, v.DesiredBytes, "desired");
            // Nothing below this branch applies to a stable journal: it must have no transaction
            // fields at all.
            if (v.IsStable)
            {
                if (!string.IsNullOrEmpty(v.TransactionId) || !string.IsNullOrEmpty(v.StageFileName) || !string.IsNullOrEmpty(v.RollbackFileName)) throw new InvalidDataException("稳定 journal 不得携带事务文件");
                if (!string.IsNullOrEmpty(v.BeforeSha256) || v.BeforeBytes != 0 || !string.IsNullOrEmpty(v.DesiredSha256) || v.DesiredBytes != 0) throw new InvalidDataException("稳定 journal 不得携带 before/desired 身份");
                return;
            }
            // Every non-stable state must name the file it is moving toward, so the desired
            // identity cannot be empty here.
            if (!ShaPattern.IsMatch(v.DesiredSha256 ?? string.Empty) || v.DesiredBytes <= 0) throw new InvalidDataException("事务 journal desired 身份无效");
            if (!TransactionPattern.IsMatch(v.TransactionId ?? string.Empty)) throw new InvalidDataException("journal 事务 ID 无效");
            // For example, ID 0123...ef gives ".bribetro-font-discard-0123...ef.tmp" under
            // ROLLBACK_INTENT and ".bribetro-font-stage-0123...ef.tmp" in the other transactional
            // states.
            string expectedStage = string.Equals(v.State, "ROLLBACK_INTENT", StringComparison.Ordinal) ? ".bribetro-font-discard-" + v.TransactionId + ".tmp" : ".bribetro-font-stage-" + v.TransactionId + ".tmp";
            if (!string.Equals(v.StageFileName, expectedStage, StringComparison.Ordinal)) throw new InvalidDataException("journal stage 文件名无效");
            // When BeforeAbsent is set, the rollback name must be empty; otherwise it must be
            // ".bribetro-font-rollback-<ID>.lpk".
            string expectedRollback = v.BeforeAbsent ? string.Empty : (".bribetro-font-rollback-" + v.TransactionId + ".lpk");
            if (!string.Equals(v.RollbackFileName, expectedRollback, StringComparison.Ordinal)) throw new InvalidDataException("journal rollback 文件名无效");
            if (string.Equals(v.State, "ROLLBACK_INTENT", StringComparison.Ordinal) && v.BeforeAbsent) throw new InvalidDataException("目标原本不存在的事务没有 rollback 阶段");
        }
        /// <summary>
        /// An identity is either fully empty (no hash, 0 bytes) or complete (valid hash, positive
        /// size). A hash with 0 bytes, or bytes without a hash, is rejected.
        /// </summary>
        private static void RequireOptionalIdentity(string sha256, long bytes, string label)
        {
            bool allEmpty = string.IsNullOrEmpty(sha256) && bytes == 0;
            bool complete = ShaPattern.IsMatch(sha256 ?? string.Empty) && bytes > 0;
            if (!allEmpty && !complete) throw new InvalidDataException("journal " + label + " 身份无效");
        }
        private static bool IsKnownState(string state)
        {
            return string.Equals(state, "STABLE", StringComparison.Ordinal) || string.Equals(state, "PREPARED", StringComparison.Ordinal) ||
                string.Equals(state, "COMMIT_INTENT", StringComparison.Ordinal) || string.Equals(state, "ROLLBACK_INTENT", StringComparison.Ordinal);
        }
        private static string Field(string line, string prefix) { if (line == null || !line.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("journal 字段缺失：" + prefix); return line.Substring(prefix.Length); }
        /// <summary>
        /// NumberStyles.None rejects signs, whitespace and separators, so "-1", " 5" and "1,000"
        /// all fail and no negative value can be read.
        /// </summary>
        private static long Int64Field(string line, string prefix) { long value; if (!long.TryParse(Field(line, prefix), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value)) throw new InvalidDataException("journal 数值字段无效：" + prefix); return value; }
        private static string Encode(string value) { return Convert.ToBase64String(new UTF8Encoding(false).GetBytes(value ?? string.Empty)); }
        /// <summary>
        /// Reverses Encode; empty input yields an empty string, matching what Encode writes for
        /// null or empty.
        /// </summary>
        private static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(value); } catch (FormatException error) { throw new InvalidDataException("journal base64 字段无效", error); }
            // Re-encoding must reproduce the input exactly, which rejects Base64 that decodes but
            // is not in its single standard form, such as text with embedded whitespace.
            if (!string.Equals(Convert.ToBase64String(bytes), value, StringComparison.Ordinal)) throw new InvalidDataException("journal base64 字段不是规范编码");
            return new UTF8Encoding(false, true).GetString(bytes);
        }
    }

    internal sealed class FontInstallSpec
    {
        internal string ClientRoot;
        internal string CacheRoot;
        internal string CacheFileName;
        internal long ExpectedBytes;
        internal string ExpectedSha256;
    }

    internal sealed class FileDigest
    {
        internal long Bytes;
        internal string Sha256;
        /// <summary>
        /// Ordinal comparison is case-sensitive, so the expected hash must be uppercase to match
        /// what Of produces.
        /// </summary>
        internal bool Matches(long bytes, string sha256) { return Bytes == bytes && string.Equals(Sha256, sha256, StringComparison.Ordinal); }
    }

    internal static class FontFileDigest
    {
        private const int BufferSize = 1024 * 1024;
        /// <summary>
        /// Rewinds the stream first and reads its Length, so the stream must support seeking. The
        /// whole stream is hashed from the start.
        /// </summary>
        internal static FileDigest Of(System.IO.Stream stream)
        {
            stream.Position = 0;
            using (SHA256 sha = SHA256.Create())
            {
                FileDigest result = new FileDigest();
                byte[] hash = sha.ComputeHash(stream);
                result.Bytes = stream.Length;
                // BitConverter gives "AB-CD-..."; removing the dashes gives "ABCD...", which is
                // the 64-character uppercase form.
                result.Sha256 = BitConverter.ToString(hash).Replace("-", string.Empty);
                return result;
            }
        }
        internal static FileDigest Of(FontInstallPathPolicy policy, string path, string label)
        {
            // A missing file raises FileNotFoundException with the label before any policy check
            // runs.
            if (!File.Exists(path)) throw new FileNotFoundException(label + "不存在", path);
            policy.EnsureSafeExistingFile(path, label);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            {
                NativeFileSafety.ValidateOpenFile(stream, path, label);
                return Of(stream);
            }
        }
        internal static void Require(FontInstallPathPolicy policy, string path, long bytes, string sha256, string label)
        {
            FileDigest actual = Of(policy, path, label);
            // The message holds both expected and actual size and hash, so a mismatch can be
            // diagnosed from the exception alone.
            if (!actual.Matches(bytes, sha256))
                throw new InvalidDataException(label + "身份不匹配（expected " + bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + sha256 + ", actual " + actual.Bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + actual.Sha256 + "）");
        }
    }

    internal sealed class FontKnownSet
    {
        /// <summary>
        /// Hashes are stored uppercase under ordinal comparison, so set membership ignores the
        /// input's letter case.
        /// </summary>
        private readonly HashSet<string> shas = new HashSet<string>(StringComparer.Ordinal);
        internal FontKnownSet(System.Collections.Generic.IEnumerable<string> sha256Values)
        {
            if (sha256Values == null) return;
            foreach (string sha in sha256Values)
                if (!string.IsNullOrEmpty(sha)) shas.Add(sha.ToUpperInvariant());
        }
        internal int Count { get { return shas.Count; } }
        internal IEnumerable<string> Values { get { return shas; } }
        /// <summary>
        /// The query is upper-cased the same way, so "ab..." finds a stored "AB..."; null or empty
        /// never matches.
        /// </summary>
        internal bool Contains(string sha256) { return !string.IsNullOrEmpty(sha256) && shas.Contains(sha256.ToUpperInvariant()); }
    }

    /// <summary>
    /// Carries the raw reason apart from the full message, so callers can report it on its own.
    /// </summary>
    internal sealed class FontBackupAuthorityUnusableException : Exception
    {
        private readonly string reason;
        internal FontBackupAuthorityUnusableException(string unavailableReason)
            : base("备份槽已存在但无法验证（" + unavailableReason + "）：其中可能是用户唯一的原始字体，已拒绝安装，live 与备份均未改动")
        { reason = unavailableReason; }
        internal string Reason { get { return reason; } }
    }

    internal sealed class FontInstallResult
    {
        internal FontInstallOutcome Outcome;
        internal string TargetPath;
        internal string CurrentSha256;
        internal long CurrentBytes;
        internal bool BackupAvailable;
        internal string BackupSha256;
        internal long BackupBytes;
        internal string BackupPath;
        internal string BackupUnavailableReason;
        internal FontBackupAction BackupAction;
        internal bool RecoveryPerformed;
        internal string Message;
    }

    internal sealed class FontInstallTestHooks
    {
        internal Action AfterLockAcquired;
        internal Action<string> BeforeCommitWrite;
        internal Action<string> AfterReplaceBeforeVerification;
        internal Action<string> AfterRollbackReplaceBeforeVerification;
        internal Func<string, bool> TreatAsReparsePoint;
    }

    internal sealed class FontInstallSimulatedProcessTerminationException : Exception
    {
        internal FontInstallSimulatedProcessTerminationException(string message) : base(message) { }
    }

    /// <summary>
    /// The journal store uses ClientRoot, StateDirectory, JournalPath and PreviousJournalPath; the
    /// journal's recorded root must match ClientRoot.
    /// </summary>
    internal sealed class FontInstallPaths
    {
        internal string ClientRoot;
        internal string TargetDirectory;
        internal string TargetPath;
        internal string BackupRoot;
        internal string StateDirectory;
        internal string JournalPath;
        internal string PreviousJournalPath;
        internal string BackupPayloadPath;
        internal string BackupSidecarPath;
        internal string WrittenLedgerPath;
        internal string LockPath;
    }

    internal sealed class CompletedFontCache
    {
        internal string CacheRoot;
        internal string ObjectDirectory;
        internal string SourcePath;
        internal string CompletionPath;
        internal string LeasePath;
        internal string Sha256;
        internal long Bytes;
    }
}
