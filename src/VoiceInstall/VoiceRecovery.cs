/*
 * Keeps crash-recovery metadata for voice files on disk, with one `*.meta.json` sidecar per file
 * under the backup root and one index file that lists the same records plus the client root.
 * `Load` walks the sidecars, parses each through the strict `ParseRecord` rules, then reads the
 * index and compares it record by record, so the sidecars decide and the index is only flagged for
 * rebuild. `InspectBackup` checks one backup file against the size and SHA-256 stored in its
 * record. Writes go through `RequireWrites` and `AtomicWriteBytes`, and `SerializeRecord` produces
 * the fixed text that both writing and index comparison depend on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.VoiceInstall
{
    // =====================================================================
    // VoiceRecovery — 中文语音恢复元数据存储。
    //
    //  1. 每个被接管文件在 backups/ 下有一个 *.meta.json sidecar；
    //     索引文件记录 clientRoot，与当前客户端不一致时绝不复用。
    //     索引与逐文件 sidecar 不一致时以 sidecar 为准，索引需重建。
    //
    //  2. 备份以 original* 的字节数与 SHA-256 校验。
    //
    //  3. 严格解码：缺键、未知键、未知相位、路径逃逸一律拒绝。
    // =====================================================================
    internal sealed class VoiceRecoveryStore
    {
        /// <summary>
        /// Upper size bound for one sidecar, used twice: `ReadSidecarInto` marks a file of 0 bytes
        /// or more than 8192 bytes as damaged before parsing, and the same limit is handed to the
        /// JSON parser.
        /// </summary>
        private const int MaximumSidecarBytes = 8 * 1024;
        /// <summary>
        /// Upper size bound for the index, 4 MiB or 4194304 bytes. An empty or larger index is
        /// reported as "corrupt", so `Load` asks for a rebuild instead of reading it.
        /// </summary>
        private const int MaximumIndexBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Stops the directory walk in `EnumerateSidecars` once this many sidecar entries have been
        /// collected.
        /// </summary>
        private const int MaximumSidecarCount = 8192;

        /// <summary>
        /// Source of every location this store touches: backup root, state root, index path, client
        /// root, and the mapping from a relative path to its sidecar and backup file.
        /// </summary>
        internal readonly VoiceRecoveryPaths Paths;
        /// <summary>
        /// Fixed at construction. Every mutating method checks it through `RequireWrites`, while
        /// the read paths (`ReadRecord`, `EnumerateSidecars`, `Load`, `InspectBackup`) never look
        /// at it.
        /// </summary>
        private readonly bool allowWrites;

        /// <summary>
        /// Rejects a null `paths` at once, because every other member dereferences `Paths` without
        /// checking it.
        /// </summary>
        internal VoiceRecoveryStore(VoiceRecoveryPaths paths, bool allowWritesValue)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }
            this.Paths = paths;
            this.allowWrites = allowWritesValue;
        }

        internal bool WritesAllowed
        {
            get
            {
                return this.allowWrites;
            }
        }

        // Look up a single record by manifest-relative path. Reads only the
        // one known sidecar instead of enumerating the entire backup tree.
        internal VoiceRecoveryEntry ReadRecord(string relativePath)
        {
            // Has three outcomes: null when no sidecar file exists, a damaged entry when the path
            // cannot be mapped to a sidecar, and otherwise an entry filled by `ReadSidecarInto`.
            // The caller's `relativePath` also becomes the expected path that the sidecar's own
            // `relativePath` must match, compared without regard to case.
            VoiceRecoveryEntry entry = new VoiceRecoveryEntry();
            entry.RelativePath = relativePath;
            try
            {
                entry.SidecarPath = this.Paths.SidecarPathFor(relativePath);
            }
            catch (InvalidDataException ex)
            {
                entry.Damaged = true;
                entry.DamageReason = "sidecar-path-invalid:" + ex.Message;
                return entry;
            }
            // A missing file returns null rather than a damaged entry, so callers can tell "never
            // recorded" apart from "recorded but unreadable".
            if (!File.Exists(entry.SidecarPath))
            {
                return null;
            }
            this.ReadSidecarInto(entry);
            return entry;
        }

        // Enumerate all sidecars under backups/. Reads exact bytes with
        // FileStream; damaged records are reported, not silently dropped.
        internal List<VoiceRecoveryEntry> EnumerateSidecars()
        {
            // A backup root that does not exist yields an empty list rather than an error, which
            // is also the state before anything has been backed up.
            List<VoiceRecoveryEntry> result = new List<VoiceRecoveryEntry>();
            if (!Directory.Exists(this.Paths.BackupRoot))
            {
                return result;
            }
            // Walk every directory under backups/ explicitly. A reparse-point
            // directory below the root is reported as damaged and never
            // followed. The result is sorted by relative path so the
            // discovery order is deterministic.
            string prefix = this.Paths.BackupRoot + Path.DirectorySeparatorChar;
            // The stack makes this a depth-first walk whose visiting order depends on push order;
            // the sort at the end removes that dependence from the result.
            Stack<string> pending = new Stack<string>();
            pending.Push(this.Paths.BackupRoot);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                // The backup root itself is exempt from the reparse-point test; only directories
                // found below it are checked, and a flagged directory is neither listed nor
                // descended into.
                if (!string.Equals(current, this.Paths.BackupRoot, StringComparison.OrdinalIgnoreCase) &&
                    VoiceRelativePathRules.IsReparse(current))
                {
                    VoiceRecoveryEntry reparseEntry = new VoiceRecoveryEntry();
                    reparseEntry.SidecarPath = current;
                    // The reported path is the directory with the root prefix removed; for
                    // example, root `C:\g\backups` and directory `C:\g\backups\voice` give
                    // `voice`.
                    reparseEntry.RelativePath = current.Length > prefix.Length
                        ? current.Substring(prefix.Length) : current;
                    reparseEntry.Damaged = true;
                    reparseEntry.DamageReason = "backup-directory-is-reparse-point";
                    result.Add(reparseEntry);
                    continue;
                }
                string[] childDirectories;
                string[] sidecarFiles;
                // A directory that cannot be listed because of an I/O or access error adds nothing
                // to the result, and the walk moves on to the next pending directory.
                try
                {
                    childDirectories = Directory.GetDirectories(current);
                    sidecarFiles = Directory.GetFiles(current, "*.meta.json");
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                for (int d = 0; d < childDirectories.Length; d++)
                {
                    pending.Push(childDirectories[d]);
                }
                for (int s = 0; s < sidecarFiles.Length; s++)
                {
                    // The cap is checked before each file is added, so the result never holds more
                    // than MaximumSidecarCount entries. The walk then ends and the result is still
                    // sorted below.
                    if (result.Count >= MaximumSidecarCount)
                    {
                        pending.Clear();
                        break;
                    }
                    string path = sidecarFiles[s];
                    // Keeps only names that really end in the suffix, because the substring
                    // arithmetic below subtracts exactly its ten characters from the length.
                    if (!path.EndsWith(".meta.json", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    VoiceRecoveryEntry entry = new VoiceRecoveryEntry();
                    entry.SidecarPath = path;
                    // Strips the root prefix and the `.meta.json` suffix to recover the logical
                    // path. For example, `C:\g\backups\voice\a.bnk.meta.json` under root
                    // `C:\g\backups` becomes `voice\a.bnk`.
                    string logicalRelativeSidecar = path.Substring(
                        prefix.Length,
                        path.Length - prefix.Length - ".meta.json".Length);
                    try
                    {
                        // The validated form returned here becomes the entry's path, and
                        // `ReadSidecarInto` later uses it as the location the sidecar's declared
                        // `relativePath` must match.
                        entry.RelativePath = VoiceRelativePathRules.Validate(
                            logicalRelativeSidecar,
                            "$sidecar");
                    }
                    catch (InvalidDataException ex)
                    {
                        // On a path that fails validation, the raw derived path is kept for
                        // reporting, and the file is not read at all.
                        entry.RelativePath = logicalRelativeSidecar;
                        entry.Damaged = true;
                        entry.DamageReason = "sidecar-path-invalid:" + ex.Message;
                        result.Add(entry);
                        continue;
                    }
                    this.ReadSidecarInto(entry);
                    result.Add(entry);
                }
            }
            // Sorting ordinally without regard to case gives the same order on every run, whatever
            // order the file system listed the directories in.
            result.Sort(delegate(VoiceRecoveryEntry left, VoiceRecoveryEntry right)
            {
                return string.Compare(left.RelativePath, right.RelativePath, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        internal VoiceRecoveryInventory Load()
        {
            // Builds the inventory from the sidecars first, counting damaged ones, then grades the
            // index against them; the index never adds entries to the inventory.
            VoiceRecoveryInventory inventory = new VoiceRecoveryInventory();
            List<VoiceRecoveryEntry> sidecars = this.EnumerateSidecars();
            inventory.Entries.AddRange(sidecars);
            int i;
            for (i = 0; i < sidecars.Count; i++)
            {
                if (sidecars[i].Damaged)
                {
                    inventory.DamagedCount++;
                }
            }

            string reason;
            // A null result carries the reason from `ReadIndex` ("missing", "corrupt" or
            // "client-mismatch") straight into the status, and always asks for a rebuild.
            List<VoiceRecoveryRecord> indexed = this.ReadIndex(out reason);
            if (indexed == null)
            {
                inventory.IndexStatus = reason;
                inventory.IndexRebuildNeeded = true;
                return inventory;
            }
            bool synchronized = SameAsSidecars(indexed, sidecars);
            inventory.IndexStatus = synchronized ? "ok" : "out-of-sync";
            // The "loaded" status from `ReadIndex` is replaced here by "ok" or "out-of-sync";
            // anything other than "ok" asks for a rebuild.
            inventory.IndexRebuildNeeded = !string.Equals(inventory.IndexStatus, "ok", StringComparison.Ordinal);
            return inventory;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets `Reason` and returns. The order
        /// is: no original expected, bad path, missing file, unsafe path, missing identity, size
        /// mismatch, digest skipped, hash mismatch. `Verified` is set only when size and SHA-256
        /// both match the record.
        /// </summary>
        internal VoiceBackupStatus InspectBackup(VoiceRecoveryRecord record, bool computeDigest)
        {
            VoiceBackupStatus status = new VoiceBackupStatus();
            status.Expected = record.HadOriginal;
            if (!record.HadOriginal)
            {
                status.Reason = "no-original-by-design";
                return status;
            }
            string backupPath;
            try
            {
                // Uses the record's `BackupRelPath` when it has one, and otherwise the file's own
                // relative path.
                backupPath = this.Paths.BackupPathFor(record.BackupRelPath ?? record.RelativePath);
            }
            catch (InvalidDataException ex)
            {
                status.Reason = "backup-path-invalid:" + ex.Message;
                return status;
            }
            if (!File.Exists(backupPath))
            {
                status.Reason = "backup-missing";
                return status;
            }
            // `Present` is set before the remaining checks, so a later failure still reports that
            // a backup file exists.
            status.Present = true;
            try
            {
                // A reparse point on the way to the backup throws `InvalidDataException`, which
                // the last catch turns into "backup-unsafe-path".
                VoiceRelativePathRules.EnsureNoReparse(this.Paths.BackupRoot, backupPath, "$backup");
                FileInfo info = new FileInfo(backupPath);
                status.Bytes = info.Length;
                if (computeDigest)
                {
                    // The digest is computed before the identity checks, so `Sha256` is filled in
                    // even when a later size or hash comparison fails.
                    status.Sha256 = VoiceFileDigest.Sha256Of(backupPath);
                }
                if (!record.HasOriginalIdentity)
                {
                    status.Reason = "original-identity-missing";
                    return status;
                }
                if (info.Length != record.OriginalBytes)
                {
                    status.Reason = "backup-bytes-mismatch";
                    return status;
                }
                // Without a digest, a matching size is as far as the check goes; `Verified` stays
                // false and the reason records that only bytes were compared.
                if (!computeDigest)
                {
                    status.Reason = "bytes-only";
                    return status;
                }
                if (!string.Equals(status.Sha256, record.OriginalSha256, StringComparison.Ordinal))
                {
                    status.Reason = "backup-sha-mismatch";
                    return status;
                }
                status.Verified = true;
                return status;
            }
            catch (IOException)
            {
                status.Reason = "backup-io-error";
                return status;
            }
            catch (UnauthorizedAccessException)
            {
                status.Reason = "backup-access-denied";
                return status;
            }
            catch (InvalidDataException)
            {
                status.Reason = "backup-unsafe-path";
                return status;
            }
        }

        /// <summary>
        /// Creates the state and backup roots ahead of any record or index write. `CreateDirectory`
        /// does nothing when a directory already exists.
        /// </summary>
        internal void EnsureWritable()
        {
            this.RequireWrites();
            Directory.CreateDirectory(this.Paths.StateRoot);
            Directory.CreateDirectory(this.Paths.BackupRoot);
        }

        internal void WriteRecord(VoiceRecoveryRecord record)
        {
            this.RequireWrites();
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }
            // The sidecar location comes from the record's own `RelativePath`; this is what lets
            // `ParseRecord` later reject a sidecar whose declared path differs from where it sits.
            string path = this.Paths.SidecarPathFor(record.RelativePath);
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            // UTF-8 without a byte-order mark, so the file holds only the JSON text and its length
            // is what `ReadSidecarInto` measures against `MaximumSidecarBytes`.
            byte[] bytes = new UTF8Encoding(false).GetBytes(SerializeRecord(record));
            AtomicWriteBytes(path, bytes);
        }

        /// <summary>
        /// Rebuilds the whole index from the given entries in one atomic write. Damaged entries and
        /// entries without a parsed record are left out, so the index lists only records that
        /// passed `ParseRecord`.
        /// </summary>
        internal void SaveIndex(List<VoiceRecoveryEntry> entries)
        {
            this.RequireWrites();
            Directory.CreateDirectory(this.Paths.StateRoot);
            StringBuilder builder = new StringBuilder();
            // The index envelope carries schema version 1, while each embedded record is full
            // sidecar text with version 2. On reading, `ReadIndex` only checks that the envelope
            // key is present and sends each record through `ParseRecord`.
            builder.Append("{\"schemaVersion\":1")
                .Append(",\"clientRoot\":").Append(VoiceJsonText.Quote(this.Paths.ClientRoot))
                .Append(",\"entries\":[");
            bool first = true;
            for (int i = 0; i < entries.Count; i++)
            {
                VoiceRecoveryEntry entry = entries[i];
                if (entry.Damaged || entry.Record == null)
                {
                    continue;
                }
                if (!first)
                {
                    builder.Append(',');
                }
                first = false;
                builder.Append(SerializeRecord(entry.Record));
            }
            builder.Append("]}");
            byte[] bytes = new UTF8Encoding(false).GetBytes(builder.ToString());
            // The atomic write means a reader sees either the previous index or the complete new
            // one.
            AtomicWriteBytes(this.Paths.IndexPath, bytes);
        }

        /// <summary>
        /// Removes only the sidecar metadata; a missing sidecar is not an error, and no backup file
        /// is touched here.
        /// </summary>
        internal void DeleteRecord(string relativePath)
        {
            this.RequireWrites();
            string sidecar = this.Paths.SidecarPathFor(relativePath);
            if (File.Exists(sidecar))
            {
                File.Delete(sidecar);
            }
        }

        /// <summary>
        /// The Chinese message states that a read-only scan must not write recovery metadata.
        /// </summary>
        private void RequireWrites()
        {
            if (!this.allowWrites)
            {
                throw new InvalidOperationException(
                    "只读扫描不得写入恢复元数据：扫描发现文件不等于接管文件");
            }
        }

        private void ReadSidecarInto(VoiceRecoveryEntry entry)
        {
            try
            {
                // Refuses to read through a reparse point under the backup root; the resulting
                // `InvalidDataException` is mapped to a "sidecar-invalid" reason below.
                VoiceRelativePathRules.EnsureNoReparse(this.Paths.BackupRoot, entry.SidecarPath, "$sidecar");
                byte[] bytes;
                using (FileStream stream = new FileStream(entry.SidecarPath, FileMode.Open,
                    FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                {
                    // Sizes are checked on the open stream before any buffer is allocated, so an
                    // oversized file never causes a large allocation.
                    if (stream.Length <= 0 || stream.Length > MaximumSidecarBytes)
                    {
                        entry.Damaged = true;
                        entry.DamageReason = "sidecar-size-invalid";
                        return;
                    }
                    bytes = new byte[stream.Length];
                    int filled = 0;
                    // `Read` may return fewer bytes than asked for, so this loops until the buffer
                    // is full or the stream reports end of data.
                    while (filled < bytes.Length)
                    {
                        int read = stream.Read(bytes, filled, bytes.Length - filled);
                        if (read <= 0)
                        {
                            break;
                        }
                        filled += read;
                    }
                    // A file that shrank between the length check and the read leaves the buffer
                    // short and is reported as truncated rather than parsed.
                    if (filled != bytes.Length)
                    {
                        entry.Damaged = true;
                        entry.DamageReason = "sidecar-truncated";
                        return;
                    }
                }
                // The entry's relative path becomes the expected location, so a sidecar copied or
                // moved to another path fails to parse.
                entry.Record = ParseRecord(bytes, entry.RelativePath);
            }
            catch (InvalidDataException ex)
            {
                entry.Damaged = true;
                entry.DamageReason = "sidecar-invalid:" + Compact(ex.Message);
            }
            catch (IOException)
            {
                entry.Damaged = true;
                entry.DamageReason = "sidecar-io-error";
            }
            catch (UnauthorizedAccessException)
            {
                entry.Damaged = true;
                entry.DamageReason = "sidecar-access-denied";
            }
            catch (DecoderFallbackException)
            {
                entry.Damaged = true;
                entry.DamageReason = "sidecar-not-utf8";
            }
        }

        /// <summary>
        /// Decodes one record strictly. The key set must match exactly, each field must have the
        /// right JSON type, and the cross-field rules between `hadOriginal`, phase, identity,
        /// last-written and pending fields must hold; any breach throws `InvalidDataException`.
        /// </summary>
        private static VoiceRecoveryRecord ParseRecord(byte[] bytes, string expectedRelativePath)
        {
            object parsed = StrictJsonParser.ParseUtf8(bytes, MaximumSidecarBytes);
            Dictionary<string, object> root = parsed as Dictionary<string, object>;
            if (root == null)
            {
                throw new InvalidDataException("sidecar 必须是对象");
            }
            // Every one of these thirteen keys must be present (null is allowed where the field is
            // optional), and no other key may appear.
            string[] required = { "schemaVersion", "relativePath", "phase", "hadOriginal",
                "originalBytes", "originalSha256", "backupRelPath",
                "lastWrittenBytes", "lastWrittenSha256",
                "pendingWriteBytes", "pendingWriteSha256",
                "capturedAtUtc", "updatedAtUtc" };
            HashSet<string> known = new HashSet<string>(required, StringComparer.Ordinal);
            int i;
            for (i = 0; i < required.Length; i++)
            {
                if (!root.ContainsKey(required[i]))
                {
                    throw new InvalidDataException("sidecar 缺少键 " + required[i]);
                }
            }
            foreach (string key in root.Keys)
            {
                if (!known.Contains(key))
                {
                    throw new InvalidDataException("sidecar 包含未知键 " + key);
                }
            }
            VoiceRecoveryRecord record = new VoiceRecoveryRecord();
            // The raw number text must be exactly "2", so only schema version 2 is accepted, and
            // forms such as "2.0" fail as well.
            JsonNumber schema = root["schemaVersion"] as JsonNumber;
            if (schema == null || !schema.IsInteger ||
                !string.Equals(schema.Raw, 2.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                throw new InvalidDataException("sidecar schemaVersion 不受支持");
            }
            string relative = root["relativePath"] as string;
            if (relative == null)
            {
                throw new InvalidDataException("relativePath 必须是字符串");
            }
            // `expectedRelativePath` is null only when `ReadIndex` parses index entries, which
            // have no file location to match.
            record.RelativePath = VoiceRelativePathRules.Validate(relative, "$sidecar.relativePath");
            if (expectedRelativePath != null &&
                !string.Equals(record.RelativePath, expectedRelativePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("sidecar 声明的 relativePath 与所在位置不一致");
            }
            string phase = root["phase"] as string;
            // Phase names match ordinally, so any difference in case is rejected as an invalid
            // phase.
            if (string.Equals(phase, "BackupPending", StringComparison.Ordinal))
            {
                record.Phase = VoiceRecoveryPhase.BackupPending;
            }
            else if (string.Equals(phase, "BackupCommitted", StringComparison.Ordinal))
            {
                record.Phase = VoiceRecoveryPhase.BackupCommitted;
            }
            else if (string.Equals(phase, "IntentNoOriginal", StringComparison.Ordinal))
            {
                record.Phase = VoiceRecoveryPhase.IntentNoOriginal;
            }
            else if (string.Equals(phase, "Managed", StringComparison.Ordinal))
            {
                record.Phase = VoiceRecoveryPhase.Managed;
            }
            else
            {
                throw new InvalidDataException("sidecar phase 无效");
            }
            // Must be a JSON boolean; a string such as "true" is rejected.
            object hadOriginal = root["hadOriginal"];
            if (!(hadOriginal is bool))
            {
                throw new InvalidDataException("hadOriginal 必须是布尔值");
            }
            record.HadOriginal = (bool)hadOriginal;
            // Optional numeric fields come back as -1 for null, and optional hash and path fields
            // as null.
            record.OriginalBytes = OptionalLong(root, "originalBytes");
            record.OriginalSha256 = OptionalSha(root, "originalSha256");
            record.BackupRelPath = OptionalString(root, "backupRelPath");
            record.LastWrittenBytes = OptionalLong(root, "lastWrittenBytes");
            record.LastWrittenSha256 = OptionalSha(root, "lastWrittenSha256");
            record.PendingWriteBytes = OptionalLong(root, "pendingWriteBytes");
            record.PendingWriteSha256 = OptionalSha(root, "pendingWriteSha256");
            record.CapturedAtUtc = RequiredTimestamp(root, "capturedAtUtc");
            record.UpdatedAtUtc = RequiredTimestamp(root, "updatedAtUtc");
            // A backup path is validated with the same rules as the file path, so it cannot point
            // outside the backup tree.
            if (record.BackupRelPath != null)
            {
                record.BackupRelPath = VoiceRelativePathRules.Validate(record.BackupRelPath, "$sidecar.backupRelPath");
            }
            // With an original, `IntentNoOriginal` is contradictory, and every phase except
            // `BackupPending` must already carry the original identity and backup path.
            // `BackupPending` may still lack them.
            if (record.HadOriginal)
            {
                if (record.Phase == VoiceRecoveryPhase.IntentNoOriginal)
                {
                    throw new InvalidDataException("IntentNoOriginal 不得声明 hadOriginal=true");
                }
                if (record.Phase != VoiceRecoveryPhase.BackupPending &&
                    (!record.HasOriginalIdentity || record.BackupRelPath == null))
                {
                    throw new InvalidDataException("hadOriginal=true 时必须记录 original* 与 backupRelPath");
                }
            }
            else
            {
                // Without an original, the two backup phases are contradictory, and no identity or
                // backup path may be set.
                if (record.Phase == VoiceRecoveryPhase.BackupPending ||
                    record.Phase == VoiceRecoveryPhase.BackupCommitted)
                {
                    throw new InvalidDataException("备份相位要求 hadOriginal=true");
                }
                if (record.HasOriginalIdentity || record.BackupRelPath != null)
                {
                    throw new InvalidDataException("hadOriginal=false 时 original* 必须为 null");
                }
            }
            if (record.Phase == VoiceRecoveryPhase.Managed && !record.HasLastWritten)
            {
                throw new InvalidDataException("Managed 必须记录 lastWritten*");
            }
            // A pending write is either fully described or absent. For example,
            // `pendingWriteBytes` 10 with a null hash throws.
            bool hasPendingBytes = record.PendingWriteBytes >= 0L;
            if (hasPendingBytes != (record.PendingWriteSha256 != null))
            {
                throw new InvalidDataException("pendingWrite* 必须成对出现或同时为 null");
            }
            return record;
        }

        /// <summary>
        /// Returns -1 for JSON null. Only integers from zero up that fit in a long are accepted, so
        /// the zero SerializeRecord writes for an empty file reads back. Negatives, signs, fractions
        /// and exponents all throw.
        /// </summary>
        private static long OptionalLong(Dictionary<string, object> root, string key)
        {
            object value = root[key];
            if (value == null)
            {
                return -1L;
            }
            JsonNumber number = value as JsonNumber;
            long parsed;
            // `NumberStyles.None` rejects signs and surrounding whitespace, and a value too large
            // for a long makes `TryParse` fail, which also throws.
            if (number == null || !number.IsInteger ||
                !long.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < 0L)
            {
                throw new InvalidDataException(key + " 必须是非负整数或 null");
            }
            return parsed;
        }

        /// <summary>
        /// Accepts only 64 uppercase hexadecimal characters, the same form
        /// `VoiceFileDigest.Sha256Of` produces; lowercase hex is rejected so that string
        /// comparisons against computed digests stay ordinal.
        /// </summary>
        private static string OptionalSha(Dictionary<string, object> root, string key)
        {
            object value = root[key];
            if (value == null)
            {
                return null;
            }
            string text = value as string;
            if (text == null || text.Length != 64)
            {
                throw new InvalidDataException(key + " 必须是 SHA-256 或 null");
            }
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if ((c < '0' || c > '9') && (c < 'A' || c > 'F'))
                {
                    throw new InvalidDataException(key + " 必须是大写十六进制");
                }
            }
            return text;
        }

        /// <summary>
        /// Type-checks only; any path meaning is validated later by the caller.
        /// </summary>
        private static string OptionalString(Dictionary<string, object> root, string key)
        {
            object value = root[key];
            if (value == null)
            {
                return null;
            }
            string text = value as string;
            if (text == null)
            {
                throw new InvalidDataException(key + " 必须是字符串或 null");
            }
            return text;
        }

        /// <summary>
        /// Requires the exact form `yyyy-MM-ddTHH:mm:ssZ` and returns the original text rather than
        /// the parsed value, so re-serializing reproduces the same characters.
        /// </summary>
        private static string RequiredTimestamp(Dictionary<string, object> root, string key)
        {
            string text = root[key] as string;
            DateTime parsed;
            if (text == null || !DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                throw new InvalidDataException(key + " 必须是秒精度 UTC 时间");
            }
            return text;
        }

        /// <summary>
        /// Writes the keys in a fixed order with culture-invariant numbers. Negative byte counts
        /// become null, the inverse of `OptionalLong`'s -1, so a parsed record serializes back to
        /// the same text. `SameAsSidecars` depends on this to compare records as strings.
        /// </summary>
        internal static string SerializeRecord(VoiceRecoveryRecord record)
        {
            StringBuilder builder = new StringBuilder(512);
            builder.Append("{\"schemaVersion\":").Append(2);
            builder.Append(",\"relativePath\":").Append(VoiceJsonText.Quote(record.RelativePath));
            builder.Append(",\"phase\":").Append(VoiceJsonText.Quote(record.Phase.ToString()));
            builder.Append(",\"hadOriginal\":").Append(record.HadOriginal ? "true" : "false");
            builder.Append(",\"originalBytes\":").Append(record.OriginalBytes >= 0L ?
                record.OriginalBytes.ToString(CultureInfo.InvariantCulture) : "null");
            builder.Append(",\"originalSha256\":").Append(VoiceJsonText.QuoteOrNull(record.OriginalSha256));
            builder.Append(",\"backupRelPath\":").Append(VoiceJsonText.QuoteOrNull(record.BackupRelPath));
            builder.Append(",\"lastWrittenBytes\":").Append(record.LastWrittenBytes >= 0L ?
                record.LastWrittenBytes.ToString(CultureInfo.InvariantCulture) : "null");
            builder.Append(",\"lastWrittenSha256\":").Append(VoiceJsonText.QuoteOrNull(record.LastWrittenSha256));
            builder.Append(",\"pendingWriteBytes\":").Append(record.PendingWriteBytes >= 0L ?
                record.PendingWriteBytes.ToString(CultureInfo.InvariantCulture) : "null");
            builder.Append(",\"pendingWriteSha256\":").Append(VoiceJsonText.QuoteOrNull(record.PendingWriteSha256));
            builder.Append(",\"capturedAtUtc\":").Append(VoiceJsonText.Quote(record.CapturedAtUtc));
            builder.Append(",\"updatedAtUtc\":").Append(VoiceJsonText.Quote(record.UpdatedAtUtc));
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Returns null together with a status of "missing", "corrupt" or "client-mismatch", or the
        /// parsed records with "loaded". Any unreadable entry marks the whole index corrupt rather
        /// than dropping that entry.
        /// </summary>
        private List<VoiceRecoveryRecord> ReadIndex(out string status)
        {
            status = "missing";
            if (!File.Exists(this.Paths.IndexPath))
            {
                return null;
            }
            try
            {
                byte[] bytes = File.ReadAllBytes(this.Paths.IndexPath);
                if (bytes.Length == 0 || bytes.Length > MaximumIndexBytes)
                {
                    status = "corrupt";
                    return null;
                }
                object parsed = StrictJsonParser.ParseUtf8(bytes, MaximumIndexBytes);
                Dictionary<string, object> root = parsed as Dictionary<string, object>;
                if (root == null || !root.ContainsKey("schemaVersion") || !root.ContainsKey("clientRoot") ||
                    !root.ContainsKey("entries"))
                {
                    status = "corrupt";
                    return null;
                }
                string storedRoot = root["clientRoot"] as string;
                // Trailing separators on the stored root are trimmed before a case-insensitive
                // comparison, so `C:\Game\` still matches `C:\Game`.
                if (storedRoot == null || !string.Equals(
                    storedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    this.Paths.ClientRoot, StringComparison.OrdinalIgnoreCase))
                {
                    // A different client wrote this index; never reuse it.
                    status = "client-mismatch";
                    return null;
                }
                List<object> entries = root["entries"] as List<object>;
                if (entries == null)
                {
                    status = "corrupt";
                    return null;
                }
                List<VoiceRecoveryRecord> result = new List<VoiceRecoveryRecord>(entries.Count);
                int i;
                for (i = 0; i < entries.Count; i++)
                {
                    Dictionary<string, object> item = entries[i] as Dictionary<string, object>;
                    if (item == null)
                    {
                        status = "corrupt";
                        return null;
                    }
                    // Each entry is turned back into JSON text and then goes through the same
                    // strict `ParseRecord` as a sidecar file, so both sources obey one set of
                    // rules.
                    byte[] raw = new UTF8Encoding(false).GetBytes(VoiceJsonText.Reserialize(item));
                    VoiceRecoveryRecord record = ParseRecord(raw, null);
                    result.Add(record);
                }
                status = "loaded";
                return result;
            }
            catch (InvalidDataException)
            {
                status = "corrupt";
                return null;
            }
            catch (IOException)
            {
                status = "corrupt";
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                status = "corrupt";
                return null;
            }
            catch (DecoderFallbackException)
            {
                status = "corrupt";
                return null;
            }
        }

        /// <summary>
        /// The index counts as synchronized when it has as many records as there are healthy
        /// sidecars, and each indexed record serializes to exactly the same text as the sidecar at
        /// that path.
        /// </summary>
        private static bool SameAsSidecars(List<VoiceRecoveryRecord> indexed, List<VoiceRecoveryEntry> entries)
        {
            Dictionary<string, VoiceRecoveryRecord> byPath = new Dictionary<string, VoiceRecoveryRecord>(StringComparer.OrdinalIgnoreCase);
            int i;
            for (i = 0; i < entries.Count; i++)
            {
                VoiceRecoveryEntry entry = entries[i];
                if (!entry.Damaged && entry.Record != null)
                {
                    // Paths that differ only in case map to one key, and the later entry wins.
                    byPath[entry.RelativePath] = entry.Record;
                }
            }
            // Differing counts already mean the index and sidecars disagree, without comparing any
            // content.
            if (indexed.Count != byPath.Count)
            {
                return false;
            }
            for (i = 0; i < indexed.Count; i++)
            {
                VoiceRecoveryRecord rec = indexed[i];
                VoiceRecoveryRecord sidecar;
                if (!byPath.TryGetValue(rec.RelativePath, out sidecar))
                {
                    return false;
                }
                // Comparing serialized text catches a difference in any field, including
                // timestamps and pending-write data.
                if (!string.Equals(SerializeRecord(rec), SerializeRecord(sidecar), StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the bytes to a uniquely named temporary file, flushes them through to disk, then
        /// swaps that file in, so the target holds either its old or its new full content.
        /// </summary>
        internal static void AtomicWriteBytes(string path, byte[] bytes)
        {
            // A new GUID in the temporary name keeps concurrent writers to the same path from
            // colliding.
            string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                // `CreateNew` fails rather than overwriting an existing file, and `WriteThrough`
                // together with `Flush(true)` pushes the data to the disk before the swap.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    string backup = path + ".old." + Guid.NewGuid().ToString("N");
                    // `File.Replace` swaps the new file in over the existing target and keeps the
                    // old content under the `.old` name, which is deleted once the swap succeeds.
                    File.Replace(temp, path, backup, false);
                    if (File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                }
                else
                {
                    // With no existing target, a plain move places the new file.
                    File.Move(temp, path);
                }
            }
            finally
            {
                // Removes the temporary file if the write or swap failed before it was consumed.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }

        /// <summary>
        /// Turns line breaks into spaces so exception text can be embedded in a single-line damage
        /// reason.
        /// </summary>
        private static string Compact(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            return value.Replace('\r', ' ').Replace('\n', ' ');
        }

    }

    /// <summary>
    /// Hashes a whole file and returns 64 uppercase hex characters, the form `OptionalSha` accepts
    /// and `InspectBackup` compares ordinally.
    /// </summary>
    internal static class VoiceFileDigest
    {
        /// <summary>
        /// A 1 MiB (1048576-byte) stream buffer for sequential reads of large audio files.
        /// </summary>
        private const int BufferSize = 1 << 20;

        internal static string Sha256Of(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                BufferSize, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(64);
                int i;
                for (i = 0; i < hash.Length; i++)
                {
                    // "X2" gives two uppercase digits per byte, so 32 hash bytes become 64
                    // characters.
                    builder.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }
    }

    internal static class VoiceJsonText
    {
        internal static string Quote(string value)
        {
            StringBuilder builder = new StringBuilder((value == null ? 0 : value.Length) + 2);
            builder.Append('"');
            if (value != null)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    char ch = value[i];
                    if (ch == '"' || ch == '\\')
                    {
                        builder.Append('\\').Append(ch);
                    }
                    else if (ch == '\n')
                    {
                        builder.Append("\\n");
                    }
                    else if (ch == '\r')
                    {
                        builder.Append("\\r");
                    }
                    else if (ch == '\t')
                    {
                        builder.Append("\\t");
                    }
                    else if (ch < ' ')
                    {
                        builder.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(ch);
                    }
                }
            }
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Writes the JSON literal `null` for a null input, which the `Optional*` readers turn back
        /// into null.
        /// </summary>
        internal static string QuoteOrNull(string value)
        {
            return value == null ? "null" : Quote(value);
        }

        /// <summary>
        /// Handles only flat objects whose values are null, boolean, number or string; a nested
        /// object or array throws, which `ReadIndex` reports as a corrupt index. Key order follows
        /// the dictionary and does not matter, since `ParseRecord` looks keys up by name.
        /// </summary>
        internal static string Reserialize(Dictionary<string, object> value)
        {
            // Only reached for index entries; sidecars are parsed directly.
            StringBuilder builder = new StringBuilder();
            builder.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, object> pair in value)
            {
                if (!first)
                {
                    builder.Append(',');
                }
                first = false;
                builder.Append(Quote(pair.Key)).Append(':');
                object entry = pair.Value;
                if (entry == null)
                {
                    builder.Append("null");
                }
                else if (entry is bool)
                {
                    builder.Append((bool)entry ? "true" : "false");
                }
                else if (entry is JsonNumber)
                {
                    // The raw number text is copied unchanged, so the schema check in
                    // `ParseRecord` sees exactly what the index contained.
                    builder.Append(((JsonNumber)entry).Raw);
                }
                else if (entry is string)
                {
                    builder.Append(Quote((string)entry));
                }
                else
                {
                    throw new InvalidDataException("索引条目包含不支持的值类型");
                }
            }
            builder.Append('}');
            return builder.ToString();
        }
    }
}
