/*
 * Applies a scanned voice plan to the live files and undoes it. For each touched file it keeps a
 * sidecar record through VoiceRecoveryStore, and it journals every step through
 * VoiceRecoveryJournal so a stopped run can be settled later. Use writes each planned file by
 * staging a verified copy beside the live file and moving it in, after backing up any original the
 * same way. Restore and Retire put a verified backup back, or delete a file the manager added.
 * Recover settles the journaled operation, then converges every record with the disk. Use, Restore
 * and Recover refuse while a client runs from the folder, and rebuild the index at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Install;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>What one Use, Restore or Recover did, file by file.</summary>
    internal sealed class VoiceOperationReport
    {
        /// <summary>
        /// Keys compare case-insensitively, like the relative paths they hold, so two spellings of
        /// one path share an entry and the later outcome wins.
        /// </summary>
        internal readonly Dictionary<string, VoiceWriteOutcome> Writes = new Dictionary<string, VoiceWriteOutcome>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, VoiceRetireItemOutcome> Retires = new Dictionary<string, VoiceRetireItemOutcome>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, VoiceRestoreItemOutcome> Restores = new Dictionary<string, VoiceRestoreItemOutcome>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Counts the records Recover settled, either through FinishRelease or through Converge.
        /// </summary>
        internal int Recovered;

        /// <summary>
        /// Joins per-outcome counts for writes, retires and restores, then the recovered count and
        /// the notes. Each part ends with a full-width semicolon, and the last one is trimmed. Two
        /// Written writes and one Conflict give the parts 写入 Written 2 and 写入 Conflict 1. An empty
        /// report gives a fixed message instead.
        /// </summary>
        internal string Summary()
        {
            StringBuilder text = new StringBuilder();
            Count(text, "写入", Writes.Values);
            Count(text, "退役", Retires.Values);
            Count(text, "恢复", Restores.Values);
            if (Recovered > 0) text.Append("已收敛 ").Append(Recovered.ToString(CultureInfo.InvariantCulture)).Append(" 项中断操作；");
            foreach (string note in Notes) text.Append(note).Append('；');
            return text.Length == 0 ? "没有需要处理的语音文件" : text.ToString().TrimEnd('；');
        }

        /// <summary>
        /// Groups outcomes by their ToString text, so enum names become the labels; the groups are
        /// not sorted.
        /// </summary>
        private static void Count<T>(StringBuilder text, string label, IEnumerable<T> outcomes)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (T outcome in outcomes)
            {
                int value;
                counts.TryGetValue(outcome.ToString(), out value);
                counts[outcome.ToString()] = value + 1;
            }
            foreach (KeyValuePair<string, int> pair in counts) text.Append(label).Append(' ').Append(pair.Key).Append(' ').Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append("；");
        }
    }

    /// <summary>
    /// Carries out the voice plan of a scan: writes the manifest's files with a verified backup of
    /// each original and a journal of every step, retires what the manifest retires, restores the
    /// originals, and recovers an operation that stopped midway. Conflicts, foreign changes and
    /// unverifiable backups are reported, never overwritten or deleted.
    /// </summary>
    internal sealed class VoiceExecutor
    {
        /// <summary>
        /// Staged copies sit next to their targets under these suffixes until they are moved into
        /// place; RemoveStages deletes both kinds by name.
        /// </summary>
        private const string LiveStageSuffix = ".bribetro-voice-stage";
        private const string BackupStageSuffix = ".stage";
        private readonly VoiceRecoveryStore store;
        private readonly VoiceRecoveryJournal journal;
        private readonly IClientProcessProvider processes;

        /// <summary>Test hook: runs after each journaled step is done; a throw stops the operation there.</summary>
        internal Action<VoiceJournalOperation, VoiceJournalStep> AfterStep;

        internal VoiceExecutor(VoiceRecoveryPaths paths, IClientProcessProvider processProvider)
        {
            if (processProvider == null) throw new ArgumentNullException("processProvider");
            store = new VoiceRecoveryStore(paths, true);
            journal = new VoiceRecoveryJournal(paths);
            processes = processProvider;
        }

        internal static VoiceExecutor CreateProduction(string clientRoot)
        {
            return new VoiceExecutor(VoiceRecoveryPaths.CreateProduction(clientRoot), new SystemClientProcessProvider());
        }

        internal VoiceRecoveryPaths Paths { get { return store.Paths; } }

        internal VoiceScanner CreateScanner()
        {
            return new VoiceScanner(store, journal);
        }

        /// <summary>
        /// Blocked while a game client runs from the folder or the voice folder cannot be written;
        /// NeedsConfirmation when writability cannot be confirmed either way.
        /// </summary>
        internal VoiceClientCheckStatus CheckClient(out string reason)
        {
            // The running-client check comes first, so a client running from the folder blocks
            // even when the folder is writable.
            string running = ClientFontInstallMutationGuard.FindRunningClient(processes, Paths.ClientRoot);
            if (running != null)
            {
                reason = "游戏客户端正在运行：" + running;
                return VoiceClientCheckStatus.Blocked;
            }
            // Only an access-denied probe blocks. A probe that fails for any other IO reason, or
            // finds no existing folder, asks for confirmation instead.
            switch (ProbeWrite())
            {
                case ClientDirectoryWriteCapability.Granted:
                    reason = string.Empty;
                    return VoiceClientCheckStatus.Ready;
                case ClientDirectoryWriteCapability.Denied:
                    reason = "语音目录不可写";
                    return VoiceClientCheckStatus.Blocked;
                default:
                    reason = "无法确认语音目录是否可写";
                    return VoiceClientCheckStatus.NeedsConfirmation;
            }
        }

        /// <summary>The downloads a Use needs: every ToDownload and ToUpdate file, by content address.</summary>
        internal List<DownloadSpec> PlanDownloads(VoiceManifestV2 manifest, VoiceScanResult scan)
        {
            List<DownloadSpec> specs = new List<DownloadSpec>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (VoiceManifestFileV2 file in PlannedWrites(manifest, scan))
            {
                // Files are deduplicated on hash plus file name, the same key Use builds from each
                // completed download. Two paths with identical content and file name are therefore
                // downloaded once, and both are written from that one file.
                if (!seen.Add(file.Sha256 + "/" + file.FileName)) continue;
                specs.Add(new DownloadSpec
                {
                    ComponentId = HttpDownloadTransport.VoiceComponentId,
                    Label = "中文语音 " + file.FileName,
                    Url = file.Url,
                    FileName = file.FileName,
                    ExpectedBytes = file.Bytes,
                    ExpectedSha256 = file.Sha256
                });
            }
            return specs;
        }

        /// <summary>
        /// Writes the planned files from the completed downloads, then retires what the scan marks
        /// for retirement, then saves the index.
        /// </summary>
        internal VoiceOperationReport Use(VoiceManifestV2 manifest, VoiceScanResult scan, DownloadPlanResult downloads)
        {
            // The blocked check throws before any file is touched; NeedsConfirmation does not stop
            // it.
            RequireNotBlocked();
            store.EnsureWritable();
            VoiceOperationReport report = new VoiceOperationReport();
            Dictionary<string, string> cached = new Dictionary<string, string>(StringComparer.Ordinal);
            if (downloads != null)
            {
                foreach (DownloadObjectResult item in downloads.Objects)
                {
                    // Only completed downloads with a final path are usable. With null downloads,
                    // every planned write ends as Failed with a not-downloaded note.
                    if (item.State == DownloadRunState.Completed && item.FinalPath != null) cached[item.Sha256 + "/" + Path.GetFileName(item.FinalPath)] = item.FinalPath;
                }
            }
            foreach (VoiceManifestFileV2 file in PlannedWrites(manifest, scan))
            {
                string source;
                if (!cached.TryGetValue(file.Sha256 + "/" + file.FileName, out source))
                {
                    report.Writes[file.RelativePath] = VoiceWriteOutcome.Failed;
                    report.Notes.Add(file.RelativePath + " 尚未下载");
                    continue;
                }
                // Each write runs inside Guard, so one file's IO, access or hash failure becomes a
                // Failed outcome and a note while the loop continues.
                report.Writes[file.RelativePath] = Guard(report, file.RelativePath, delegate { return Write(file, source); }, VoiceWriteOutcome.Failed);
            }
            foreach (VoiceScanItem item in scan.ToRetire)
            {
                // A retire needs both a scan item and a manifest entry whose path matches
                // case-insensitively; a scan item without a manifest entry gets no outcome at all.
                VoiceRetiredFileV2 retired = manifest.RetiredFiles.Find(delegate (VoiceRetiredFileV2 value) { return string.Equals(value.RelativePath, item.RelativePath, StringComparison.OrdinalIgnoreCase); });
                if (retired == null) continue;
                report.Retires[retired.RelativePath] = Guard(report, retired.RelativePath, delegate { return Retire(retired); }, VoiceRetireItemOutcome.Failed);
            }
            // The index is rebuilt from the store after every item, including the ones that
            // failed.
            SaveIndex();
            return report;
        }

        /// <summary>Carries out the scan's restore projection; conflicts are reported and left alone.</summary>
        internal VoiceOperationReport Restore(VoiceScanResult scan)
        {
            RequireNotBlocked();
            store.EnsureWritable();
            VoiceOperationReport report = new VoiceOperationReport();
            foreach (VoiceRestoreProjectionItem item in scan.RestoreProjection)
            {
                // Binds the delegate to this item.
                VoiceRestoreProjectionItem current = item;
                report.Restores[item.RelativePath] = Guard(report, item.RelativePath, delegate { return RestoreOne(current); }, VoiceRestoreItemOutcome.Failed);
            }
            SaveIndex();
            return report;
        }

        /// <summary>
        /// Settles a journal left by a stopped operation, persists every pending convergence and
        /// rebuilds the index.
        /// </summary>
        internal VoiceOperationReport Recover()
        {
            RequireNotBlocked();
            store.EnsureWritable();
            VoiceOperationReport report = new VoiceOperationReport();
            string status;
            VoiceJournalRecord record = journal.Read(out status);
            if (record != null)
            {
                // Leftover stage files of the journaled path are removed first. An interrupted
                // Restore or Retire is then rolled forward when its file step already happened; an
                // interrupted Update is settled by the convergence loop below.
                RemoveStages(record.RelativePath);
                if (record.Operation != VoiceJournalOperation.Update && FinishRelease(record.RelativePath)) report.Recovered++;
                report.Notes.Add("中断的" + record.Operation + "（" + record.RelativePath + "，" + record.Step + "）已处理");
            }
            else if (status == "corrupt") report.Notes.Add("损坏的语音操作日志已丢弃");
            foreach (VoiceRecoveryEntry entry in store.Load().Entries)
            {
                // Damaged entries and entries without a record are left untouched.
                if (entry.Damaged || entry.Record == null) continue;
                if (Converge(entry.Record)) report.Recovered++;
            }
            // The journal is cleared only after every record has converged; an exception before
            // this point keeps it for the next Recover.
            journal.Clear();
            SaveIndex();
            return report;
        }

        // --- writes -------------------------------------------------------

        private VoiceWriteOutcome Write(VoiceManifestFileV2 file, string source)
        {
            string rel = file.RelativePath;
            string live = Paths.LivePathFor(rel);
            // The live path is checked for reparse points under the root before anything is read
            // or written.
            VoiceRelativePathRules.EnsureNoReparse(Paths.RussianRoot, live, "$live");
            VoiceRecoveryEntry entry = store.ReadRecord(rel);
            // A damaged sidecar stops the write as a conflict, with nothing touched.
            if (entry != null && entry.Damaged) return VoiceWriteOutcome.Conflict;
            VoiceRecoveryRecord record = entry == null ? null : entry.Record;
            if (record != null)
            {
                // An existing record is first converged, so leftovers of an earlier stopped write
                // are settled. It is then re-read, since Converge may rewrite or delete it.
                Converge(record);
                entry = store.ReadRecord(rel);
                record = entry == null ? null : entry.Record;
            }
            bool liveExists = File.Exists(live);
            string liveSha = liveExists ? VoiceFileDigest.Sha256Of(live) : null;
            string stamp = Stamp();
            if (record == null)
            {
                // With no record, a live file that already matches the manifest needs nothing, and
                // no record is created for it.
                if (liveExists && liveSha == file.Sha256) return VoiceWriteOutcome.AlreadyCurrent;
                // A new record notes whether an original existed. An original starts in
                // BackupPending with its hash and length captured, and the backup copy is later
                // checked against them; a new file starts in IntentNoOriginal.
                record = new VoiceRecoveryRecord { RelativePath = rel, HadOriginal = liveExists, CapturedAtUtc = stamp };
                if (liveExists)
                {
                    record.Phase = VoiceRecoveryPhase.BackupPending;
                    record.OriginalSha256 = liveSha;
                    record.OriginalBytes = new FileInfo(live).Length;
                    record.BackupRelPath = rel;
                }
                else record.Phase = VoiceRecoveryPhase.IntentNoOriginal;
            }
            else
            {
                VoiceConvergence state = VoiceConvergencePolicy.Resolve(record, liveExists, liveSha, BackupFor(record), stamp);
                // The Conflict and ForeignChange states refuse the write and leave the live file
                // as it is.
                if (state.Kind == VoiceConvergenceKind.Conflict || state.Kind == VoiceConvergenceKind.ForeignChange) return VoiceWriteOutcome.Conflict;
                // A managed file that already holds the new content is left alone.
                if (record.Phase == VoiceRecoveryPhase.Managed && liveSha == file.Sha256) return VoiceWriteOutcome.AlreadyCurrent;
            }
            record.PendingWriteSha256 = file.Sha256;
            record.PendingWriteBytes = file.Bytes;
            record.UpdatedAtUtc = stamp;
            // The journal entry is written before the sidecar, so a stop between the two is still
            // visible to Recover.
            Begin(VoiceJournalOperation.Update, rel, file.Sha256, file.Bytes, record);
            store.WriteRecord(record);
            Step(VoiceJournalOperation.Update, rel, VoiceJournalStep.MetaIntentWritten, record, file);
            if (record.Phase == VoiceRecoveryPhase.BackupPending)
            {
                string backup = Paths.BackupPathFor(record.BackupRelPath);
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                // Any stale backup is removed first. The original is then copied to a stage file
                // and verified against the captured hash, so an original that changed since
                // capture fails with InvalidDataException before the live file is touched.
                if (File.Exists(backup)) File.Delete(backup);
                Step(VoiceJournalOperation.Update, rel, VoiceJournalStep.BackupStagePending, record, file);
                CopyVerified(live, backup + BackupStageSuffix, record.OriginalSha256);
                Step(VoiceJournalOperation.Update, rel, VoiceJournalStep.BackupCommitPending, record, file);
                // The move commits the backup; only then does the record advance to
                // BackupCommitted.
                File.Move(backup + BackupStageSuffix, backup);
                Done(VoiceJournalOperation.Update, VoiceJournalStep.BackupCommitPending);
                record.Phase = VoiceRecoveryPhase.BackupCommitted;
                record.UpdatedAtUtc = Stamp();
                store.WriteRecord(record);
                Step(VoiceJournalOperation.Update, rel, VoiceJournalStep.MetaBackupCommitted, record, file);
            }
            Step(VoiceJournalOperation.Update, rel, VoiceJournalStep.LiveStagePending, record, file);
            Directory.CreateDirectory(Path.GetDirectoryName(live));
            // The download is staged next to the live file and verified, so the live file is
            // deleted only once a correct replacement exists. Between the delete and the move, the
            // journal says LiveReplacePending.
            CopyVerified(source, live + LiveStageSuffix, file.Sha256);
            Step(VoiceJournalOperation.Update, rel, VoiceJournalStep.LiveReplacePending, record, file);
            if (File.Exists(live)) File.Delete(live);
            File.Move(live + LiveStageSuffix, live);
            Done(VoiceJournalOperation.Update, VoiceJournalStep.LiveReplacePending);
            Step(VoiceJournalOperation.Update, rel, VoiceJournalStep.MetaManagedPending, record, file);
            // A first write over an original moves the record from BackupPending to
            // BackupCommitted to Managed; a new file goes from IntentNoOriginal to Managed.
            record.Phase = VoiceRecoveryPhase.Managed;
            record.LastWrittenSha256 = file.Sha256;
            record.LastWrittenBytes = file.Bytes;
            record.PendingWriteSha256 = null;
            record.PendingWriteBytes = -1L;
            record.UpdatedAtUtc = Stamp();
            try { store.WriteRecord(record); }
            catch (IOException) { return VoiceWriteOutcome.MetadataPendingConvergence; }
            Done(VoiceJournalOperation.Update, VoiceJournalStep.MetaManagedPending);
            journal.Clear();
            return VoiceWriteOutcome.Written;
        }

        private VoiceRetireItemOutcome Retire(VoiceRetiredFileV2 retired)
        {
            string rel = retired.RelativePath;
            VoiceRecoveryEntry entry = store.ReadRecord(rel);
            // A path with no record was not managed here, so there is nothing to retire.
            if (entry == null || entry.Damaged) return VoiceRetireItemOutcome.Skipped;
            VoiceRecoveryRecord record = entry.Record;
            string live = Paths.LivePathFor(rel);
            VoiceRelativePathRules.EnsureNoReparse(Paths.RussianRoot, live, "$live");
            bool liveExists = File.Exists(live);
            string liveSha = liveExists ? VoiceFileDigest.Sha256Of(live) : null;
            if (!liveExists)
            {
                // With the live file gone, only a Delete of a file the manager added is settled,
                // by dropping its record; a missing file that had an original is skipped.
                if (retired.Action != VoiceRetireAction.Delete || record.HadOriginal) return VoiceRetireItemOutcome.Skipped;
                store.DeleteRecord(rel);
                return VoiceRetireItemOutcome.AlreadyAbsent;
            }
            // The file must be Managed, have no pending write and still hold exactly what was last
            // written; a file edited since then is skipped.
            if (record.Phase != VoiceRecoveryPhase.Managed || record.HasPendingWrite || liveSha != record.LastWrittenSha256) return VoiceRetireItemOutcome.Skipped;
            if (retired.Action == VoiceRetireAction.Delete)
            {
                // Delete never removes a path that had an original.
                if (record.HadOriginal) return VoiceRetireItemOutcome.Skipped;
                DeleteAddedFile(VoiceJournalOperation.Retire, record, live);
                return VoiceRetireItemOutcome.Deleted;
            }
            // An unverifiable backup makes the retire Skipped rather than a failure.
            return PutBackOriginal(VoiceJournalOperation.Retire, record, live) ? VoiceRetireItemOutcome.RestoredOriginal : VoiceRetireItemOutcome.Skipped;
        }

        private VoiceRestoreItemOutcome RestoreOne(VoiceRestoreProjectionItem item)
        {
            string rel = item.RelativePath;
            VoiceRecoveryEntry entry = store.ReadRecord(rel);
            // A projected conflict, or a missing or damaged record, is a conflict, and the disk is
            // not touched.
            if (item.Action == VoiceRestoreAction.Conflict || entry == null || entry.Damaged) return VoiceRestoreItemOutcome.Conflict;
            VoiceRecoveryRecord record = entry.Record;
            string live = Paths.LivePathFor(rel);
            VoiceRelativePathRules.EnsureNoReparse(Paths.RussianRoot, live, "$live");
            bool liveExists = File.Exists(live);
            string liveSha = liveExists ? VoiceFileDigest.Sha256Of(live) : null;
            VoiceConvergence state = VoiceConvergencePolicy.Resolve(record, liveExists, liveSha, BackupFor(record), Stamp());
            // The effective record is the record as convergence would leave it. The checks below
            // use it, and only some cases write it back.
            VoiceRecoveryRecord effective = VoiceConvergencePolicy.EffectiveRecord(record, state);
            switch (item.Action)
            {
                case VoiceRestoreAction.AlreadyReleased:
                    if (liveExists) return VoiceRestoreItemOutcome.Conflict;
                    RemoveRecord(effective);
                    return VoiceRestoreItemOutcome.AlreadyRestored;
                case VoiceRestoreAction.CancelPendingInstall:
                    // Canceling is allowed only while the install never committed, or while the
                    // backup still needs redoing or promoting. Stage files are removed; a Managed
                    // record is rewritten in its effective form, and any other record is removed
                    // along with its backup.
                    if (state.Kind != VoiceConvergenceKind.CommitNotPerformed && state.Kind != VoiceConvergenceKind.BackupRedoRequired && state.Kind != VoiceConvergenceKind.PromoteBackupCommitted) return VoiceRestoreItemOutcome.Conflict;
                    RemoveStages(rel);
                    if (record.Phase == VoiceRecoveryPhase.Managed) store.WriteRecord(effective);
                    else RemoveRecord(record);
                    return VoiceRestoreItemOutcome.CanceledPendingInstall;
                case VoiceRestoreAction.DeleteAddedFile:
                    // An added file is deleted only when it had no original and still holds the
                    // last written content.
                    if (!liveExists || effective.HadOriginal || liveSha != effective.LastWrittenSha256) return VoiceRestoreItemOutcome.Conflict;
                    DeleteAddedFile(VoiceJournalOperation.Restore, effective, live);
                    return VoiceRestoreItemOutcome.Deleted;
                default:
                    // Putting back the original needs the live file to be absent or unchanged
                    // since the last write. It is a conflict when the backup does not verify.
                    if (liveExists && liveSha != effective.LastWrittenSha256) return VoiceRestoreItemOutcome.Conflict;
                    return PutBackOriginal(VoiceJournalOperation.Restore, effective, live) ? VoiceRestoreItemOutcome.Restored : VoiceRestoreItemOutcome.Conflict;
            }
        }

        /// <summary>Deletes a file the manager added (no original), journaled, then drops its sidecar.</summary>
        private void DeleteAddedFile(VoiceJournalOperation operation, VoiceRecoveryRecord record, string live)
        {
            string rel = record.RelativePath;
            Begin(operation, rel, null, 0L, record);
            Step(operation, rel, VoiceJournalStep.LiveReplacePending, record, null);
            // The live file is deleted before the sidecar. A stop in between leaves a record with
            // no original and no live file, which FinishRelease then drops.
            File.Delete(live);
            Step(operation, rel, VoiceJournalStep.MetaManagedPending, record, null);
            store.DeleteRecord(rel);
            journal.Clear();
        }

        /// <summary>Puts the verified backup back over the live file, then drops backup and sidecar.</summary>
        private bool PutBackOriginal(VoiceJournalOperation operation, VoiceRecoveryRecord record, string live)
        {
            // Nothing is changed unless the backup verifies.
            VoiceBackupStatus backup = store.InspectBackup(record, true);
            if (!backup.Verified) return false;
            string rel = record.RelativePath;
            // A record without BackupRelPath falls back to its relative path, as FinishRelease and
            // RemoveRecord also do.
            string backupPath = Paths.BackupPathFor(record.BackupRelPath ?? rel);
            Begin(operation, rel, record.OriginalSha256, record.OriginalBytes, record);
            Step(operation, rel, VoiceJournalStep.LiveStagePending, record, null);
            Directory.CreateDirectory(Path.GetDirectoryName(live));
            // The backup is copied, not moved, so it survives until the live file is replaced. A
            // stop after the move leaves a live file matching OriginalSha256, which FinishRelease
            // recognises and then drops the backup and the record.
            CopyVerified(backupPath, live + LiveStageSuffix, record.OriginalSha256);
            Step(operation, rel, VoiceJournalStep.LiveReplacePending, record, null);
            if (File.Exists(live)) File.Delete(live);
            File.Move(live + LiveStageSuffix, live);
            Done(operation, VoiceJournalStep.LiveReplacePending);
            Step(operation, rel, VoiceJournalStep.MetaManagedPending, record, null);
            File.Delete(backupPath);
            store.DeleteRecord(rel);
            journal.Clear();
            return true;
        }

        // --- convergence --------------------------------------------------

        /// <summary>
        /// Brings one record in line with the disk: a seen commit is recorded, an unfinished
        /// backup or install is rolled back (the live file is still the original), and a pending
        /// write that never happened is dropped. Returns true when it changed anything.
        /// </summary>
        private bool Converge(VoiceRecoveryRecord record)
        {
            string live = Paths.LivePathFor(record.RelativePath);
            bool liveExists = File.Exists(live);
            string liveSha = liveExists ? VoiceFileDigest.Sha256Of(live) : null;
            VoiceConvergence state = VoiceConvergencePolicy.Resolve(record, liveExists, liveSha, BackupFor(record), Stamp());
            // Resolve classifies the record against the live file and the backup; each handled
            // case removes stage files first.
            switch (state.Kind)
            {
                case VoiceConvergenceKind.CommitObserved:
                case VoiceConvergenceKind.PromoteBackupCommitted:
                    RemoveStages(record.RelativePath);
                    // When a commit is seen, or the backup is ready to promote, the record is
                    // rewritten in its effective form with a fresh stamp.
                    VoiceRecoveryRecord effective = VoiceConvergencePolicy.EffectiveRecord(record, state);
                    effective.UpdatedAtUtc = Stamp();
                    store.WriteRecord(effective);
                    return true;
                case VoiceConvergenceKind.BackupRedoRequired:
                    RemoveStages(record.RelativePath);
                    // The backup never committed and the live file is still the original, so the
                    // record and any partial backup are dropped.
                    RemoveRecord(record);
                    return true;
                case VoiceConvergenceKind.CommitNotPerformed:
                    RemoveStages(record.RelativePath);
                    // A Managed record keeps its earlier managed state with the pending write
                    // cleared; a record for a file that was never managed is removed.
                    if (record.Phase == VoiceRecoveryPhase.Managed)
                    {
                        VoiceRecoveryRecord cleared = VoiceConvergencePolicy.EffectiveRecord(record, state);
                        cleared.UpdatedAtUtc = Stamp();
                        store.WriteRecord(cleared);
                    }
                    else RemoveRecord(record);
                    return true;
                default:
                    // Any other state leaves the record as it is and reports no change.
                    return false;
            }
        }

        /// <summary>
        /// Rolls a stopped restore or retire forward once its file step is done: an added file
        /// already gone, or the original already back, leaves only the sidecar (and backup) to drop.
        /// </summary>
        private bool FinishRelease(string relativePath)
        {
            VoiceRecoveryEntry entry = store.ReadRecord(relativePath);
            if (entry == null || entry.Damaged || entry.Record == null) return false;
            VoiceRecoveryRecord record = entry.Record;
            string live = Paths.LivePathFor(relativePath);
            bool liveExists = File.Exists(live);
            // An added file that is already gone leaves only its record to drop.
            if (!record.HadOriginal && !liveExists)
            {
                store.DeleteRecord(relativePath);
                return true;
            }
            // With an original, the live file must exist and hash to OriginalSha256. The hash is
            // computed only when both earlier tests pass.
            if (!record.HadOriginal || !liveExists || VoiceFileDigest.Sha256Of(live) != record.OriginalSha256) return false;
            string backup = Paths.BackupPathFor(record.BackupRelPath ?? relativePath);
            if (File.Exists(backup)) File.Delete(backup);
            store.DeleteRecord(relativePath);
            return true;
        }

        /// <summary>Drops a record whose live file is still the original, with its backup copy.</summary>
        private void RemoveRecord(VoiceRecoveryRecord record)
        {
            // The backup is deleted only for a record that had an original and is not Managed; a
            // Managed record's backup file stays on disk.
            if (record.HadOriginal && record.Phase != VoiceRecoveryPhase.Managed)
            {
                string backup = Paths.BackupPathFor(record.BackupRelPath ?? record.RelativePath);
                if (File.Exists(backup)) File.Delete(backup);
            }
            store.DeleteRecord(record.RelativePath);
        }

        private void RemoveStages(string relativePath)
        {
            string live = Paths.LivePathFor(relativePath) + LiveStageSuffix;
            // Both stage names derive from the relative path. Write sets BackupRelPath to that
            // same path, so its backup stage matches.
            string backup = Paths.BackupPathFor(relativePath) + BackupStageSuffix;
            if (File.Exists(live)) File.Delete(live);
            if (File.Exists(backup)) File.Delete(backup);
        }

        private VoiceBackupStatus BackupFor(VoiceRecoveryRecord record)
        {
            // Only Managed and BackupPending records have their backup inspected; the other phases
            // give Resolve a null status.
            return record.Phase == VoiceRecoveryPhase.Managed || record.Phase == VoiceRecoveryPhase.BackupPending ? store.InspectBackup(record, true) : null;
        }

        // --- helpers ------------------------------------------------------

        private IEnumerable<VoiceManifestFileV2> PlannedWrites(VoiceManifestV2 manifest, VoiceScanResult scan)
        {
            // The sequence is lazy, so each enumeration rebuilds the set from the scan. Files come
            // out in manifest order, and a planned path missing from the manifest yields nothing.
            HashSet<string> planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (VoiceScanItem item in scan.ToDownload) planned.Add(item.RelativePath);
            foreach (VoiceScanItem item in scan.ToUpdate) planned.Add(item.RelativePath);
            foreach (VoiceManifestFileV2 file in manifest.Files)
            {
                if (planned.Contains(file.RelativePath)) yield return file;
            }
        }

        private void RequireNotBlocked()
        {
            string reason;
            // NeedsConfirmation does not block here. Blocked throws before any per-file work,
            // outside Guard.
            if (CheckClient(out reason) == VoiceClientCheckStatus.Blocked) throw new InvalidOperationException(reason);
        }

        private ClientDirectoryWriteCapability ProbeWrite()
        {
            // When the voice folder does not exist yet, the nearest existing ancestor is probed
            // instead; if no ancestor exists, the result is Indeterminate.
            string directory = Paths.RussianRoot;
            while (directory != null && !Directory.Exists(directory)) directory = Path.GetDirectoryName(directory);
            if (directory == null) return ClientDirectoryWriteCapability.Indeterminate;
            // A fresh GUID name with CreateNew never opens an existing file. The finally block
            // deletes the probe and ignores failures while doing so.
            string probe = Path.Combine(directory, ".bribetro-voice-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.WriteByte(0);
                return ClientDirectoryWriteCapability.Granted;
            }
            catch (UnauthorizedAccessException) { return ClientDirectoryWriteCapability.Denied; }
            catch (IOException) { return ClientDirectoryWriteCapability.Indeterminate; }
            finally
            {
                try { if (File.Exists(probe)) File.Delete(probe); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private static void CopyVerified(string source, string destination, string expectedSha256)
        {
            // Any earlier destination is removed so CreateNew can succeed. The 1 MiB buffer,
            // WriteThrough and Flush(true) push the data to disk before it is hashed.
            if (File.Exists(destination)) File.Delete(destination);
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough))
            {
                input.CopyTo(output);
                output.Flush(true);
            }
            // A hash mismatch deletes the copy and throws InvalidDataException, which Guard turns
            // into the caller's failed outcome plus a note.
            if (!string.Equals(VoiceFileDigest.Sha256Of(destination), expectedSha256, StringComparison.Ordinal))
            {
                File.Delete(destination);
                throw new InvalidDataException("复制后的文件 SHA-256 不符：" + destination);
            }
        }

        private void Begin(VoiceJournalOperation operation, string rel, string sha, long bytes, VoiceRecoveryRecord record)
        {
            // Starts the journal entry at MetaIntentWritten; a negative original length is
            // journaled as 0.
            journal.Write(new VoiceJournalRecord { Operation = operation, RelativePath = rel, Step = VoiceJournalStep.MetaIntentWritten, TargetSha256 = sha, TargetBytes = bytes, OriginalSha256 = record.OriginalSha256, OriginalBytes = Math.Max(0L, record.OriginalBytes) });
        }

        /// <summary>
        /// Journals a step before it is carried out; a Meta step follows the sidecar write it names,
        /// so it counts as done at once.
        /// </summary>
        private void Step(VoiceJournalOperation operation, string rel, VoiceJournalStep step, VoiceRecoveryRecord record, VoiceManifestFileV2 file)
        {
            // Writes target the manifest file's hash and size. Put-backs and deletes pass no file,
            // so they target the original's hash and size.
            journal.Write(new VoiceJournalRecord
            {
                Operation = operation, RelativePath = rel, Step = step,
                TargetSha256 = file == null ? record.OriginalSha256 : file.Sha256, TargetBytes = file == null ? Math.Max(0L, record.OriginalBytes) : file.Bytes,
                OriginalSha256 = record.OriginalSha256, OriginalBytes = Math.Max(0L, record.OriginalBytes)
            });
            if (step == VoiceJournalStep.MetaIntentWritten || step == VoiceJournalStep.MetaBackupCommitted) Done(operation, step);
        }

        private void Done(VoiceJournalOperation operation, VoiceJournalStep step)
        {
            if (AfterStep != null) AfterStep(operation, step);
        }

        private void SaveIndex()
        {
            // Rebuilds the index from every entry the store loads, not just those this operation
            // touched.
            store.SaveIndex(store.Load().Entries);
        }

        private static T Guard<T>(VoiceOperationReport report, string rel, Func<T> action, T failed)
        {
            try { return action(); }
            catch (Exception exception)
            {
                // Only IO, access and data errors are turned into an outcome and a note. Anything
                // else propagates and ends the operation, leaving any journal entry in place.
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is InvalidDataException)) throw;
                report.Notes.Add(rel + "：" + exception.Message);
                return failed;
            }
        }

        private static string Stamp()
        {
            // UTC time to the second, in the invariant culture, ending in Z.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
