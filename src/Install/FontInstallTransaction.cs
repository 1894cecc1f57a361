/*
 * Installs or restores one font file in a client folder as a journaled replace that can be
 * finished or undone after a crash, and keeps a ledger of the file hashes it has installed.
 * Install, Restore and Recover each prepare paths and take the policy lock, then call
 * RecoverPendingLocked to bring any leftover journal to a STABLE state before doing their own
 * work. CommitWrite moves a journal from PREPARED to COMMIT_INTENT, builds a flushed stage copy,
 * swaps it in with File.Replace or File.Move, verifies the result and writes a STABLE journal.
 * Recovery compares the journal state with the target's size and SHA-256 to decide whether the
 * swap happened or must be rolled back. FontWrittenLedger feeds its hashes back into the backup
 * decision, so files this code installed are not taken as originals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Bribetro.LostArkManager.Install
{
    internal sealed class FontInstallTransaction
    {
        /// <summary>
        /// 1048576 is 1024 × 1024, so both the verified read stream and the stage copy use a 1 MiB
        /// buffer.
        /// </summary>
        private const int BufferSize = 1048576;
        private readonly FontInstallPathPolicy policy;
        private readonly FontInstallJournalStore journals;
        private readonly FontBackupStore backups;
        private readonly FontWrittenLedger ledger;
        private readonly FontInstallTestHooks hooks;
        private readonly IFontInstallMutationGuard mutationGuard;
        /// <summary>
        /// May be null; EffectiveKnownSet merges it with the ledger's hashes on each backup
        /// decision.
        /// </summary>
        private readonly FontKnownSet injectedKnownSet;

        /// <summary>
        /// Production constructors reject a null guard and pass no hooks; only the four-argument
        /// constructor can leave mutationGuard null, which makes ValidateImmediatelyBeforeReplace a
        /// no-op.
        /// </summary>
        internal FontInstallTransaction(IFontInstallMutationGuard productionMutationGuard)
            : this(FontInstallPathPolicy.GetDefaultBackupRoot(), null, RequireProductionMutationGuard(productionMutationGuard), null)
        {
        }

        internal FontInstallTransaction(IFontInstallMutationGuard productionMutationGuard, FontKnownSet knownSet)
            : this(FontInstallPathPolicy.GetDefaultBackupRoot(), null, RequireProductionMutationGuard(productionMutationGuard), knownSet)
        {
        }

        internal FontInstallTransaction(string controlledBackupRoot, FontInstallTestHooks testHooks, IFontInstallMutationGuard transactionMutationGuard, FontKnownSet knownSet)
        {
            hooks = testHooks;
            mutationGuard = transactionMutationGuard;
            injectedKnownSet = knownSet;
            // The journal, backup and ledger stores all share this one policy, so they resolve
            // paths under the same backup root.
            policy = new FontInstallPathPolicy(controlledBackupRoot, testHooks);
            journals = new FontInstallJournalStore(policy);
            backups = new FontBackupStore(policy);
            ledger = new FontWrittenLedger(policy);
        }

        internal FontBackupSlot InspectBackup(string explicitClientRoot)
        {
            // Reads the backup slot without taking the lock, so the result can change if an
            // operation runs at the same time.
            return backups.Read(policy.PrepareClient(explicitClientRoot));
        }

        internal FontInstallResult Install(FontInstallSpec spec)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            // Paths and the completed cache are resolved before the lock, so invalid input fails
            // without touching the lock or the journal.
            FontInstallPaths paths = policy.PrepareClient(spec.ClientRoot);
            CompletedFontCache cache = policy.PrepareCompletedCache(spec);
            using (policy.AcquireLock(paths))
            {
                InvokeAfterLock();
                // Recovery runs first, so the live digest below reflects a settled state rather
                // than a half-finished transaction.
                bool recovered = RecoverPendingLocked(paths);
                using (policy.AcquireCacheLease(cache))
                {
                    policy.ValidateCompletedCacheUnderLease(cache, spec);
                    // The verified source stays open for the whole commit, and the cache lease is
                    // held until the stream is disposed.
                    using (FileStream source = OpenVerified(cache.SourcePath, cache.Bytes, cache.Sha256, "缓存字体"))
                    {
                        FileDigest live = ReadLiveDigest(paths);
                        // A match needs both the byte count and the hash. On a match the method
                        // returns without writing, without changing the backup and without adding
                        // to the ledger.
                        if (live != null && live.Matches(cache.Bytes, cache.Sha256))
                        {
                            return Result(paths, FontInstallOutcome.AlreadyInstalled, FontBackupAction.Untouched, recovered, "目标字体已是所选版本，未做任何改动");
                        }
                        // Runs before CommitWrite writes any journal, so a backup failure
                        // propagates as is, without the recovery wrapping below.
                        FontBackupAction action = DecideBackup(paths, live);
                        try
                        {
                            CommitWrite(paths, source, cache.Bytes, cache.Sha256, live, FontInstallReplaceKind.Install);
                        }
                        catch (FontInstallSimulatedProcessTerminationException)
                        {
                            // Passed through unchanged, so the journal and files stay exactly as
                            // the interruption left them and no recovery runs.
                            throw;
                        }
                        catch (Exception exception)
                        {
                            // WrapAfterRecovery reruns recovery while this method still holds the
                            // lock, then returns the exception that is thrown here.
                            throw WrapAfterRecovery(paths, exception, "字体安装");
                        }
                        // The hash is recorded only after a verified commit, so a later
                        // DecideBackup treats this file as known and does not capture it as an
                        // original.
                        ledger.Add(paths, cache.Sha256);
                        return Result(paths, FontInstallOutcome.Installed, action, recovered, "字体已原子安装并完成 SHA-256 复核");
                    }
                }
            }
        }

        internal FontInstallResult Restore(string explicitClientRoot)
        {
            FontInstallPaths paths = policy.PrepareClient(explicitClientRoot);
            using (policy.AcquireLock(paths))
            {
                InvokeAfterLock();
                bool recovered = RecoverPendingLocked(paths);
                FontBackupSlot backup = backups.Read(paths);
                if (!backup.Available)
                {
                    // A missing or unusable backup is reported as an outcome, not thrown, and the
                    // target is left as it is.
                    return Result(paths, FontInstallOutcome.BackupUnavailable, FontBackupAction.Untouched, recovered, "未找到安装本汉化之前的原始文件（" + backup.UnavailableReason + "），未做任何改动");
                }
                FileDigest live = ReadLiveDigest(paths);
                if (live != null && live.Matches(backup.Bytes, backup.Sha256))
                {
                    return Result(paths, FontInstallOutcome.AlreadyRestored, FontBackupAction.Untouched, recovered, "目标字体已经是安装本汉化之前的那个文件");
                }
                try
                {
                    // Opening the backup is inside the try, so a failed open also goes through
                    // WrapAfterRecovery. Restore never adds to the ledger.
                    using (FileStream source = backups.OpenVerified(paths, backup))
                    {
                        CommitWrite(paths, source, backup.Bytes, backup.Sha256, live, FontInstallReplaceKind.Restore);
                    }
                }
                catch (FontInstallSimulatedProcessTerminationException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    throw WrapAfterRecovery(paths, exception, "字体恢复");
                }
                return Result(paths, FontInstallOutcome.Restored, FontBackupAction.Untouched, recovered, "已恢复安装本汉化之前的原始字体");
            }
        }

        internal FontInstallResult Recover(string explicitClientRoot)
        {
            FontInstallPaths paths = policy.PrepareClient(explicitClientRoot);
            using (policy.AcquireLock(paths))
            {
                InvokeAfterLock();
                bool recovered = RecoverPendingLocked(paths);
                // The outcome is always Recovered; only the message and RecoveryPerformed show
                // whether a journal was actually resolved.
                return Result(paths, FontInstallOutcome.Recovered, FontBackupAction.Untouched, recovered, recovered ? "已把中断的事务恢复到确定状态" : "没有需要恢复的中断事务");
            }
        }

        /// <summary>
        /// The checks run in order. A backup that exists but is unusable aborts the install. An
        /// available backup is kept, never overwritten. An absent target needs no backup, and a
        /// known hash is skipped. Only an unknown live file is captured. Example: installing over
        /// an unrecognised file with no backup captures it; if that backup later disappears and the
        /// live file is a hash from the ledger, the result is SkippedKnownPublishedFile.
        /// </summary>
        private FontBackupAction DecideBackup(FontInstallPaths paths, FileDigest live)
        {
            FontBackupSlot backup = backups.Read(paths);
            if (!backup.Available && backup.Present)
            {
                throw new FontBackupAuthorityUnusableException(backup.UnavailableReason);
            }
            if (backup.Available)
            {
                return FontBackupAction.PreserveExistingOriginalBackup;
            }
            if (live == null)
            {
                return FontBackupAction.SkippedTargetAbsent;
            }
            if (EffectiveKnownSet(paths).Contains(live.Sha256))
            {
                return FontBackupAction.SkippedKnownPublishedFile;
            }
            // Leftover backup temporaries are cleared before capturing, so Capture starts from a
            // clean slot.
            backups.RemoveAbandonedTemps(paths);
            backups.Capture(paths, paths.TargetPath, live);
            return FontBackupAction.Captured;
        }

        private FontKnownSet EffectiveKnownSet(FontInstallPaths paths)
        {
            List<string> values = new List<string>();
            if (injectedKnownSet != null) values.AddRange(injectedKnownSet.Values);
            // Duplicates between the injected set and the ledger are passed through to
            // FontKnownSet as they are.
            values.AddRange(ledger.Read(paths));
            return new FontKnownSet(values);
        }

        private void CommitWrite(FontInstallPaths paths, FileStream source, long desiredBytes, string desiredSha256, FileDigest before, FontInstallReplaceKind kind)
        {
            // A fresh 32-hex-digit GUID gives every transaction its own stage and rollback names,
            // and the existence checks below refuse a collision instead of reusing a file.
            string transactionId = Guid.NewGuid().ToString("N");
            string stagePath = policy.StagePath(paths, transactionId);
            bool existed = before != null;
            // A rollback name is needed only when a target exists, because File.Replace then moves
            // the old target there.
            string rollbackPath = existed ? policy.RollbackPath(paths, transactionId) : null;
            RefuseExistingArtifact(stagePath, "stage");
            if (existed) RefuseExistingArtifact(rollbackPath, "rollback");
            // PREPARED is written before the stage file exists. A crash during the copy therefore
            // leaves a stage file that the journal names, which the residue check accepts and
            // recovery deletes.
            FontTransactionJournal active = new FontTransactionJournal();
            active.State = "PREPARED";
            active.ClientRoot = paths.ClientRoot;
            // Live fields stay empty until the transaction ends; only StableAt journals carry a
            // live identity.
            active.LiveSha256 = string.Empty;
            active.LiveBytes = 0L;
            active.BeforeSha256 = existed ? before.Sha256 : string.Empty;
            active.BeforeBytes = existed ? before.Bytes : 0L;
            active.DesiredSha256 = desiredSha256;
            active.DesiredBytes = desiredBytes;
            active.TransactionId = transactionId;
            active.StageFileName = Path.GetFileName(stagePath);
            active.RollbackFileName = existed ? Path.GetFileName(rollbackPath) : string.Empty;
            journals.Write(paths, active);
            CopyFlushed(source, stagePath);
            // The stage is rehashed from disk after the flushed copy, so a short or corrupted
            // write fails here, before COMMIT_INTENT.
            FontFileDigest.Require(policy, stagePath, desiredBytes, desiredSha256, "同目录 stage");
            policy.EnsureSafeTarget(paths);
            // From COMMIT_INTENT on, recovery can no longer assume the target is untouched and
            // must inspect it to learn whether the swap happened.
            active.State = "COMMIT_INTENT";
            journals.Write(paths, active);
            ValidateImmediatelyBeforeReplace(kind, paths);
            InvokeBeforeCommitWrite(paths.TargetPath);
            if (existed)
            {
                // The target is rechecked right before the swap. If something else changed it
                // since it was read, this throws before anything is replaced.
                FontFileDigest.Require(policy, paths.TargetPath, before.Bytes, before.Sha256, "提交前目标字体");
                // Atomically puts the stage at the target path and moves the previous target to
                // rollbackPath, which keeps the before version for recovery.
                File.Replace(stagePath, paths.TargetPath, rollbackPath, false);
            }
            else
            {
                policy.EnsureTargetDirectoryWritable(paths);
                // File.Move would also fail on an existing destination; this check turns a file
                // created by another process into an error that carries that file's hash and
                // leaves it untouched.
                if (File.Exists(paths.TargetPath))
                {
                    FileDigest raced = FontFileDigest.Of(policy, paths.TargetPath, "竞态出现的目标字体");
                    throw new IOException("目标字体在事务期间被其它进程创建（" + raced.Sha256 + "），已中止并保留原文件");
                }
                File.Move(stagePath, paths.TargetPath);
            }
            InvokeAfterReplace(paths.TargetPath);
            // If this check fails, the caller's WrapAfterRecovery sees COMMIT_INTENT with a target
            // that is neither desired nor before and the rollback present, and it restores the
            // before version through ExecuteRollback.
            FontFileDigest.Require(policy, paths.TargetPath, desiredBytes, desiredSha256, "写入后目标字体");
            // The rollback is deleted before the STABLE journal. A crash in between leaves
            // COMMIT_INTENT with target equal to desired, which recovery completes;
            // DeleteControlled ignores files that are already gone.
            if (existed) DeleteControlled(rollbackPath, "已提交事务的 rollback");
            journals.Write(paths, FontTransactionJournal.StableAt(paths.ClientRoot, desiredSha256, desiredBytes));
        }

        private bool RecoverPendingLocked(FontInstallPaths paths)
        {
            FontTransactionJournal journal = journals.Read(paths);
            // Without a journal, nothing may be pending: backup temporaries are cleared and any
            // unrecorded transaction entry in the game folder is refused.
            if (journal == null)
            {
                backups.RemoveAbandonedTemps(paths);
                EnsureNoUnrecordedResidue(paths, null);
                return false;
            }
            EnsureNoUnrecordedResidue(paths, journal);
            FileDigest live = ReadLiveDigest(paths);
            if (journal.IsStable)
            {
                // A STABLE journal records what the target should be. If the target has since
                // changed, for example a file appeared where the journal recorded none, the
                // journal is rewritten to the current identity and true is returned.
                bool alreadyStable = journal.LiveAbsent ? live == null : live != null && live.Matches(journal.LiveBytes, journal.LiveSha256);
                if (alreadyStable) return false;
                journals.Write(paths, FontTransactionJournal.StableAt(paths.ClientRoot, live == null ? string.Empty : live.Sha256, live == null ? 0L : live.Bytes));
                return true;
            }
            // Stage and rollback paths are rebuilt only from the names the journal stored, through
            // the policy.
            string stagePath = policy.ExistingStagePath(paths, journal.StageFileName);
            string rollbackPath = journal.BeforeAbsent ? null : policy.ExistingRollbackPath(paths, journal.RollbackFileName);
            if (string.Equals(journal.State, "PREPARED", StringComparison.Ordinal))
            {
                // Under PREPARED the swap never started, so the target must still be the before
                // version; anything else is refused rather than guessed at.
                RequireLiveIs(live, journal.BeforeSha256, journal.BeforeBytes, journal.BeforeAbsent, "PREPARED journal 下目标已不是事务前版本，拒绝猜测");
                if (rollbackPath != null && File.Exists(rollbackPath)) throw new InvalidDataException("PREPARED journal 意外存在 rollback，拒绝猜测");
                DeleteControlled(stagePath, "中断 stage");
                WriteStableFromBefore(paths, journal);
                return true;
            }
            // COMMIT_INTENT is resolved by identity, in this order: target equals desired, so the
            // commit is completed; target equals before, so the write is abandoned; rollback
            // exists, so the before version is restored; a raced new file is kept; anything else
            // is refused.
            if (string.Equals(journal.State, "COMMIT_INTENT", StringComparison.Ordinal))
            {
                // The committed check comes first, so if desired and before ever share an
                // identity, the commit branch wins.
                bool committed = live != null && live.Matches(journal.DesiredBytes, journal.DesiredSha256);
                bool before = journal.BeforeAbsent ? live == null : live != null && live.Matches(journal.BeforeBytes, journal.BeforeSha256);
                if (committed)
                {
                    DeleteControlled(stagePath, "已提交事务的 stage");
                    if (rollbackPath != null) DeleteControlled(rollbackPath, "已提交事务的 rollback");
                    journals.Write(paths, FontTransactionJournal.StableAt(paths.ClientRoot, journal.DesiredSha256, journal.DesiredBytes));
                    return true;
                }
                if (before)
                {
                    // The target still being before while a rollback exists does not match any
                    // point that CommitWrite passes through, so it stops here.
                    if (rollbackPath != null && File.Exists(rollbackPath)) throw new InvalidDataException("目标仍为 before 但 rollback 已存在，状态含糊，拒绝继续");
                    DeleteControlled(stagePath, "未提交 stage");
                    WriteStableFromBefore(paths, journal);
                    return true;
                }
                // The swap happened but the target is not desired. The rollback must hold exactly
                // the before version and the stage must already be gone, because File.Replace
                // consumed it.
                if (rollbackPath != null && File.Exists(rollbackPath))
                {
                    FontFileDigest.Require(policy, rollbackPath, journal.BeforeBytes, journal.BeforeSha256, "同目录 rollback");
                    if (File.Exists(stagePath)) throw new InvalidDataException("目标已变化但 stage 仍存在，状态含糊，拒绝继续");
                    ExecuteRollback(paths, journal, rollbackPath);
                    return true;
                }
                // Matches a target that was absent, then created by another process between the
                // existence check and File.Move: the stage still holds the desired file, so the
                // foreign file is kept and recorded as the stable state.
                if (journal.BeforeAbsent && string.IsNullOrEmpty(journal.RollbackFileName) && live != null && File.Exists(stagePath) && StageStillEqualsDesired(stagePath, journal))
                {
                    DeleteControlled(stagePath, "竞态中止后的 stage");
                    journals.Write(paths, FontTransactionJournal.StableAt(paths.ClientRoot, live.Sha256, live.Bytes));
                    return true;
                }
                // Nothing is changed and the journal is kept, so every later operation reaches
                // this same refusal until the folder is resolved by hand.
                throw new InvalidDataException("目标身份未知且无法证明本次写入是否已发生（stage 缺失或与 desired 不符），已停在安全冲突状态：未覆盖也未删除当前 font.lpk");
            }
            // Any other state is handled as ROLLBACK_INTENT. ExecuteRollback stored the discard
            // file's name in StageFileName, which is why the residue check accepts the discard.
            string discardPath = policy.RecoveryDiscardPath(paths, journal.TransactionId);
            bool restored = live != null && live.Matches(journal.BeforeBytes, journal.BeforeSha256);
            if (restored)
            {
                // Once the target is before again, File.Replace has already consumed the rollback
                // source, so a rollback still present does not match a finished rollback.
                if (rollbackPath != null && File.Exists(rollbackPath)) throw new InvalidDataException("回滚后目标已是 before 但 rollback 源仍存在，状态含糊");
                DeleteControlled(discardPath, "rollback discard");
                WriteStableFromBefore(paths, journal);
                return true;
            }
            if (rollbackPath == null || !File.Exists(rollbackPath)) throw new InvalidDataException("ROLLBACK_INTENT 缺少 rollback 源，拒绝继续");
            // If the discard already existed, File.Replace could not place the replaced target
            // there, so an incomplete rollback with a discard is refused.
            if (File.Exists(discardPath)) throw new InvalidDataException("回滚尚未完成但 discard 已存在，状态含糊");
            FontFileDigest.Require(policy, rollbackPath, journal.BeforeBytes, journal.BeforeSha256, "rollback 源");
            policy.EnsureSafeTarget(paths);
            ValidateImmediatelyBeforeReplace(FontInstallReplaceKind.RollbackRecovery, paths);
            // Repeats the interrupted rollback swap: the rollback becomes the target and the
            // current target moves to the discard path.
            File.Replace(rollbackPath, paths.TargetPath, discardPath, false);
            InvokeAfterRollbackReplace(paths.TargetPath);
            FontFileDigest.Require(policy, paths.TargetPath, journal.BeforeBytes, journal.BeforeSha256, "回滚后目标字体");
            DeleteControlled(discardPath, "rollback discard");
            WriteStableFromBefore(paths, journal);
            return true;
        }

        private void ExecuteRollback(FontInstallPaths paths, FontTransactionJournal active, string rollbackPath)
        {
            // The discard name is reserved before the journal changes, and an existing file or
            // directory there aborts the rollback.
            string discardPath = policy.RecoveryDiscardPath(paths, active.TransactionId);
            RefuseExistingArtifact(discardPath, "rollback discard");
            active.State = "ROLLBACK_INTENT";
            // The journal is rewritten with ROLLBACK_INTENT and the discard name before the swap,
            // so an interruption is resumed by the last branch of RecoverPendingLocked.
            active.StageFileName = Path.GetFileName(discardPath);
            journals.Write(paths, active);
            policy.EnsureSafeTarget(paths);
            ValidateImmediatelyBeforeReplace(FontInstallReplaceKind.AutomaticRollback, paths);
            File.Replace(rollbackPath, paths.TargetPath, discardPath, false);
            InvokeAfterRollbackReplace(paths.TargetPath);
            FontFileDigest.Require(policy, paths.TargetPath, active.BeforeBytes, active.BeforeSha256, "自动回滚后目标字体");
            DeleteControlled(discardPath, "rollback discard");
            WriteStableFromBefore(paths, active);
        }

        private void WriteStableFromBefore(FontInstallPaths paths, FontTransactionJournal active)
        {
            // A transaction that started with no target records an empty hash and 0 bytes as its
            // stable state.
            journals.Write(paths, FontTransactionJournal.StableAt(paths.ClientRoot, active.BeforeAbsent ? string.Empty : active.BeforeSha256, active.BeforeAbsent ? 0L : active.BeforeBytes));
        }

        private Exception WrapAfterRecovery(FontInstallPaths paths, Exception exception, string label)
        {
            try
            {
                // Recovery runs under the caller's lock and uses the journal that the failed
                // CommitWrite left behind.
                RecoverPendingLocked(paths);
            }
            catch (FontInstallSimulatedProcessTerminationException)
            {
                throw;
            }
            catch (Exception recoveryException)
            {
                // When recovery also fails, both exceptions are kept and the journal stays in
                // place, so later operations retry the same recovery or refuse.
                return new IOException(label + "失败，自动恢复也失败；journal 已保留并拒绝继续", new AggregateException(exception, recoveryException));
            }
            // When recovery succeeds, the original exception stays as the inner exception, and
            // only a shortened single-line form goes into the message.
            return new IOException(label + "失败，已自动恢复到操作前的文件：" + SafeMessage(exception), exception);
        }

        private FileDigest ReadLiveDigest(FontInstallPaths paths)
        {
            // Path safety is checked before the existence test, so a null result always means a
            // safe path with no file.
            policy.EnsureSafeTarget(paths);
            if (!File.Exists(paths.TargetPath)) return null;
            return FontFileDigest.Of(policy, paths.TargetPath, "目标字体");
        }

        private static void RequireLiveIs(FileDigest live, string sha256, long bytes, bool absent, string message)
        {
            // With absent set, the check passes only when the target does not exist; otherwise
            // both size and hash must match.
            bool matches = absent ? live == null : live != null && live.Matches(bytes, sha256);
            if (!matches) throw new InvalidDataException(message);
        }

        private FileStream OpenVerified(string path, long expectedBytes, string expectedSha256, string label)
        {
            // FileShare.Read keeps writers out while the stream is open, so the content hashed
            // here is the content later copied.
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
            try
            {
                policy.EnsureSafeExistingFile(path, label);
                // Safety is checked both by path and on the open handle, after opening, so the
                // checked file is the one being read.
                NativeFileSafety.ValidateOpenFile(stream, path, label);
                FileDigest digest = FontFileDigest.Of(stream);
                if (!digest.Matches(expectedBytes, expectedSha256)) throw new InvalidDataException(label + "身份不匹配");
                // Hashing read to the end; the position is rewound so the caller can read from the
                // start.
                stream.Position = 0L;
                return stream;
            }
            catch
            {
                // Any failure disposes the stream before rethrowing, so callers get either a
                // verified open stream or an exception.
                stream.Dispose();
                throw;
            }
        }

        private void CopyFlushed(Stream source, string destination)
        {
            byte[] buffer = new byte[BufferSize];
            // The source was read to its end while hashing, so it must be rewound before copying.
            source.Position = 0L;
            // CreateNew fails if the stage path already exists, and FileShare.None keeps others
            // off the file until it is closed.
            using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.WriteThrough))
            {
                NativeFileSafety.ValidateOpenFile(target, destination, "新建事务文件");
                while (true)
                {
                    int read = source.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    target.Write(buffer, 0, read);
                }
                // Flush(true) pushes the data to disk before the caller rehashes the stage and
                // moves to COMMIT_INTENT.
                target.Flush(true);
            }
        }

        private void DeleteControlled(string path, string label)
        {
            // A missing path is a no-op, so recovery steps can run again after an interruption
            // without failing.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            policy.EnsureSafeExistingFile(path, label);
            File.Delete(path);
        }

        private void RefuseExistingArtifact(string path, string label)
        {
            // Directories are refused too, since a directory at a transaction path would block the
            // later create, replace or move.
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException(label + " 路径已存在，拒绝覆盖");
        }

        /// <summary>
        /// Every ".bribetro-font-*" entry in the game folder must be named by the current journal.
        /// Any other entry makes every operation refuse to continue. Leftover probe files are the
        /// one exception and are deleted.
        /// </summary>
        private void EnsureNoUnrecordedResidue(FontInstallPaths paths, FontTransactionJournal journal)
        {
            // Holds only the names the current journal records; without a journal the set is
            // empty, so every entry except probe files is refused.
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            if (journal != null)
            {
                if (!string.IsNullOrEmpty(journal.StageFileName)) known.Add(journal.StageFileName);
                if (!string.IsNullOrEmpty(journal.RollbackFileName)) known.Add(journal.RollbackFileName);
            }
            // Only the top level is scanned, and names are compared ordinally, so an entry counts
            // only when it matches the journal's stored name exactly.
            foreach (string path in Directory.GetFileSystemEntries(paths.TargetDirectory, ".bribetro-font-*", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(path);
                if (name.StartsWith(".bribetro-font-probe-", StringComparison.Ordinal))
                {
                    DeleteControlled(path, "遗留可写性探针");
                    continue;
                }
                if (!known.Contains(name))
                {
                    throw new InvalidDataException("检测到 journal 未记录的游戏目录事务残留：" + name);
                }
                // A directory that has a recorded name is refused.
                if (!File.Exists(path)) throw new InvalidDataException("事务残留不是普通文件：" + name);
                policy.EnsureSafeExistingFile(path, "journal 记录的事务文件");
            }
        }

        private FontInstallResult Result(FontInstallPaths paths, FontInstallOutcome outcome, FontBackupAction action, bool recovered, string message)
        {
            // The target and backup are read again after the operation, so the result shows what
            // is on disk, early returns included.
            FileDigest live = ReadLiveDigest(paths);
            FontBackupSlot backup = backups.Read(paths);
            return new FontInstallResult
            {
                Outcome = outcome,
                TargetPath = paths.TargetPath,
                CurrentSha256 = live == null ? string.Empty : live.Sha256,
                CurrentBytes = live == null ? 0L : live.Bytes,
                BackupAvailable = backup.Available,
                BackupSha256 = backup.Sha256,
                BackupBytes = backup.Bytes,
                BackupPath = paths.BackupPayloadPath,
                BackupUnavailableReason = backup.UnavailableReason,
                BackupAction = action,
                RecoveryPerformed = recovered,
                Message = message
            };
        }

        private void InvokeAfterLock()
        {
            if (hooks != null && hooks.AfterLockAcquired != null) hooks.AfterLockAcquired();
        }

        /// <summary>
        /// A stage that cannot be read counts as not matching, which sends RecoverPendingLocked to
        /// its refusal instead of deleting anything.
        /// </summary>
        private bool StageStillEqualsDesired(string stagePath, FontTransactionJournal active)
        {
            try
            {
                FileDigest digest = FontFileDigest.Of(policy, stagePath, "竞态中止后的 stage");
                return digest.Matches(active.DesiredBytes, active.DesiredSha256);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        private void InvokeBeforeCommitWrite(string targetPath)
        {
            if (hooks != null && hooks.BeforeCommitWrite != null) hooks.BeforeCommitWrite(targetPath);
        }

        private void InvokeAfterReplace(string targetPath)
        {
            if (hooks != null && hooks.AfterReplaceBeforeVerification != null) hooks.AfterReplaceBeforeVerification(targetPath);
        }

        private void InvokeAfterRollbackReplace(string targetPath)
        {
            if (hooks != null && hooks.AfterRollbackReplaceBeforeVerification != null) hooks.AfterRollbackReplaceBeforeVerification(targetPath);
        }

        private void ValidateImmediatelyBeforeReplace(FontInstallReplaceKind replaceKind, FontInstallPaths paths)
        {
            // Only the four-argument constructor can leave the guard null; the production
            // constructors reject null.
            if (mutationGuard != null)
            {
                mutationGuard.ValidateImmediatelyBeforeReplace(replaceKind, paths.ClientRoot, paths.TargetPath);
            }
        }

        private static IFontInstallMutationGuard RequireProductionMutationGuard(IFontInstallMutationGuard guard)
        {
            if (guard == null) throw new ArgumentNullException("guard");
            return guard;
        }

        private static string SafeMessage(Exception exception)
        {
            // Line breaks become spaces, an empty message is replaced by the exception type's
            // name, and the result is cut to 240 characters; a 300-character message keeps only
            // its first 240.
            string message = exception.Message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (message.Length == 0) return exception.GetType().Name;
            return message.Length <= 240 ? message : message.Substring(0, 240);
        }
    }

    /// <summary>
    /// Stores the hashes of files this code installed, as a header line followed by one
    /// 64-character uppercase hex hash per line.
    /// </summary>
    internal sealed class FontWrittenLedger
    {
        /// <summary>
        /// The entry cap and byte cap are compatible: 512 lines of 65 bytes plus the 25-byte header
        /// come to 33,305 bytes, under the 65,536-byte read limit.
        /// </summary>
        private const int MaximumEntries = 512;
        private const int MaximumBytes = 65536;
        private const string Magic = "BRIBETRO-FONT-WRITTEN-V1";
        /// <summary>
        /// Only uppercase hex passes, so one lowercase line in the file discards the whole ledger
        /// on read, and Add ignores a lowercase hash.
        /// </summary>
        private static readonly Regex ShaPattern = new Regex("\\A[A-F0-9]{64}\\z", RegexOptions.CultureInvariant);
        private readonly FontInstallPathPolicy policy;

        internal FontWrittenLedger(FontInstallPathPolicy pathPolicy)
        {
            if (pathPolicy == null) throw new ArgumentNullException("pathPolicy");
            policy = pathPolicy;
        }

        internal List<string> Read(FontInstallPaths paths)
        {
            bool unreadable;
            return Read(paths, out unreadable);
        }

        /// <summary>unreadable is set when the ledger exists but could not be read now.</summary>
        private List<string> Read(FontInstallPaths paths, out bool unreadable)
        {
            unreadable = false;
            List<string> values = new List<string>();
            // A missing ledger is an empty list and is not marked unreadable, so Add creates a new
            // file.
            if (!File.Exists(paths.WrittenLedgerPath)) return values;
            try
            {
                policy.EnsureSafeExistingFile(paths.WrittenLedgerPath, "安装记录");
                byte[] bytes;
                using (FileStream stream = new FileStream(paths.WrittenLedgerPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                {
                    NativeFileSafety.ValidateOpenFile(stream, paths.WrittenLedgerPath, "安装记录");
                    // An oversized file reads as empty without setting unreadable, so a following
                    // Add rewrites the ledger with only its new hash.
                    if (stream.Length > MaximumBytes) return values;
                    bytes = new byte[checked((int)stream.Length)];
                    int cursor = 0;
                    while (cursor < bytes.Length)
                    {
                        int read = stream.Read(bytes, cursor, bytes.Length - cursor);
                        if (read <= 0) break;
                        cursor = checked(cursor + read);
                    }
                    // A short read also yields an empty list.
                    if (cursor != bytes.Length) return values;
                }
                // The throwing UTF-8 decoder turns invalid bytes into DecoderFallbackException,
                // which reads as an empty, not unreadable, ledger.
                string[] lines = new UTF8Encoding(false, true).GetString(bytes).Split('\n');
                // The header must be exact; a file with CRLF line endings keeps a trailing
                // carriage return on each line and fails this check or the hash pattern.
                if (lines.Length == 0 || !string.Equals(lines[0], Magic, StringComparison.Ordinal)) return values;
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                for (int index = 1; index < lines.Length; index = checked(index + 1))
                {
                    string line = lines[index];
                    if (line.Length == 0) continue;
                    // One malformed line discards every entry, not just that line.
                    if (!ShaPattern.IsMatch(line)) return new List<string>();
                    // Duplicates are dropped and first-seen order is kept, which fixes which
                    // entries Add trims first.
                    if (seen.Add(line)) values.Add(line);
                }
                return values;
            }
            catch (IOException)
            {
                // Only I/O and access errors set unreadable, which stops Add from overwriting a
                // ledger it could not read.
                unreadable = true;
                return new List<string>();
            }
            catch (UnauthorizedAccessException)
            {
                unreadable = true;
                return new List<string>();
            }
            catch (DecoderFallbackException)
            {
                return new List<string>();
            }
        }

        internal void Add(FontInstallPaths paths, string sha256)
        {
            if (string.IsNullOrEmpty(sha256) || !ShaPattern.IsMatch(sha256)) return;
            bool unreadable;
            List<string> values = Read(paths, out unreadable);
            // A ledger that is locked or unreadable now is kept as it is, not rewritten with this
            // one hash.
            if (unreadable || values.Contains(sha256)) return;
            values.Add(sha256);
            while (values.Count > MaximumEntries) values.RemoveAt(0);
            StringBuilder builder = new StringBuilder(Magic).Append('\n');
            foreach (string value in values) builder.Append(value).Append('\n');
            byte[] bytes = new UTF8Encoding(false).GetBytes(builder.ToString());
            // The temp file sits next to the ledger with a unique suffix, so File.Replace and
            // File.Move work within one directory.
            string temp = paths.WrittenLedgerPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    NativeFileSafety.ValidateOpenFile(stream, temp, "安装记录临时文件");
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(paths.WrittenLedgerPath))
                {
                    string old = paths.WrittenLedgerPath + ".old." + Guid.NewGuid().ToString("N");
                    // File.Replace swaps in the new content and keeps the previous ledger under a
                    // unique name, which is then deleted.
                    File.Replace(temp, paths.WrittenLedgerPath, old, false);
                    if (File.Exists(old)) File.Delete(old);
                }
                else
                {
                    File.Move(temp, paths.WrittenLedgerPath);
                }
            }
            finally
            {
                // Runs whether or not the swap happened; if Replace or Move consumed the temp file
                // there is nothing to delete, otherwise the leftover is removed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
