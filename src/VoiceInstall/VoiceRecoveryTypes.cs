/*
 * Derives the per-client backup and state locations for a client's voice folder, validates
 * manifest-relative paths before any live or backup path is built, and decides what an interrupted
 * voice-file operation left on disk. VoiceRecoveryPaths maps one client root to a hashed folder
 * under a controlled root, and every path helper passes through VoiceRelativePathRules.Validate
 * first. VoiceConvergencePolicy compares a record's phase and stored hashes with the live file and
 * backup status, and EffectiveRecord yields the record that result implies. VoiceRecoveryJournal
 * keeps a single JSON journal in the state folder, and the manifest types hold listed and retired
 * files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.ClientRoot;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// The voice folder of one client and its per-client backup and state folders. Every manifest
    /// path is relative to RussianRoot (EFGame\Sound\Russian under the client root).
    /// </summary>
    internal sealed class VoiceRecoveryPaths
    {
        internal VoiceRecoveryPaths(string clientRoot, string controlledRoot)
        {
            ClientRoot = ClientRootPathSafety.NormalizeLocalAbsolutePath(clientRoot, false);
            RussianRoot = Path.Combine(Path.Combine(Path.Combine(ClientRoot, "EFGame"), "Sound"), "Russian");
            string client;
            using (SHA256 sha = SHA256.Create())
            {
                // The folder name is the first 12 bytes of SHA-256 over the UTF-8 of the
                // upper-cased client root. BitConverter gives uppercase hex such as "AB-CD-…" (35
                // characters), and removing dashes leaves 24. Upper-casing first sends roots that
                // differ only in letter case to the same folder.
                client = Path.Combine(Path.Combine(ClientRootPathSafety.NormalizeLocalAbsolutePath(controlledRoot, false), "clients"),
                    BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false).GetBytes(ClientRoot.ToUpperInvariant())), 0, 12).Replace("-", string.Empty));
            }
            BackupRoot = Path.Combine(client, "backups");
            StateRoot = Path.Combine(client, "state");
            IndexPath = Path.Combine(StateRoot, "index.v1.json");
            ScanCachePath = Path.Combine(StateRoot, "scan-cache.v1.json");
            JournalPath = Path.Combine(StateRoot, "journal.v1.json");
        }

        /// <summary>
        /// The controlled root comes from the production directory that VerifiedManifestFiles
        /// returns for "voice".
        /// </summary>
        internal static VoiceRecoveryPaths CreateProduction(string clientRoot)
        {
            return new VoiceRecoveryPaths(clientRoot, Update.VerifiedManifestFiles.ProductionDirectory("voice"));
        }

        internal string ClientRoot { get; private set; }
        internal string RussianRoot { get; private set; }
        internal string BackupRoot { get; private set; }
        internal string StateRoot { get; private set; }
        internal string IndexPath { get; private set; }
        internal string ScanCachePath { get; private set; }
        internal string JournalPath { get; private set; }

        /// <summary>
        /// Validate runs before joining, so a bad path fails with the given label, and the relative
        /// part arrives with platform separators. Because rooted input is refused, plain
        /// concatenation keeps the result under RussianRoot.
        /// </summary>
        internal string LivePathFor(string relativePath) { return RussianRoot + Path.DirectorySeparatorChar + VoiceRelativePathRules.Validate(relativePath, "$live"); }
        internal string BackupPathFor(string relativePath) { return BackupRoot + Path.DirectorySeparatorChar + VoiceRelativePathRules.Validate(relativePath, "$backup"); }
        /// <summary>
        /// The sidecar sits next to the backup copy, named as the backup plus ".meta.json".
        /// </summary>
        internal string SidecarPathFor(string relativePath) { return BackupPathFor(relativePath) + ".meta.json"; }
    }

    /// <summary>
    /// Manifest-relative paths: no root, drive, colon, empty, dot or dot-dot segment; both
    /// separators are accepted and the platform separator is returned. Refusals are
    /// InvalidDataException carrying a short code.
    /// </summary>
    internal static class VoiceRelativePathRules
    {
        /// <summary>
        /// Counted in characters of the relative path as given, before it is split.
        /// </summary>
        private const int MaximumLength = 260;

        internal static string Validate(string relativePath, string label)
        {
            if (string.IsNullOrEmpty(relativePath)) throw Refuse(label, "empty");
            if (relativePath.Length > MaximumLength) throw Refuse(label, "too-long");
            // A colon anywhere is refused, which rules out drive-qualified forms such as "C:x" and
            // NTFS stream names.
            if (relativePath.IndexOf(':') >= 0) throw Refuse(label, "colon");
            // A leading separator is refused, including UNC-style "\\server" forms.
            if (relativePath[0] == '/' || relativePath[0] == '\\') throw Refuse(label, "rooted");
            // Both separators split here, so "a//b" or a trailing "a/b/" produce an empty segment
            // and are refused below.
            string[] segments = relativePath.Split('/', '\\');
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int index = 0; index < segments.Length; index++)
            {
                string segment = segments[index];
                if (segment.Length == 0) throw Refuse(label, "empty-segment");
                if (segment == "." || segment == "..") throw Refuse(label, "dot-segment");
                // A trailing dot or space is refused because Windows trims them, which would let
                // "a." and "a" name the same file.
                if (segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal) || segment.IndexOfAny(invalid) >= 0 || segment.IndexOf('\\') >= 0)
                    throw Refuse(label, "unsafe-segment");
            }
            // Example: "voice\a/b.wem" returns "voice\a\b.wem" on Windows.
            return string.Join(Path.DirectorySeparatorChar.ToString(), segments);
        }

        internal static string CodeOf(InvalidDataException failure)
        {
            // Gives the short code that Refuse stored, or an empty string for a null failure or
            // one without a code.
            return failure == null ? string.Empty : (failure.Data["code"] as string ?? string.Empty);
        }

        internal static bool IsReparse(string path)
        {
            // A path that does not exist is never a reparse point here, so missing components
            // pass.
            return (File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// The path must lie under root, and neither root nor anything between root and the path
        /// (the path included, when it exists) may be a reparse point.
        /// </summary>
        internal static void EnsureNoReparse(string root, string path, string label)
        {
            // Trailing separators are trimmed so the prefix test adds exactly one. Path and root
            // are then compared case-insensitively. Root "D:\voice\" admits "D:\voice\a.wem" but
            // refuses "D:\voicex\a.wem" and the root itself.
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw Refuse(label, "escape");
            string current = full;
            // Walks from the full path up through each parent until it reaches the root's length,
            // checking every existing component, then checks the root.
            while (current.Length > fullRoot.Length)
            {
                if (IsReparse(current)) throw Refuse(label, "reparse");
                current = Path.GetDirectoryName(current);
            }
            if (IsReparse(fullRoot)) throw Refuse(label, "reparse");
        }

        private static InvalidDataException Refuse(string label, string code)
        {
            // The message is the label and code joined by a full-width colon, and Data["code"]
            // keeps the bare code for CodeOf.
            InvalidDataException failure = new InvalidDataException(label + "：" + code);
            failure.Data["code"] = code;
            return failure;
        }
    }

    internal sealed class VoiceRecoveryEntry
    {
        internal string RelativePath;
        internal string SidecarPath;
        internal VoiceRecoveryRecord Record;
        internal bool Damaged;
        internal string DamageReason;
    }

    /// <summary>Byte fields use -1 for JSON null.</summary>
    internal sealed class VoiceRecoveryRecord
    {
        internal string RelativePath;
        internal VoiceRecoveryPhase Phase;
        internal bool HadOriginal;
        internal long OriginalBytes = -1L;
        internal string OriginalSha256;
        internal string BackupRelPath;
        internal long LastWrittenBytes = -1L;
        internal string LastWrittenSha256;
        internal long PendingWriteBytes = -1L;
        internal string PendingWriteSha256;
        internal string CapturedAtUtc;
        internal string UpdatedAtUtc;

        /// <summary>
        /// A zero-byte original counts as a known identity, while the two written-state checks
        /// below need at least one byte, so a zero byte count reads as absent there.
        /// </summary>
        internal bool HasOriginalIdentity { get { return OriginalBytes >= 0L && OriginalSha256 != null; } }
        internal bool HasLastWritten { get { return LastWrittenBytes > 0L && LastWrittenSha256 != null; } }
        internal bool HasPendingWrite { get { return PendingWriteBytes > 0L && PendingWriteSha256 != null; } }

        /// <summary>
        /// Every field is a string, number, bool or enum, so the shallow copy can be changed
        /// without affecting the source.
        /// </summary>
        internal VoiceRecoveryRecord Clone() { return (VoiceRecoveryRecord)MemberwiseClone(); }
    }

    internal sealed class VoiceRecoveryInventory
    {
        internal readonly List<VoiceRecoveryEntry> Entries = new List<VoiceRecoveryEntry>();
        internal int DamagedCount;
        /// <summary>
        /// Starts as "missing" until something sets it.
        /// </summary>
        internal string IndexStatus = "missing";
        internal bool IndexRebuildNeeded;
    }

    internal sealed class VoiceBackupStatus
    {
        internal bool Expected;
        internal bool Present;
        internal bool Verified;
        /// <summary>
        /// -1 until a size is known.
        /// </summary>
        internal long Bytes = -1L;
        internal string Sha256;
        internal string Reason = string.Empty;
    }

    internal sealed class VoiceScanCacheEntry
    {
        internal string RelativePath;
        internal long Bytes;
        internal long MtimeUtcTicks;
        internal string LastVerifiedSha256;
        internal string LastVerifiedAtUtc;
    }

    internal sealed class VoiceConvergence
    {
        internal VoiceConvergenceKind Kind;
        internal bool NeedsPersist;
        internal string Reason = string.Empty;
    }

    /// <summary>
    /// Reads what the disk says about a record whose write may have been interrupted: a live file
    /// equal to the pending write has its commit observed, one still equal to the previous state
    /// has not committed, anything else is a foreign change or a conflict.
    /// </summary>
    internal static class VoiceConvergencePolicy
    {
        internal static VoiceConvergence Resolve(VoiceRecoveryRecord record, bool liveExists, string liveSha256, VoiceBackupStatus backup, string nowStamp)
        {
            if (record == null) throw new ArgumentNullException("record");
            // Each flag needs an existing live file, a present stored value and an exact ordinal
            // hash match, so hash letter case matters.
            bool livePending = liveExists && record.HasPendingWrite && string.Equals(liveSha256, record.PendingWriteSha256, StringComparison.Ordinal);
            bool liveOriginal = liveExists && record.HasOriginalIdentity && string.Equals(liveSha256, record.OriginalSha256, StringComparison.Ordinal);
            bool liveWritten = liveExists && record.HasLastWritten && string.Equals(liveSha256, record.LastWrittenSha256, StringComparison.Ordinal);
            switch (record.Phase)
            {
                // No live file means nothing was written. A match with the pending write is a
                // commit that needs persisting, and any other file is a conflict.
                case VoiceRecoveryPhase.IntentNoOriginal:
                    if (!liveExists) return Make(VoiceConvergenceKind.CommitNotPerformed, false, "intent-no-original-not-written");
                    if (livePending) return Make(VoiceConvergenceKind.CommitObserved, true, "intent-no-original-commit-observed");
                    return Make(VoiceConvergenceKind.Conflict, false, "intent-no-original-foreign-file");
                case VoiceRecoveryPhase.BackupPending:
                    // Only a live file still equal to the original proceeds. A verified backup is
                    // promoted, an unverified one must be redone, and a changed live file is a
                    // conflict.
                    if (liveOriginal)
                    {
                        if (backup != null && backup.Verified) return Make(VoiceConvergenceKind.PromoteBackupCommitted, true, "backup-verified-before-commit-record");
                        return Make(VoiceConvergenceKind.BackupRedoRequired, false, "backup-not-committed");
                    }
                    return Make(VoiceConvergenceKind.Conflict, false, "backup-pending-live-changed");
                case VoiceRecoveryPhase.BackupCommitted:
                    // A live file still equal to the original was not replaced. One equal to the
                    // pending write was committed, and anything else, including deletion, is a
                    // foreign change.
                    if (liveOriginal) return Make(VoiceConvergenceKind.CommitNotPerformed, false, "backup-committed-live-not-replaced");
                    if (livePending) return Make(VoiceConvergenceKind.CommitObserved, true, "backup-committed-commit-observed");
                    return Make(VoiceConvergenceKind.ForeignChange, false, liveExists ? "live-changed-by-others" : "live-deleted-by-others");
                default:
                    // Covers Managed and any other phase. With a backup status given and an
                    // original recorded, an unverified backup is a conflict carrying its reason; a
                    // null backup skips this check.
                    if (backup != null && record.HadOriginal && !backup.Verified) return Make(VoiceConvergenceKind.Conflict, false, "managed-backup-unverified:" + backup.Reason);
                    if (record.HasPendingWrite)
                    {
                        // The pending hash is tested before the last-written hash, so when both
                        // are equal the commit counts as observed. Example: pending P, last
                        // written W, live W gives CommitNotPerformed with NeedsPersist set, so the
                        // stale pending values get cleared.
                        if (livePending) return Make(VoiceConvergenceKind.CommitObserved, true, "managed-commit-observed");
                        if (liveWritten) return Make(VoiceConvergenceKind.CommitNotPerformed, true, "managed-commit-not-performed");
                    }
                    else if (liveWritten)
                    {
                        return Make(VoiceConvergenceKind.Stable, false, "managed-stable");
                    }
                    return Make(VoiceConvergenceKind.ForeignChange, false, liveExists ? "live-changed-by-others" : "live-deleted-by-others");
            }
        }

        /// <summary>The record as the convergence leaves it once persisted; never null.</summary>
        internal static VoiceRecoveryRecord EffectiveRecord(VoiceRecoveryRecord record, VoiceConvergence convergence)
        {
            // Works on a copy, so the caller's record is unchanged; kinds not handled below return
            // that copy as is.
            VoiceRecoveryRecord result = record.Clone();
            if (convergence.Kind == VoiceConvergenceKind.CommitObserved)
            {
                result.Phase = VoiceRecoveryPhase.Managed;
                // The pending write becomes the last written state and the pending fields return
                // to their empty values.
                result.LastWrittenBytes = record.PendingWriteBytes;
                result.LastWrittenSha256 = record.PendingWriteSha256;
                result.PendingWriteBytes = -1L;
                result.PendingWriteSha256 = null;
            }
            else if (convergence.Kind == VoiceConvergenceKind.PromoteBackupCommitted)
            {
                result.Phase = VoiceRecoveryPhase.BackupCommitted;
                // An empty backup path defaults to the record's own relative path.
                if (result.BackupRelPath == null) result.BackupRelPath = record.RelativePath;
            }
            else if (convergence.Kind == VoiceConvergenceKind.CommitNotPerformed && record.Phase == VoiceRecoveryPhase.Managed)
            {
                result.PendingWriteBytes = -1L;
                result.PendingWriteSha256 = null;
            }
            return result;
        }

        internal static string EffectiveWrittenSha(VoiceRecoveryRecord record, VoiceConvergence convergence)
        {
            // Example: after CommitObserved this returns the former pending hash.
            return EffectiveRecord(record, convergence).LastWrittenSha256;
        }

        private static VoiceConvergence Make(VoiceConvergenceKind kind, bool needsPersist, string reason)
        {
            return new VoiceConvergence { Kind = kind, NeedsPersist = needsPersist, Reason = reason };
        }
    }

    internal sealed class VoiceJournalRecord
    {
        internal VoiceJournalOperation Operation;
        internal string RelativePath;
        internal VoiceJournalStep Step;
        internal string TargetSha256;
        internal long TargetBytes;
        internal string OriginalSha256;
        internal long OriginalBytes;
    }

    /// <summary>
    /// One journal file in the state root for the file operation in progress. Read gives null with
    /// "none" when there is none and null with "corrupt" when it cannot be read.
    /// </summary>
    internal sealed class VoiceRecoveryJournal
    {
        /// <summary>
        /// The 8 KiB limit is handed to the parser along with the bytes.
        /// </summary>
        private const int MaximumBytes = 8 * 1024;
        /// <summary>
        /// The same eight keys Write emits, passed to the object reader.
        /// </summary>
        private static readonly string[] Keys = { "schemaVersion", "operation", "relativePath", "step", "targetSha256", "targetBytes", "originalSha256", "originalBytes" };
        private readonly VoiceRecoveryPaths paths;

        internal VoiceRecoveryJournal(VoiceRecoveryPaths pathsValue)
        {
            if (pathsValue == null) throw new ArgumentNullException("pathsValue");
            paths = pathsValue;
        }

        internal VoiceJournalRecord Read(out string status)
        {
            // Status stays "none" and null is returned when no journal file exists.
            status = "none";
            if (!File.Exists(paths.JournalPath)) return null;
            try
            {
                Dictionary<string, object> root = JsonFields.Object(StrictJsonParser.ParseUtf8(File.ReadAllBytes(paths.JournalPath), MaximumBytes), "$journal", Keys);
                // Only schema version 1 is accepted; any other value is refused through
                // JsonFields.Fail and ends up as "corrupt".
                if (JsonFields.Integer(root, "schemaVersion", "$journal") != 1) JsonFields.Fail("$journal.schemaVersion", "不受支持");
                // Enum names must match case exactly. Enum.Parse also accepts numeric strings,
                // which is why IsDefined is checked afterwards.
                VoiceJournalRecord record = new VoiceJournalRecord
                {
                    Operation = (VoiceJournalOperation)Enum.Parse(typeof(VoiceJournalOperation), JsonFields.String(root, "operation", "$journal"), false),
                    RelativePath = VoiceRelativePathRules.Validate(JsonFields.String(root, "relativePath", "$journal"), "$journal.relativePath"),
                    Step = (VoiceJournalStep)Enum.Parse(typeof(VoiceJournalStep), JsonFields.String(root, "step", "$journal"), false),
                    TargetSha256 = JsonFields.String(root, "targetSha256", "$journal"),
                    TargetBytes = JsonFields.Integer(root, "targetBytes", "$journal"),
                    OriginalSha256 = JsonFields.String(root, "originalSha256", "$journal"),
                    OriginalBytes = JsonFields.Integer(root, "originalBytes", "$journal")
                };
                if (!Enum.IsDefined(typeof(VoiceJournalOperation), record.Operation) || !Enum.IsDefined(typeof(VoiceJournalStep), record.Step)) JsonFields.Fail("$journal", "未知操作或步骤");
                status = "ok";
                return record;
            }
            catch (Exception exception)
            {
                // Only these exception kinds turn into "corrupt" with a null result; any other
                // exception propagates to the caller.
                if (!(exception is InvalidDataException || exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is DecoderFallbackException)) throw;
                status = "corrupt";
                return null;
            }
        }

        internal void Write(VoiceJournalRecord record)
        {
            // The state folder may not exist yet on a client's first operation.
            Directory.CreateDirectory(paths.StateRoot);
            // Field order matches Keys. Null hashes are written as empty strings, so they read
            // back as "" rather than null. Numbers use invariant culture so the text parses the
            // same under any locale.
            string text = "{\"schemaVersion\":1,\"operation\":" + VoiceJsonText.Quote(record.Operation.ToString()) +
                ",\"relativePath\":" + VoiceJsonText.Quote(record.RelativePath) +
                ",\"step\":" + VoiceJsonText.Quote(record.Step.ToString()) +
                ",\"targetSha256\":" + VoiceJsonText.Quote(record.TargetSha256 ?? string.Empty) +
                ",\"targetBytes\":" + record.TargetBytes.ToString(CultureInfo.InvariantCulture) +
                ",\"originalSha256\":" + VoiceJsonText.Quote(record.OriginalSha256 ?? string.Empty) +
                ",\"originalBytes\":" + record.OriginalBytes.ToString(CultureInfo.InvariantCulture) + "}";
            // Encoded as UTF-8 without a byte-order mark and handed to
            // VoiceRecoveryStore.AtomicWriteBytes.
            VoiceRecoveryStore.AtomicWriteBytes(paths.JournalPath, new UTF8Encoding(false).GetBytes(text));
        }

        internal void Clear()
        {
            // Clearing an absent journal does nothing.
            if (File.Exists(paths.JournalPath)) File.Delete(paths.JournalPath);
        }
    }

    internal sealed class VoiceManifestFileV2
    {
        internal string RelativePath;
        internal string FileName;
        internal long Bytes;
        internal string Sha256;
        internal string Url;
    }

    internal sealed class VoiceRetiredFileV2
    {
        internal string RelativePath;
        internal VoiceRetireAction Action;
        internal string WrittenSha256;
    }

    internal sealed class VoiceManifestV2
    {
        internal const int StaleWarningDays = 365;
        internal string Version;
        internal long Ordinal;
        internal DateTimeOffset IssuedAtUtc;
        internal readonly List<VoiceManifestFileV2> Files = new List<VoiceManifestFileV2>();
        internal readonly List<VoiceRetiredFileV2> RetiredFiles = new List<VoiceRetiredFileV2>();

        internal int FileCount { get { return Files.Count; } }

        internal long TotalBytes
        {
            get
            {
                long total = 0L;
                // Checked addition throws OverflowException if the sizes exceed long.MaxValue; an
                // empty list totals 0.
                foreach (VoiceManifestFileV2 file in Files) total = checked(total + file.Bytes);
                return total;
            }
        }

        /// <summary>
        /// Stale only when strictly more than 365 days have passed: issued plus 365 days and one
        /// hour is stale, exactly 365 days is not.
        /// </summary>
        internal bool IsStale(DateTimeOffset nowUtc) { return (nowUtc.ToUniversalTime() - IssuedAtUtc).TotalDays > StaleWarningDays; }
    }
}
