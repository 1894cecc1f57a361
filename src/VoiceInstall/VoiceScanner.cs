/*
 * Builds a report on a voice-pack install without touching the files it inspects. It compares each
 * manifest file and retired file with the recovery store's records and with the live file on disk,
 * and sorts each into the download, update, retire, up-to-date or conflict list. It also projects
 * what a restore would do for every recorded entry. Scan loads the inventory, the journal status
 * and, in Fast mode, a hash cache, then runs the classify and project passes. All passes share one
 * per-scan memo of live file state and hashes, so a path seen in several passes is statted and
 * hashed at most once. Fresh or cache-confirmed hashes are collected into a new cache, which is
 * saved at the end when the policy allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// Holds per-scan state in liveStates, which Scan resets at its start, so the other private
    /// methods give correct results only when called from inside Scan.
    /// </summary>
    sealed class VoiceScanner
    {
        /// <summary>
        /// Supplies the recovery inventory, path layout, backup inspection and index saving; the
        /// constructor requires it.
        /// </summary>
        readonly VoiceRecoveryStore store;
        /// <summary>
        /// May be null; Scan then skips the journal and leaves the journal fields of the result
        /// unset.
        /// </summary>
        readonly VoiceRecoveryJournal journal;

        internal VoiceScanner(VoiceRecoveryStore storeValue, VoiceRecoveryJournal journalValue)
        {
            if (storeValue == null) throw new ArgumentNullException("storeValue");
            store = storeValue;
            journal = journalValue;
        }

        /// <summary>
        /// A null manifest still yields a restore projection for every recorded entry, but no
        /// download, update or retire items. A null options object falls back to defaults.
        /// </summary>
        internal VoiceScanResult Scan(VoiceManifestV2 manifest, VoiceScanOptions options)
        {
            if (options == null) options = new VoiceScanOptions();
            // Starts every scan with an empty memo, so live state read by an earlier scan is never
            // reused.
            liveStates = new Dictionary<string, LiveState>(StringComparer.OrdinalIgnoreCase);
            VoiceScanResult result = new VoiceScanResult();
            result.RequestedMode = options.Mode;
            result.ManifestAvailable = manifest != null;
            if (manifest != null)
            {
                result.ManifestVersion = manifest.Version;
                result.ManifestOrdinal = manifest.Ordinal;
                result.ManifestFileCount = manifest.FileCount;
                result.ManifestTotalBytes = manifest.TotalBytes;
                // SpecifyKind labels NowUtc as UTC whatever its Kind, without shifting the clock
                // value; Stamp does the same, so both uses read the same instant.
                result.ManifestStale = manifest.IsStale(new DateTimeOffset(DateTime.SpecifyKind(options.NowUtc, DateTimeKind.Utc)));
            }

            VoiceRecoveryInventory inventory = store.Load();
            result.IndexStatus = inventory.IndexStatus;
            result.IndexRebuildNeeded = inventory.IndexRebuildNeeded;
            result.DamagedSidecarCount = inventory.DamagedCount;
            // Keys compare without regard to case, matching liveStates and seenManaged, so paths
            // differing only in case map to one entry.
            Dictionary<string, VoiceRecoveryEntry> entryMap = new Dictionary<string, VoiceRecoveryEntry>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < inventory.Entries.Count; index++)
            {
                VoiceRecoveryEntry entry = inventory.Entries[index];
                // Entries without a path cannot be matched or projected, so they are dropped here.
                // A repeated path keeps the later entry.
                if (entry.RelativePath == null) continue;
                entryMap[entry.RelativePath] = entry;
                // Damaged entries stay in the map, so they still become conflicts later, but they
                // are not counted as managed.
                if (!entry.Damaged) result.ManagedCount++;
            }

            string journalStatus;
            VoiceJournalRecord journalRecord;
            if (journal != null)
            {
                journalRecord = journal.Read(out journalStatus);
                result.JournalStatus = journalStatus;
                if (journalRecord != null)
                {
                    result.JournalRelativePath = journalRecord.RelativePath;
                    result.JournalStep = journalRecord.Step.ToString();
                }
                else if (string.Equals(journalStatus, "corrupt", StringComparison.Ordinal))
                {
                    // Only a corrupt journal adds a warning; other statuses without a record are
                    // just reported through JournalStatus.
                    result.Warnings.Add("journal-corrupt-discarded");
                }
            }

            string cacheStatus;
            VoiceScanCache cache = null;
            if (options.Mode == VoiceScanMode.Fast)
            {
                // The cache is looked up for the manifest's version, or for a null version when
                // there is no manifest.
                cache = VoiceScanCache.Load(store.Paths, manifest == null ? null : manifest.Version, out cacheStatus);
                result.CacheStatus = cacheStatus;
            }
            else
            {
                result.CacheStatus = "not-consulted-verify";
            }
            result.CacheUsed = cache != null;
            // Fast is effective only when it was asked for and a cache loaded. Otherwise every
            // hash is computed from file content.
            result.EffectiveMode = options.Mode == VoiceScanMode.Fast && cache != null ? VoiceScanMode.Fast : VoiceScanMode.Verify;

            // Collects every hash confirmed in this scan, whether from the old cache or freshly
            // computed, so a saved cache holds only entries checked now.
            VoiceScanCache refreshed = new VoiceScanCache();
            HashSet<string> seenManaged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (manifest != null)
            {
                for (int index = 0; index < manifest.Files.Count; index++)
                {
                    VoiceManifestFileV2 file = manifest.Files[index];
                    // Records every manifest path, current or retired, so recorded entries outside
                    // the manifest can be counted afterwards.
                    seenManaged.Add(file.RelativePath);
                    VoiceRecoveryEntry entry;
                    entryMap.TryGetValue(file.RelativePath, out entry);
                    VoiceScanItem item = ClassifyManaged(file, entry, cache, refreshed, options, result);
                    Place(result, item);
                }
                for (int index = 0; index < manifest.RetiredFiles.Count; index++)
                {
                    VoiceRetiredFileV2 retired = manifest.RetiredFiles[index];
                    seenManaged.Add(retired.RelativePath);
                    VoiceRecoveryEntry entry;
                    entryMap.TryGetValue(retired.RelativePath, out entry);
                    VoiceScanItem item = ClassifyRetired(retired, entry, cache, refreshed, options, result);
                    // ClassifyRetired returns null for a retired path with no recorded entry, and
                    // such paths are left out of all lists.
                    if (item != null) Place(result, item);
                }
                foreach (KeyValuePair<string, VoiceRecoveryEntry> pair in entryMap)
                {
                    if (seenManaged.Contains(pair.Key)) continue;
                    // Counts recorded entries the manifest does not name at all; they still get a
                    // restore projection below.
                    if (manifest != null) result.ManagedOutsideManifestCount++;
                }
            }

            // Runs after classification, so ProjectRestore reuses the memoized live state and
            // hashes of paths already seen.
            foreach (KeyValuePair<string, VoiceRecoveryEntry> pair in entryMap)
            {
                result.RestoreProjection.Add(ProjectRestore(pair.Value, cache, refreshed, options, result));
            }
            // Sorting by path, ignoring case, gives a stable order that does not depend on
            // dictionary enumeration.
            result.RestoreProjection.Sort(delegate(VoiceRestoreProjectionItem left, VoiceRestoreProjectionItem right)
            {
                return string.Compare(left.RelativePath, right.RelativePath, StringComparison.OrdinalIgnoreCase);
            });

            if (options.CachePolicy == VoiceCachePolicy.ReadWrite && refreshed.Count > 0)
            {
                // With no manifest the cache is saved under an empty version string instead of
                // null.
                result.CacheSaved = refreshed.TrySave(store.Paths, manifest == null ? string.Empty : manifest.Version);
                if (!result.CacheSaved) result.Warnings.Add("scan-cache-save-failed");
            }

            // The index is rewritten only when the inventory reported it as needing it and the
            // policy allows. IO and access failures become a warning, and other exceptions
            // propagate.
            if (options.MetadataPolicy == VoiceMetadataPolicy.MaintainIndex && inventory.IndexRebuildNeeded)
            {
                try
                {
                    store.SaveIndex(inventory.Entries);
                    result.IndexRebuilt = true;
                    result.IndexStatus = "rebuilt";
                }
                catch (IOException)
                {
                    result.Warnings.Add("recovery-index-save-failed");
                }
                catch (UnauthorizedAccessException)
                {
                    result.Warnings.Add("recovery-index-save-failed");
                }
            }

            result.OwnershipWritesPerformed = false;
            return result;
        }

        // --- per-file classification -------------------------------------

        VoiceScanItem ClassifyManaged(VoiceManifestFileV2 file, VoiceRecoveryEntry entry, VoiceScanCache cache, VoiceScanCache refreshed, VoiceScanOptions options, VoiceScanResult result)
        {
            // Fills the item step by step; each early return leaves the later fields such as
            // hashes and phase unset.
            VoiceScanItem item = new VoiceScanItem();
            item.RelativePath = file.RelativePath;
            item.TargetBytes = file.Bytes;
            item.Managed = entry != null && !entry.Damaged;
            // A damaged sidecar is a conflict decided before any disk access, using the stored
            // damage reason when there is one.
            if (entry != null && entry.Damaged)
            {
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = entry.DamageReason ?? "sidecar-damaged";
                return item;
            }

            // An unsafe path or a failed stat makes the item a conflict carrying that reason code.
            LiveState live = ReadLive(file.RelativePath, cache, refreshed, options, result);
            if (live.Unsafe != null)
            {
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = live.Unsafe;
                return item;
            }
            item.LiveExists = live.Exists;
            item.LiveBytes = live.Bytes;

            VoiceRecoveryRecord record = entry == null ? null : entry.Record;
            // Also taken when an undamaged entry exists but has no record.
            if (record == null)
            {
                // No journaled record: nothing managed by this package yet.
                if (!live.Exists)
                {
                    item.Disposition = VoiceScanDisposition.ToDownload;
                    item.Reason = "not-installed";
                    return item;
                }
                // An existing file with no record has not been backed up, so the first overwrite
                // must back it up.
                item.FirstOverwriteBackupNeeded = true;
                string shaNoRecord = EnsureSha(live, cache, refreshed, options, result);
                item.LiveSha256 = shaNoRecord;
                item.Hashed = live.Hashed;
                item.CacheHit = live.CacheHit;
                // EnsureSha returns null if hashing fails; the comparison then fails, and the file
                // is classed as differing, unless the manifest hash itself is null.
                if (string.Equals(shaNoRecord, file.Sha256, StringComparison.Ordinal))
                {
                    item.Disposition = VoiceScanDisposition.UpToDate;
                    item.Reason = "content-matches-not-yet-managed";
                }
                else
                {
                    item.Disposition = VoiceScanDisposition.ToUpdate;
                    item.Reason = "unmanaged-content-differs";
                }
                return item;
            }

            item.Phase = record.Phase.ToString();
            // A missing live file is passed to the policy as absent with a null hash.
            string liveShaLocal = live.Exists ? EnsureSha(live, cache, refreshed, options, result) : null;
            item.LiveSha256 = liveShaLocal;
            item.Hashed = live.Hashed;
            item.CacheHit = live.CacheHit;
            VoiceConvergence convergence = VoiceConvergencePolicy.Resolve(record, live.Exists, liveShaLocal, BackupStatusFor(record, live.Exists), Stamp(options));
            item.ConvergenceKind = convergence.Kind.ToString();
            item.ConvergenceReason = convergence.Reason;
            // Only counted here; the scan does not persist any convergence result.
            if (convergence.NeedsPersist) result.PendingConvergenceCount++;

            switch (convergence.Kind)
            {
                // Each kind below returns at once with the policy's reason; only the default kinds
                // compare hashes against the manifest.
                case VoiceConvergenceKind.Conflict:
                    item.Disposition = VoiceScanDisposition.Conflict;
                    item.Reason = convergence.Reason;
                    return item;
                case VoiceConvergenceKind.BackupRedoRequired:
                case VoiceConvergenceKind.PromoteBackupCommitted:
                    item.Disposition = VoiceScanDisposition.ToUpdate;
                    item.Reason = convergence.Reason;
                    return item;
                case VoiceConvergenceKind.CommitNotPerformed:
                    // For an uncommitted write or a foreign change, a present live file needs an
                    // update and a missing one a download.
                    item.Disposition = live.Exists ? VoiceScanDisposition.ToUpdate : VoiceScanDisposition.ToDownload;
                    item.Reason = convergence.Reason;
                    return item;
                case VoiceConvergenceKind.ForeignChange:
                    item.Disposition = live.Exists ? VoiceScanDisposition.ToUpdate : VoiceScanDisposition.ToDownload;
                    item.Reason = convergence.Reason;
                    return item;
                default:
                    // The hash the record is deemed to have written, after applying this
                    // convergence, is what is compared with the manifest.
                    string effectiveSha = VoiceConvergencePolicy.EffectiveWrittenSha(record, convergence);
                    if (string.Equals(effectiveSha, file.Sha256, StringComparison.Ordinal))
                    {
                        item.Disposition = VoiceScanDisposition.UpToDate;
                        item.Reason = convergence.Kind == VoiceConvergenceKind.CommitObserved ? "commit-observed-record-managed" : "managed-current";
                    }
                    else
                    {
                        item.Disposition = VoiceScanDisposition.ToUpdate;
                        item.Reason = "managed-outdated";
                    }
                    return item;
            }
        }

        /// <summary>
        /// Retiring is considered only for paths this manager recorded, so a missing entry yields
        /// null and the caller places nothing.
        /// </summary>
        VoiceScanItem ClassifyRetired(VoiceRetiredFileV2 retired, VoiceRecoveryEntry entry, VoiceScanCache cache, VoiceScanCache refreshed, VoiceScanOptions options, VoiceScanResult result)
        {
            if (entry == null)
            {
                return null;
            }
            VoiceScanItem item = new VoiceScanItem();
            item.RelativePath = retired.RelativePath;
            item.Managed = !entry.Damaged;
            // A null record is treated like a damaged sidecar, as in ProjectRestore.
            if (entry.Damaged || entry.Record == null)
            {
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = entry.DamageReason ?? "sidecar-damaged";
                return item;
            }
            VoiceRecoveryRecord record = entry.Record;
            item.Phase = record.Phase.ToString();
            LiveState live = ReadLive(retired.RelativePath, cache, refreshed, options, result);
            if (live.Unsafe != null)
            {
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = live.Unsafe;
                return item;
            }
            item.LiveExists = live.Exists;
            item.LiveBytes = live.Bytes;
            string liveSha = live.Exists ? EnsureSha(live, cache, refreshed, options, result) : null;
            item.LiveSha256 = liveSha;
            item.Hashed = live.Hashed;
            item.CacheHit = live.CacheHit;
            VoiceConvergence convergence = VoiceConvergencePolicy.Resolve(record, live.Exists, liveSha, BackupStatusFor(record, live.Exists), Stamp(options));
            item.ConvergenceKind = convergence.Kind.ToString();
            item.ConvergenceReason = convergence.Reason;
            // The checks below use the record as adjusted by convergence, not the stored one.
            VoiceRecoveryRecord effectiveRecord = VoiceConvergencePolicy.EffectiveRecord(record, convergence);

            if (retired.Action == VoiceRetireAction.Delete && effectiveRecord.HadOriginal)
            {
                // Destructive folder deletion of a locally counted original
                // content file stays forbidden.
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = "retire-delete-refused-had-original";
                return item;
            }
            // Restoring an original requires that one existed before the first write; otherwise
            // the request cannot be honoured.
            if (retired.Action == VoiceRetireAction.RestoreOriginal && !effectiveRecord.HadOriginal)
            {
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = "retire-restore-original-without-original";
                return item;
            }
            // Reached only with either Delete and no original, or RestoreOriginal with an
            // original. An absent file already satisfies Delete, but it leaves RestoreOriginal
            // with nothing to swap back.
            if (!live.Exists)
            {
                if (retired.Action == VoiceRetireAction.Delete)
                {
                    item.Disposition = VoiceScanDisposition.ToRetire;
                    item.Reason = "retire-delete-already-absent";
                    return item;
                }
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = "retire-restore-original-live-missing";
                return item;
            }
            // Retiring needs a settled state, so every pending or disputed kind becomes a
            // conflict, with the policy reason kept after the prefix.
            if (convergence.Kind == VoiceConvergenceKind.Conflict || convergence.Kind == VoiceConvergenceKind.ForeignChange || convergence.Kind == VoiceConvergenceKind.CommitNotPerformed || convergence.Kind == VoiceConvergenceKind.BackupRedoRequired || convergence.Kind == VoiceConvergenceKind.PromoteBackupCommitted)
            {
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = "retire-requires-stable-managed:" + convergence.Reason;
                return item;
            }
            // The live content must be exactly what this manager last wrote. A failed hash gives
            // null here and so also lands in this conflict.
            if (effectiveRecord.Phase != VoiceRecoveryPhase.Managed || !effectiveRecord.HasLastWritten || !string.Equals(liveSha, effectiveRecord.LastWrittenSha256, StringComparison.Ordinal))
            {
                item.Disposition = VoiceScanDisposition.Conflict;
                item.Reason = "retire-live-modified-after-write";
                return item;
            }
            if (retired.Action == VoiceRetireAction.RestoreOriginal)
            {
                // A restore is only offered when the backup passes inspection, and the
                // inspection's reason is kept on failure.
                VoiceBackupStatus status = store.InspectBackup(effectiveRecord, true);
                if (!status.Verified)
                {
                    item.Disposition = VoiceScanDisposition.Conflict;
                    item.Reason = "retire-restore-original-unavailable:" + status.Reason;
                    return item;
                }
            }
            // The manifest's expected hash only produces a warning. Here the local last-written
            // hash equals the live hash, by the check above, so that hash is reported as local.
            if (!string.Equals(liveSha, retired.WrittenSha256, StringComparison.Ordinal))
            {
                result.Warnings.Add("retire-manifest-written-sha-differs:" + retired.RelativePath + ":manifest=" + retired.WrittenSha256 + ":local=" + effectiveRecord.LastWrittenSha256);
            }
            item.Disposition = VoiceScanDisposition.ToRetire;
            item.Reason = (retired.Action == VoiceRetireAction.RestoreOriginal) ? "retire-restore-original" : "retire-delete";
            return item;
        }

        /// <summary>
        /// Decides what a restore would do for one recorded entry, independently of whether the
        /// manifest names it.
        /// </summary>
        VoiceRestoreProjectionItem ProjectRestore(VoiceRecoveryEntry entry, VoiceScanCache cache, VoiceScanCache refreshed, VoiceScanOptions options, VoiceScanResult result)
        {
            VoiceRestoreProjectionItem item = new VoiceRestoreProjectionItem();
            item.RelativePath = entry.RelativePath;
            if (entry.Damaged || entry.Record == null)
            {
                item.Action = VoiceRestoreAction.Conflict;
                item.Reason = entry.DamageReason ?? "sidecar-damaged";
                return item;
            }
            VoiceRecoveryRecord record = entry.Record;
            item.HadOriginal = record.HadOriginal;
            // Looks up the live file by the record's own path; the memo matches it to earlier
            // reads of the same path, ignoring case.
            LiveState live = ReadLive(record.RelativePath, cache, refreshed, options, result);
            if (live.Unsafe != null)
            {
                item.Action = VoiceRestoreAction.Conflict;
                item.Reason = live.Unsafe;
                return item;
            }
            string livePresentSha = live.Exists ? EnsureSha(live, cache, refreshed, options, result) : null;
            VoiceConvergence convergence = VoiceConvergencePolicy.Resolve(record, live.Exists, livePresentSha, BackupStatusFor(record, live.Exists), Stamp(options));
            VoiceRecoveryRecord effectiveRecord = VoiceConvergencePolicy.EffectiveRecord(record, convergence);
            item.HadOriginal = effectiveRecord.HadOriginal;
            // For pending kinds the install never took effect. A file added by the manager and
            // absent on disk needs nothing, and any other pending state is cancelled.
            if (convergence.Kind == VoiceConvergenceKind.CommitNotPerformed || convergence.Kind == VoiceConvergenceKind.BackupRedoRequired || convergence.Kind == VoiceConvergenceKind.PromoteBackupCommitted)
            {
                // Pending kinds project a cancel of the pending install; retire
                // treats the same kinds as Conflict in ClassifyRetired.
                if (!effectiveRecord.HadOriginal && !live.Exists)
                {
                    item.Action = VoiceRestoreAction.AlreadyReleased;
                    item.Reason = "added-file-never-committed";
                    return item;
                }
                item.Action = VoiceRestoreAction.CancelPendingInstall;
                item.Reason = "live-commit-never-happened:" + convergence.Reason;
                return item;
            }
            if (convergence.Kind == VoiceConvergenceKind.Conflict)
            {
                item.Action = VoiceRestoreAction.Conflict;
                item.Reason = convergence.Reason;
                return item;
            }
            if (convergence.Kind == VoiceConvergenceKind.ForeignChange)
            {
                // A foreign change to an added file that is now gone leaves nothing to undo.
                if (!live.Exists && !effectiveRecord.HadOriginal)
                {
                    item.Action = VoiceRestoreAction.AlreadyReleased;
                    item.Reason = "added-file-already-absent";
                    return item;
                }
                // A deleted live file that had an original can be restored, but only if its backup
                // verifies.
                if (!live.Exists && effectiveRecord.HadOriginal)
                {
                    VoiceBackupStatus restoreStatus = store.InspectBackup(effectiveRecord, true);
                    item.Action = restoreStatus.Verified ? VoiceRestoreAction.RestoreFromBackup : VoiceRestoreAction.Conflict;
                    item.Reason = restoreStatus.Verified ? "restore-branch-b-live-deleted" : restoreStatus.Reason;
                    return item;
                }
                // A live file that is present but changed by someone else is never overwritten or
                // deleted by a restore.
                item.Action = VoiceRestoreAction.Conflict;
                item.Reason = "modified-after-write";
                return item;
            }
            // Stable states with no original mean the manager created the file, so restoring means
            // deleting it.
            if (!effectiveRecord.HadOriginal)
            {
                item.Action = VoiceRestoreAction.DeleteAddedFile;
                item.Reason = "delete-file-added-by-manager";
                return item;
            }
            VoiceBackupStatus backupStatus = store.InspectBackup(effectiveRecord, true);
            item.Action = backupStatus.Verified ? VoiceRestoreAction.RestoreFromBackup : VoiceRestoreAction.Conflict;
            item.Reason = backupStatus.Verified ? "restore-from-verified-backup" : backupStatus.Reason;
            return item;
        }

        /// <summary>
        /// Backups are inspected only for records in the Managed phase; every other phase passes
        /// null to the convergence policy.
        /// </summary>
        VoiceBackupStatus BackupStatusFor(VoiceRecoveryRecord record, bool needDigest)
        {
            if (record.Phase != VoiceRecoveryPhase.Managed) return null;
            return store.InspectBackup(record, true);
        }

        /// <summary>
        /// Gives second precision with a literal Z suffix; the invariant culture keeps digits and
        /// separators independent of the user's locale.
        /// </summary>
        static string Stamp(VoiceScanOptions options)
        {
            return DateTime.SpecifyKind(options.NowUtc, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // --- scan-local live state and memoized hashing ------------------

        sealed class LiveState
        {
            /// <summary>
            /// Stays false when the file is missing or when reading failed.
            /// </summary>
            internal bool Exists;
            /// <summary>
            /// Stays -1 unless the file was found and its length read.
            /// </summary>
            internal long Bytes = -1;
            internal DateTime MtimeUtc;
            /// <summary>
            /// Memoized hash; null means not hashed yet or hashing failed, so a later EnsureSha
            /// call tries again.
            /// </summary>
            internal string Sha256;
            /// <summary>
            /// True only when the hash was computed from file content in this scan.
            /// </summary>
            internal bool Hashed;
            /// <summary>
            /// True when the hash came from the loaded cache instead of being computed.
            /// </summary>
            internal bool CacheHit;
            internal string FullPath;
            /// <summary>
            /// A non-null reason code means the state must not be trusted; callers turn it into a
            /// conflict before reading the other fields.
            /// </summary>
            internal string Unsafe;
        }

        /// <summary>
        /// Memo of live state per relative path for the current scan, ignoring case; Scan replaces
        /// it at the start.
        /// </summary>
        Dictionary<string, LiveState> liveStates = new Dictionary<string, LiveState>(StringComparer.OrdinalIgnoreCase);

        LiveState ReadLive(string relativePath, VoiceScanCache cache, VoiceScanCache refreshed, VoiceScanOptions options, VoiceScanResult result)
        {
            LiveState cached;
            // Returns the memoized state, including a failed one, so the path is not read twice in
            // one scan.
            if (liveStates.TryGetValue(relativePath, out cached)) return cached;
            LiveState state = new LiveState();
            // Stored before reading, so even an early return below leaves the failed or missing
            // state in the memo.
            liveStates[relativePath] = state;
            try
            {
                state.FullPath = store.Paths.LivePathFor(relativePath);
                VoiceRelativePathRules.EnsureNoReparse(store.Paths.RussianRoot, state.FullPath, "$live");
            }
            catch (InvalidDataException unsafeFailure)
            {
                // Unsafe live paths keep the specific reason code when one is known.
                string unsafeCode = VoiceRelativePathRules.CodeOf(unsafeFailure);
                // Falls back to the bare code when the failure carries no specific code.
                state.Unsafe = unsafeCode.Length > 0 ? "live-path-unsafe:" + unsafeCode : "live-path-unsafe";
                return state;
            }
            try
            {
                // A missing file is a normal outcome, leaving Exists false and Bytes at -1.
                if (!File.Exists(state.FullPath))
                {
                    return state;
                }
                FileInfo info = new FileInfo(state.FullPath);
                state.Exists = true;
                state.Bytes = info.Length;
                // Size and modification time are the key used to match cache entries in EnsureSha.
                state.MtimeUtc = info.LastWriteTimeUtc;
            }
            catch (IOException)
            {
                state.Unsafe = "live-io-error";
                return state;
            }
            catch (UnauthorizedAccessException)
            {
                state.Unsafe = "live-access-denied";
                return state;
            }
            return state;
        }

        string EnsureSha(LiveState live, VoiceScanCache cache, VoiceScanCache refreshed, VoiceScanOptions options, VoiceScanResult result)
        {
            // Absent files have no hash, and a hash already found in this scan is reused.
            if (!live.Exists) return null;
            if (live.Sha256 != null) return live.Sha256;
            if (options.Mode == VoiceScanMode.Fast && cache != null)
            {
                VoiceScanCacheEntry cached = cache.Find(RelativeOf(live.FullPath));
                // A cache entry is trusted only when both the size and the exact modification
                // ticks match, so any change to either forces a rehash.
                if (cached != null && cached.Bytes == live.Bytes && cached.MtimeUtcTicks == live.MtimeUtc.Ticks)
                {
                    live.Sha256 = cached.LastVerifiedSha256;
                    live.CacheHit = true;
                    // A confirmed cache hash is carried into the new cache under the path stored
                    // in the cached entry.
                    refreshed.Put(cached.RelativePath, live.Bytes, live.MtimeUtc, cached.LastVerifiedSha256, options.NowUtc);
                    return live.Sha256;
                }
            }
            try
            {
                live.Sha256 = VoiceFileDigest.Sha256Of(live.FullPath);
                live.Hashed = true;
                // Only real hashing adds to the hashed file and byte totals; cache hits do not.
                result.HashedFileCount++;
                result.HashedBytes += live.Bytes;
                refreshed.Put(RelativeOf(live.FullPath), live.Bytes, live.MtimeUtc, live.Sha256, options.NowUtc);
                return live.Sha256;
            }
            catch (IOException)
            {
                // A read failure returns null without setting Hashed or Sha256, which callers
                // treat as a hash that matches nothing.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a full live path back to the root-relative form used as the cache key.
        /// </summary>
        string RelativeOf(string fullLivePath)
        {
            // Trims the root's trailing separators and adds exactly one, so roots with and without
            // a trailing separator give the same prefix. For example, root C:\Game\ru\ and path
            // C:\Game\ru\voice\a.wem give voice\a.wem.
            string prefix = store.Paths.RussianRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A path outside the root is returned unchanged.
            if (!fullLivePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return fullLivePath;
            return fullLivePath.Substring(prefix.Length);
        }

        /// <summary>
        /// Adds the item to the list for its disposition; items with any other disposition are
        /// added to no list.
        /// </summary>
        static void Place(VoiceScanResult result, VoiceScanItem item)
        {
            switch (item.Disposition)
            {
                case VoiceScanDisposition.ToDownload:
                    result.ToDownload.Add(item);
                    break;
                case VoiceScanDisposition.ToUpdate:
                    result.ToUpdate.Add(item);
                    break;
                case VoiceScanDisposition.ToRetire:
                    result.ToRetire.Add(item);
                    break;
                case VoiceScanDisposition.Conflict:
                    result.Conflicts.Add(item);
                    break;
                case VoiceScanDisposition.UpToDate:
                    result.UpToDate.Add(item);
                    break;
            }
        }
    }
}
