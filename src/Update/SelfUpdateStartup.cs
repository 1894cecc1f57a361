using System;
using System.IO;
using System.Globalization;

namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// The result of the update-transaction state machine at one startup.
    /// The caller only needs the boolean verdicts: whether to show the main
    /// window, and whether a NEW update may be offered this run.
    /// </summary>
    internal sealed class SelfUpdateStartupResult
    {
        internal SelfUpdateStartupOutcome Outcome;

        /// <summary>Main window must not be shown (helper/redirect/cleanup owns this run).</summary>
        internal bool MainWindowSuppressed;

        /// <summary>The startup sweep wrote `confirmed` this run.</summary>
        internal bool ConfirmedWritten;

        /// <summary>Old-version leftovers may still exist; do not offer a new
        /// update and do not delete the ticket (protects the leftovers).</summary>
        internal bool BlocksNewUpdate;

        /// <summary>A confirmed tx was cleaned and COMPLETELY cleaned.</summary>
        internal bool CleanupComplete;

        /// <summary>A confirmed tx was cleaned but something remains.</summary>
        internal bool CleanupPerformed;

        /// <summary>Leftover pending/ directories remaining after cancel.</summary>
        internal int PendingLeftovers;

        /// <summary>Only meaningful when Outcome == RedirectedToInstalledCopy:
        /// the installed copy to start. Null means do NOT start anything
        /// (this process still owns no running GUI, so this run just exits).</summary>
        internal string RedirectTargetPath;

        /// <summary>True when a confirmed tx may still exist and this run had to
        /// refuse to clean it because it is not trustworthy enough to touch.</summary>
        internal bool Degraded;

        internal string Reason = string.Empty;
    }

    /// <summary>
    /// The startup reader for the update-transaction ticket. Pure
    /// decision logic; the only side effects are performed through the
    /// injectable <see cref="SelfUpdatePaths"/>, <see cref="SelfUpdateTestHooks"/>,
    /// and the <see cref="ISelfUpdateHost"/> used to start the installed copy.
    /// </summary>
    internal static class SelfUpdateStartup
    {
        /// <summary>
        /// A confirmed ticket older than this is swept even if its helper process still appears to
        /// be alive.
        /// </summary>
        internal static readonly TimeSpan StaleConfirmationAge = TimeSpan.FromMinutes(10);

        internal static SelfUpdateStartupResult OnStartup(SelfUpdatePaths paths, ISelfUpdateHost host)
        {
            return OnStartup(paths, host, null);
        }

        internal static SelfUpdateStartupResult OnStartup(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (host == null) throw new ArgumentNullException("host");

            SelfUpdateStartupResult result = new SelfUpdateStartupResult();
            // Null when the path is empty or unparsable; later comparisons against the ticket then
            // fail closed.
            string selfPath = SafeFullPath(host.SelfExecutablePath);

            // (1) this exe lives under pending/ -> redirect to the ticket's
            //     installed copy and let THIS process exit entirely, owning
            //     nothing (it never adopted the ticket).
            if (paths.IsInsidePending(selfPath))
            {
                result.Outcome = SelfUpdateStartupOutcome.RedirectedToInstalledCopy;
                result.MainWindowSuppressed = true;
                string redirectReason;
                SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(paths, out redirectReason);
                string target = ticket == null ? null : SafeFullPath(ticket.TargetPath);
                // Without an existing installed target, nothing is started and RedirectTargetPath
                // stays null.
                if (target == null || !File.Exists(target))
                {
                    result.Reason = "pending-copy-without-installed-target:" + redirectReason;
                    return result;
                }
                try
                {
                    // Never start an installed copy whose path shape is unsafe.
                    SelfUpdatePathSafety.RequireSafeTarget(target, hooks);
                    host.StartProcess(target, string.Empty);
                    // Set only after StartProcess returns, so a failed start leaves it null.
                    result.RedirectTargetPath = target;
                    result.Reason = "started-installed-copy";
                }
                catch (Exception exception)
                {
                    result.Reason = "start-installed-copy-failed:" + exception.Message;
                }
                return result;
            }

            if (!File.Exists(paths.TicketPath))
            {
                result.Outcome = SelfUpdateStartupOutcome.NoTicket;
                result.Reason = "no-ticket";
                return result;
            }

            string readError;
            SelfUpdateTicket current = SelfUpdateTicketStore.Read(paths, out readError);
            if (current == null)
            {
                result.Outcome = SelfUpdateStartupOutcome.Unreadable;
                result.Reason = readError;
                return result;
            }

            // Each state branch returns its own result; other states fall through to Ignored and
            // the ticket is left as is.
            if (current.State == SelfUpdateTicketState.Consumed)
            {
                return RecoverConsumedTicket(paths, host, hooks, current, selfPath);
            }
            if (current.State == SelfUpdateTicketState.AwaitingConfirmation)
            {
                return ConfirmAwaiting(paths, host, current, selfPath, result);
            }
            if (current.State == SelfUpdateTicketState.Confirmed)
            {
                return SweepConfirmed(paths, host, hooks, current, result);
            }

            result.Outcome = SelfUpdateStartupOutcome.Ignored;
            result.Reason = "state-not-actionable-on-startup:" + SelfUpdateTicketStore.StateText(current.State);
            return result;
        }

        /// <summary>
        /// Recovers or cleanly fails a ticket left in the Consumed state.
        /// Mutates ticket state only to record that recovery actually completed.
        /// </summary>
        internal static SelfUpdateStartupResult RecoverConsumedTicket(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks, SelfUpdateTicket ticket, string selfPath)
        {
            SelfUpdateStartupResult result = new SelfUpdateStartupResult();
            result.Outcome = SelfUpdateStartupOutcome.ConsumedConflict;
            // Set first so every early return in recovery blocks a new update.
            result.BlocksNewUpdate = true;

            string targetPath;
            try
            {
                targetPath = SelfUpdatePathSafety.RequireLocalAbsoluteShape(ticket.TargetPath, "targetPath");
                // The pending path is only shape-checked here; its containment under the update
                // root is checked below.
                SelfUpdatePathSafety.RequireLocalAbsoluteShape(ticket.PendingPath, "pendingPath");
            }
            catch (InvalidDataException exception)
            {
                result.Reason = "consumed-ticket-path-unsafe:" + exception.Message;
                return result;
            }

            // The ticket sits under our own AppData, but it is not trusted on
            // its face: it must name THIS executable, and the pending payload
            // must stay inside our own update root.
            if (selfPath == null || !string.Equals(selfPath, targetPath, StringComparison.OrdinalIgnoreCase))
            {
                result.Reason = "consumed-ticket-not-bound-to-this-executable:self=" + (selfPath ?? "-") + " ticket=" + targetPath;
                return result;
            }
            if (!paths.IsInsidePending(ticket.PendingPath))
            {
                result.Reason = "consumed-ticket-pending-outside-update-root";
                return result;
            }

            string targetReason;
            if (!SelfUpdatePathSafety.IsSafeRegularFile(targetPath, "target", hooks, out targetReason))
            {
                result.Reason = "consumed-target-not-a-safe-regular-file:" + targetReason;
                return result;
            }

            string recordedCurrent = ticket.TargetCurrentSha256;
            string payloadSha = ticket.PendingSha256;

            string currentSha;
            try { currentSha = SelfUpdateAtomicFile.Sha256OfFile(targetPath); }
            catch (IOException exception)
            {
                result.Reason = "consumed-target-digest-failed:" + exception.Message;
                return result;
            }

            // The staged copy and the rollback copy sit beside the target under fixed suffixes.
            string stagedNew = targetPath + ".new";
            string targetOld = targetPath + ".old";

            // The hash alone decides the phase: the target still has the original bytes, so the
            // replace never happened.
            if (string.Equals(currentSha, recordedCurrent, StringComparison.Ordinal))
            {
                // (a) failure before the replace committed -> transaction
                //     canceled. Safe to remove ONLY evidence we can prove is
                //     ours.
                return CancelBeforeReplace(paths, host, hooks, ticket, targetPath, stagedNew, targetOld, payloadSha, result);
            }

            // The target now holds the payload bytes, so the replace committed. Any third value is
            // left untouched.
            if (string.Equals(currentSha, payloadSha, StringComparison.Ordinal))
            {
                // (b) the commit completed -> this exe IS the new version.
                return RecoverAfterReplace(paths, host, hooks, ticket, targetPath, targetOld, recordedCurrent, result);
            }

            result.Reason = "consumed-target-is-a-third-value:target=" + Short(currentSha) + " old=" + Short(recordedCurrent) + " new=" + Short(payloadSha) + " targetOldPresent=" + File.Exists(targetOld);
            return result;
        }

        private static SelfUpdateStartupResult CancelBeforeReplace(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks, SelfUpdateTicket ticket, string targetPath, string stagedNew, string targetOld, string payloadSha, SelfUpdateStartupResult result)
        {
            // A present .old with original target bytes is ambiguous, so cancel refuses rather
            // than delete anything.
            if (File.Exists(targetOld))
            {
                // `.old` only exists because a replace happened (or was about
                // to be undone). Cancel must never make that state worse.
                result.Reason = "consumed-target-is-old-but-target-old-exists";
                return result;
            }

            // Ownership gate (1): a helper that is still alive must not have
            // its owned leftovers touched.
            if (ticket.HasHelperPid && host.IsProcessAlive(ticket.HelperPid))
            {
                result.Reason = "consumed-helper-still-alive:" + ticket.HelperPid.ToString(CultureInfo.InvariantCulture);
                return result;
            }

            string reason;
            // A .new that exists but cannot be proved ours blocks the whole cancel, so no evidence
            // is deleted.
            if (File.Exists(stagedNew) && !IsOwnedStagedFile(stagedNew, ticket, payloadSha, hooks, out reason))
            {
                // Ownership gate (2): `.new` is evidence of THIS transaction
                // only if we can PROVE it. Otherwise it is left untouched and
                // the ticket stays Consumed, so a future run can retry.
                result.Reason = "consumed-staged-file-not-provably-ours:" + reason;
                return result;
            }

            int leftovers = 0;
            if (File.Exists(stagedNew) && !SelfUpdateApplier.TryDelete(stagedNew, hooks)) leftovers++;
            SelfUpdateCleanupResult cleanup = SelfUpdateApplier.CleanupConfirmedTransaction(paths, targetPath, hooks);
            leftovers += cleanup.Leftovers;

            result.Outcome = SelfUpdateStartupOutcome.CanceledConsumedBeforeReplace;
            result.CleanupPerformed = true;
            // Complete only when every leftover is gone and the ticket file itself was deleted.
            result.CleanupComplete = (leftovers == 0 && cleanup.TicketDeleted);
            result.PendingLeftovers = leftovers;
            result.BlocksNewUpdate = leftovers != 0;
            result.Reason = "commit-did-not-happen-transaction-canceled";
            return result;
        }

        private static SelfUpdateStartupResult RecoverAfterReplace(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks, SelfUpdateTicket ticket, string targetPath, string targetOld, string recordedCurrent, SelfUpdateStartupResult result)
        {
            // Recovery is only trusted if the old bytes are still the exact
            // original behind the reparse-safe boundary. NEVER infer and never
            // guess which bytes belong where.
            string reason;
            // Leaves the ticket Consumed and marks the result Degraded whenever .old cannot be
            // proved to be the exact original.
            if (!SelfUpdatePathSafety.IsSafeRegularFile(targetOld, "target.old", hooks, out reason))
            {
                result.Degraded = true;
                result.Reason = "consumed-recovered-but-rollback-evidence-unusable:" + reason;
                return result;
            }
            string oldSha;
            try { oldSha = SelfUpdateAtomicFile.Sha256OfFile(targetOld); }
            catch (IOException exception)
            {
                result.Degraded = true;
                result.Reason = "consumed-target-old-digest-failed:" + exception.Message;
                return result;
            }
            if (!string.Equals(oldSha, recordedCurrent, StringComparison.Ordinal))
            {
                result.Degraded = true;
                result.Reason = "consumed-target-old-digest-mismatch:" + Short(oldSha) + "!=" + Short(recordedCurrent);
                return result;
            }

            // This process already IS the new version: advance instead of
            // showing the stale "please restart" message.
            try { SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.AwaitingConfirmation, host.UtcNow); }
            catch (IOException exception)
            {
                result.Degraded = true;
                result.Reason = "consumed-awaiting-write-failed:" + exception.Message;
                return result;
            }

            // A version mismatch stops at AwaitingConfirmation and never writes Confirmed.
            if (!string.Equals(ticket.ToVersion, host.SelfVersion, StringComparison.Ordinal))
            {
                result.Degraded = true;
                result.Reason = "consumed-recovered-but-version-mismatch:self=" + host.SelfVersion + " ticket=" + ticket.ToVersion;
                return result;
            }

            try { SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.Confirmed, host.UtcNow); }
            catch (IOException exception)
            {
                result.Degraded = true;
                result.Reason = "consumed-confirm-write-failed:" + exception.Message;
                return result;
            }

            result.Outcome = SelfUpdateStartupOutcome.RecoveredConsumedAfterReplace;
            result.ConfirmedWritten = true;
            result.BlocksNewUpdate = false;
            result.Reason = "commit-happened-state-converged-to-confirmed";
            return result;
        }

        private static bool IsOwnedStagedFile(string newPath, SelfUpdateTicket ticket, string payloadSha, SelfUpdateTestHooks hooks, out string reason)
        {
            if (!SelfUpdatePathSafety.IsSafeRegularFile(newPath, "target.new", hooks, out reason)) return false;

            long length;
            try { length = new FileInfo(newPath).Length; }
            catch (IOException exception) { reason = "length:" + exception.Message; return false; }

            // A full-length copy is accepted only if its hash matches the payload hash.
            if (length == ticket.PendingBytes)
            {
                string sha;
                try { sha = SelfUpdateAtomicFile.Sha256OfFile(newPath); }
                catch (IOException exception) { reason = "digest:" + exception.Message; return false; }
                if (string.Equals(sha, payloadSha, StringComparison.Ordinal))
                {
                    reason = "complete-staged-copy";
                    return true;
                }
                reason = "digest-mismatch:" + Short(sha);
                return false;
            }

            // Partial copy: only provable while the complete pending payload
            // is still present and matches the ticket.
            if (length > ticket.PendingBytes)
            {
                reason = "longer-than-pending-payload";
                return false;
            }
            // A partial copy can only be proved against the pending payload, which must still be
            // present and still match the ticket hash.
            if (!File.Exists(ticket.PendingPath))
            {
                reason = "partial-and-pending-payload-gone";
                return false;
            }
            string pendingSha;
            try { pendingSha = SelfUpdateAtomicFile.Sha256OfFile(ticket.PendingPath); }
            catch (IOException exception) { reason = "pending-digest:" + exception.Message; return false; }
            if (!string.Equals(pendingSha, payloadSha, StringComparison.Ordinal))
            {
                reason = "pending-payload-no-longer-matches-ticket";
                return false;
            }
            try
            {
                if (!IsPrefixOf(newPath, ticket.PendingPath, length))
                {
                    reason = "partial-copy-is-not-a-prefix-of-the-pending-payload";
                    return false;
                }
            }
            catch (IOException exception) { reason = "prefix-compare:" + exception.Message; return false; }
            reason = "partial-staged-copy-proved-by-prefix";
            return true;
        }

        /// <summary>
        /// Compares the first length bytes in 64 KiB chunks. A short read on either file counts as
        /// a mismatch. For example, 150000 bytes are read as 65536, 65536 and 18928.
        /// </summary>
        private static bool IsPrefixOf(string candidate, string source, long length)
        {
            using (FileStream candidateStream = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            using (FileStream sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                byte[] candidateBuffer = new byte[65536];
                byte[] sourceBuffer = new byte[65536];
                long remaining = length;
                while (remaining > 0)
                {
                    int want = (int)Math.Min(candidateBuffer.Length, remaining);
                    if (!ReadExactly(candidateStream, candidateBuffer, want) || !ReadExactly(sourceStream, sourceBuffer, want)) return false;
                    for (int i = 0; i < want; i++) if (candidateBuffer[i] != sourceBuffer[i]) return false;
                    remaining -= want;
                }
                return true;
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so this loops; a read of 0 means end
        /// of file came first.
        /// </summary>
        private static bool ReadExactly(FileStream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0) return false;
                total += read;
            }
            return true;
        }

        private static SelfUpdateStartupResult ConfirmAwaiting(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTicket ticket, string selfPath, SelfUpdateStartupResult result)
        {
            // Compare the ticket BEFORE touching its state.
            if (!string.Equals(ticket.ToVersion, host.SelfVersion, StringComparison.Ordinal))
            {
                result.Outcome = SelfUpdateStartupOutcome.Ignored;
                result.Reason = "awaiting-but-version-mismatch:self=" + host.SelfVersion + " ticket=" + ticket.ToVersion;
                return result;
            }

            // Only the installed copy the ticket names may confirm; a copy running from elsewhere
            // leaves the ticket unchanged.
            string ticketTarget = SafeFullPath(ticket.TargetPath);
            if (ticketTarget == null || selfPath == null || !string.Equals(ticketTarget, selfPath, StringComparison.OrdinalIgnoreCase))
            {
                result.Outcome = SelfUpdateStartupOutcome.Ignored;
                result.Reason = "awaiting-but-not-the-installed-copy";
                return result;
            }

            try { SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.Confirmed, host.UtcNow); }
            catch (IOException exception)
            {
                result.Outcome = SelfUpdateStartupOutcome.Ignored;
                result.Reason = "confirm-write-failed:" + exception.Message;
                return result;
            }

            result.Outcome = SelfUpdateStartupOutcome.Confirmed;
            result.ConfirmedWritten = true;
            result.Reason = "confirmed";
            return result;
        }

        private static SelfUpdateStartupResult SweepConfirmed(SelfUpdatePaths paths, ISelfUpdateHost host, SelfUpdateTestHooks hooks, SelfUpdateTicket ticket, SelfUpdateStartupResult result)
        {
            bool helperAlive = ticket.HasHelperPid && host.IsProcessAlive(ticket.HelperPid);
            // Example: ConfirmedAt 12:00 and now 12:11 gives 11 minutes, which is over the
            // 10-minute limit, so the sweep proceeds despite a live helper.
            bool agedOut = ticket.HasConfirmedAt && host.UtcNow.ToUniversalTime() - ticket.ConfirmedAtUtc > StaleConfirmationAge;
            if (helperAlive && !agedOut)
            {
                result.Outcome = SelfUpdateStartupOutcome.Ignored;
                result.Reason = "helper-still-cleaning:" + ticket.HelperPid.ToString(CultureInfo.InvariantCulture);
                return result;
            }

            // The target may be null here if the ticket path does not parse; it is passed through
            // as is.
            string targetPath = SafeFullPath(ticket.TargetPath);
            SelfUpdateCleanupResult sweep = SelfUpdateApplier.CleanupConfirmedTransaction(paths, targetPath, hooks);
            result.Outcome = SelfUpdateStartupOutcome.StaleCleanup;
            result.CleanupPerformed = true;
            result.CleanupComplete = sweep.Complete;
            result.PendingLeftovers = sweep.Leftovers;
            // The ticket is kept while leftovers remain, so no new update may replace it.
            result.BlocksNewUpdate = !sweep.Complete;
            result.Reason = sweep.Complete
                ? (helperAlive ? "confirmed-but-aged" : "confirmed-helper-gone")
                : "cleanup-incomplete-ticket-kept:" + string.Join(",", sweep.Remaining.ToArray());
            return result;
        }

        private static string Short(string sha256)
        {
            if (string.IsNullOrEmpty(sha256)) return "-";
            // Shortens hashes to 16 characters for reason strings only; never use the result for
            // comparisons.
            return sha256.Length <= 16 ? sha256 : sha256.Substring(0, 16);
        }

        private static string SafeFullPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            try { return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
        }
    }
}
