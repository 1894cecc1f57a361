using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// The hidden <c>--apply-update</c> role, run by the newly downloaded file. It performs the whole
    /// gated transaction and nothing else: no UI, no async, no network, no downloading and no external
    /// update program. The previous copy is kept as <c>.old</c> until the restarted target confirms, and
    /// a confirmation timeout restores it.
    /// </summary>
    internal static class SelfUpdateApplier
    {
        /// <summary>
        /// The helper's switch takes no version or path on its command line. The ticket is the whole
        /// contract, so a caller supplied value never chooses what to apply.
        /// </summary>
        internal const string Switch = "--apply-update";

        /// <summary>
        /// Runs the helper transaction from ticket check to confirmation or rollback. Every early
        /// return before the consume write leaves the target untouched. After it, a failure is
        /// reported through Fail or Rollback, never Refuse. The result always carries the last
        /// completed step for diagnosis.
        /// </summary>
        internal static SelfUpdateApplyResult Run(SelfUpdatePaths paths, ISelfUpdateHost host,
            SelfUpdateApplyOptions options)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (host == null) throw new ArgumentNullException("host");
            // A null options object means defaults, so callers may pass nothing. Null paths or
            // host are caller errors and throw.
            if (options == null) options = new SelfUpdateApplyOptions();
            SelfUpdateTestHooks hooks = options.Hooks;
            SelfUpdateApplyResult result = new SelfUpdateApplyResult();
            string readError;
            SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(paths, out readError);
            if (ticket == null)
            {
                // An unreadable ticket authorizes nothing.
                return Refuse(result, "ticket-unusable:" + readError);
            }
            if (ticket.State != SelfUpdateTicketState.Issued)
            {
                // A ticket that has already left the issued state is never applied again.
                return Refuse(result, "ticket-state-not-issued:" + SelfUpdateTicketStore.StateText(ticket.State));
            }
            // The expiry is compared in UTC, so a host clock reported in another offset still
            // compares against the UTC expiry stored on the ticket.
            DateTimeOffset now = host.UtcNow.ToUniversalTime();
            if (now > ticket.ExpiresAtUtc)
            {
                return Refuse(result, "ticket-expired");
            }
            // Refuse to race another alive helper that claimed this ticket first. A dead or absent
            // claimant is not evidence against us.
            if (ticket.HasHelperPid && ticket.HelperPid != host.CurrentProcessId
                && host.IsProcessAlive(ticket.HelperPid))
            {
                return Refuse(result, "another-helper-alive:"
                    + ticket.HelperPid.ToString(CultureInfo.InvariantCulture));
            }
            // Recorded so a later reader can tell a live helper from an abandoned one.
            ticket.HelperPid = host.CurrentProcessId;
            try
            {
                SelfUpdateTicketStore.Write(paths, ticket);
            }
            catch (IOException error)
            {
                return Refuse(result, "helper-pid-write-failed:" + error.Message);
            }
            catch (UnauthorizedAccessException error)
            {
                return Refuse(result, "helper-pid-write-denied:" + error.Message);
            }
            Step(result, hooks, SelfUpdateStep.TicketAccepted);
            string selfPath = host.SelfExecutablePath;
            string expectedSha;
            try
            {
                // The running helper hashes its own file, so a ticket only authorizes the exact
                // bytes the initiator verified, not whatever file happened to be launched with the
                // switch.
                expectedSha = SelfUpdateAtomicFile.Sha256OfFile(selfPath);
            }
            catch (IOException error)
            {
                return Refuse(result, "self-digest-failed:" + error.Message);
            }
            if (!string.Equals(expectedSha, ticket.PendingSha256, StringComparison.Ordinal))
            {
                // Deliberately unspecific: the helper only proceeds if it is exactly the recorded payload.
                return Refuse(result, "self-digest-mismatch");
            }
            Step(result, hooks, SelfUpdateStep.SelfDigestVerified);
            string targetPath;
            string targetDirectory;
            try
            {
                // The target comes from the ticket, never from the command line, and is
                // re-validated here because the path may have changed shape since it was issued.
                targetPath = SelfUpdatePathSafety.RequireSafeTarget(ticket.TargetPath, hooks);
                targetDirectory = Path.GetDirectoryName(targetPath);
                if (!File.Exists(targetPath))
                {
                    return Refuse(result, "target-missing");
                }
                if (!SelfUpdatePathSafety.IsDirectoryWritable(targetDirectory, hooks))
                {
                    return Refuse(result, "target-directory-not-writable");
                }
            }
            catch (InvalidDataException error)
            {
                return Refuse(result, "target-unsafe:" + error.Message);
            }
            catch (IOException error)
            {
                return Refuse(result, "target-unsafe:" + error.Message);
            }
            Step(result, hooks, SelfUpdateStep.TargetPathValidated);
            // Give the caller time to actually exit before the target is touched.
            DateTimeOffset initiatorDeadline = host.UtcNow.Add(options.InitiatorWaitLimit);
            // A pid of zero or below counts as not alive in the system host, so a ticket without
            // an initiator pid skips the wait entirely.
            while (host.IsProcessAlive(ticket.InitiatorPid))
            {
                if (host.UtcNow >= initiatorDeadline)
                {
                    // The target has not been touched yet, so giving up is free; a later launch of the
                    // Manager can issue a fresh ticket.
                    result.Outcome = SelfUpdateApplyOutcome.GaveUpInitiatorTimeout;
                    result.Reason = "initiator-still-running";
                    return result;
                }
                host.Sleep(options.PollInterval);
            }
            Step(result, hooks, SelfUpdateStep.InitiatorExited);
            string currentTargetSha;
            try
            {
                // This is rechecked after the initiator exits, because the initiator could still
                // have written the target while it was running.
                currentTargetSha = SelfUpdateAtomicFile.Sha256OfFile(targetPath);
            }
            catch (IOException error)
            {
                return Refuse(result, "target-digest-failed:" + error.Message);
            }
            if (!string.Equals(currentTargetSha, ticket.TargetCurrentSha256, StringComparison.Ordinal))
            {
                // The target changed since the ticket was issued. It is refused rather than second-guessed.
                return Refuse(result, "target-digest-mismatch");
            }
            Step(result, hooks, SelfUpdateStep.TargetDigestVerified);
            try
            {
                // Sole writer from here on, so the state has to hit the disk before anything else touches
                // the target.
                SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.Consumed, host.UtcNow);
            }
            catch (IOException error)
            {
                return Refuse(result, "consume-write-failed:" + error.Message);
            }
            catch (UnauthorizedAccessException error)
            {
                return Refuse(result, "consume-write-denied:" + error.Message);
            }
            result.TicketConsumed = true;
            Step(result, hooks, SelfUpdateStep.MarkedConsumed);
            string newPath = targetPath + ".new";
            string oldPath = targetPath + ".old";
            try
            {
                if (File.Exists(newPath))
                {
                    // A leftover <c>.new</c> is never evidence that the current target is good; it is swept
                    // before the copy so the copy itself needs no overwrite flag.
                    File.Delete(newPath);
                }
                // CopyWithFlush opens the destination with CreateNew, which is why the leftover
                // .new is deleted first. Without that delete, the copy would throw on a stale
                // file.
                CopyWithFlush(selfPath, newPath);
                // This test hook runs after the write and before the digest, so tampering injected
                // here must be caught by the check below.
                if (hooks != null && hooks.AfterStagedFileWritten != null)
                {
                    hooks.AfterStagedFileWritten.Invoke(newPath);
                }
            }
            catch (IOException error)
            {
                TryDelete(newPath);
                return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "stage-write-failed:" + error.Message);
            }
            catch (UnauthorizedAccessException error)
            {
                TryDelete(newPath);
                return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "stage-write-denied:" + error.Message);
            }
            Step(result, hooks, SelfUpdateStep.StagedNewFile);
            // The digest is recomputed from what the disk now holds, not trusted from the copy.
            string stagedSha;
            try
            {
                stagedSha = SelfUpdateAtomicFile.Sha256OfFile(newPath);
            }
            catch (IOException error)
            {
                TryDelete(newPath);
                return Fail(result, SelfUpdateApplyOutcome.StagedDigestMismatch, "staged-digest-failed:" + error.Message);
            }
            if (!string.Equals(stagedSha, ticket.PendingSha256, StringComparison.Ordinal))
            {
                TryDelete(newPath);
                return Fail(result, SelfUpdateApplyOutcome.StagedDigestMismatch, "staged-digest-mismatch");
            }
            Step(result, hooks, SelfUpdateStep.StagedDigestVerified);
            try
            {
                // The previous copy is kept as <c>.old</c> by the replace itself, for the rollback.
                if (File.Exists(oldPath))
                {
                    // File.Replace needs the backup name to be free. A stale .old from an earlier
                    // run is dropped so the backup holds exactly the version being replaced now.
                    File.Delete(oldPath);
                }
                // This swaps .new in as the target and moves the previous target to .old in one
                // call, so no moment exists where the target path is absent.
                File.Replace(newPath, targetPath, oldPath, false);
            }
            catch (IOException error)
            {
                TryDelete(newPath);
                return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "replace-failed:" + error.Message);
            }
            catch (UnauthorizedAccessException error)
            {
                TryDelete(newPath);
                return Fail(result, SelfUpdateApplyOutcome.ReplaceFailed, "replace-denied:" + error.Message);
            }
            result.TargetReplaced = true;
            Step(result, hooks, SelfUpdateStep.Replaced);
            try
            {
                SelfUpdateTicketStore.Advance(paths, ticket, SelfUpdateTicketState.AwaitingConfirmation, host.UtcNow);
            }
            catch (IOException error)
            {
                // The target is already replaced but the ticket still says Consumed. Rollback only
                // acts on AwaitingConfirmation, so this state is left as Indeterminate rather than
                // guessed at.
                return Fail(result, SelfUpdateApplyOutcome.Indeterminate, "awaiting-write-failed:" + error.Message);
            }
            Step(result, hooks, SelfUpdateStep.MarkedAwaitingConfirmation);
            try
            {
                host.StartProcess(targetPath, string.Empty);
            }
            catch (Exception error)
            {
                // The timeout below is what turns this into a rollback; a start failure is not itself a
                // decision, because a slow start must still be allowed to confirm.
                result.Trace.Add("start-target-failed:" + error.Message);
            }
            Step(result, hooks, SelfUpdateStep.TargetStarted);
            // If the started target never confirms, the ticket stays <c>awaiting-confirmation</c> and the
            // timeout below restores the previous version.
            DateTimeOffset confirmationDeadline = host.UtcNow.Add(options.ConfirmationWaitLimit);
            while (true)
            {
                // A missing ticket can mean the new Manager confirmed and cleaned up itself.
                // Success is only claimed if the target digest matches the payload.
                if (!File.Exists(paths.TicketPath))
                {
                    // The ticket is gone: this only counts as success if the target holds this release's bytes.
                    string finalSha = SafeDigest(targetPath);
                    if (string.Equals(finalSha, ticket.PendingSha256, StringComparison.Ordinal))
                    {
                        // CleanupComplete here comes from the leftover count alone. TicketDeleted
                        // is irrelevant because the ticket was already absent.
                        SelfUpdateCleanupResult vanishedCleanup = CleanupConfirmedTransaction(paths, targetPath, hooks);
                        result.PendingLeftovers = vanishedCleanup.Leftovers;
                        result.CleanupComplete = vanishedCleanup.Leftovers == 0;
                        // Leftovers that cannot be removed yet do not change the verdict: the new Manager
                        // is in place.
                        result.Outcome = SelfUpdateApplyOutcome.SucceededTicketVanished;
                        result.Reason = "ticket-vanished-target-is-new";
                        return result;
                    }
                    // Not this release: nothing is claimed on evidence that was not gathered.
                    result.Outcome = SelfUpdateApplyOutcome.Indeterminate;
                    result.Reason = "ticket-vanished-target-unknown:" + (finalSha ?? "unreadable");
                    return result;
                }
                string readWhileWaitError;
                SelfUpdateTicket current = SelfUpdateTicketStore.Read(paths, out readWhileWaitError);
                // A read failure while waiting is not fatal. current stays null and polling
                // continues until the deadline.
                if (current != null && current.State == SelfUpdateTicketState.Confirmed)
                {
                    Step(result, hooks, SelfUpdateStep.ConfirmationObserved);
                    SelfUpdateCleanupResult cleanup = CleanupConfirmedTransaction(paths, targetPath, hooks);
                    result.PendingLeftovers = cleanup.Leftovers;
                    result.CleanupComplete = cleanup.Complete;
                    result.Outcome = SelfUpdateApplyOutcome.Succeeded;
                    result.Reason = cleanup.Complete
                        ? "confirmed"
                        : "confirmed-cleanup-deferred:" + string.Join(",", cleanup.Remaining.ToArray());
                    return result;
                }
                if (host.UtcNow >= confirmationDeadline)
                {
                    // Rollback needs the ticket to still say AwaitingConfirmation at the deadline.
                    // Any other state means something else advanced it, and the helper does not
                    // override that.
                    if (current != null && current.State == SelfUpdateTicketState.AwaitingConfirmation)
                    {
                        return Rollback(result, host, targetPath, oldPath);
                    }
                    // The ticket can no longer even be read or shows a state the timeout is not allowed
                    // to act on. Doing nothing is the only non-silent outcome left.
                    result.Outcome = SelfUpdateApplyOutcome.Indeterminate;
                    result.Reason = "timeout-ticket-unreadable-or-advanced:" + readWhileWaitError;
                    return result;
                }
                host.Sleep(options.PollInterval);
            }
        }

        /// <summary>
        /// Restores .old over the target, keeping the rejected new file under a unique discard name
        /// first, then removes it. A missing .old ends in RollbackFailed with the target unchanged.
        /// </summary>
        private static SelfUpdateApplyResult Rollback(SelfUpdateApplyResult result, ISelfUpdateHost host,
            string targetPath, string oldPath)
        {
            if (!File.Exists(oldPath))
            {
                result.Outcome = SelfUpdateApplyOutcome.RollbackFailed;
                result.Reason = "rollback-source-missing";
                return result;
            }
            // A fresh GUID per call keeps this backup name from colliding with a leftover of an
            // earlier rollback, so File.Replace never fails on an occupied name.
            string discardPath = targetPath + ".discard." + Guid.NewGuid().ToString("N");
            try
            {
                // .old is consumed by this move, so a second rollback attempt has no source and
                // reports rollback-source-missing.
                File.Replace(oldPath, targetPath, discardPath, false);
                TryDelete(discardPath);
            }
            catch (IOException error)
            {
                result.Outcome = SelfUpdateApplyOutcome.RollbackFailed;
                result.Reason = "rollback-replace-failed:" + error.Message;
                return result;
            }
            catch (UnauthorizedAccessException error)
            {
                result.Outcome = SelfUpdateApplyOutcome.RollbackFailed;
                result.Reason = "rollback-replace-denied:" + error.Message;
                return result;
            }
            result.RolledBack = true;
            try
            {
                host.StartProcess(targetPath, string.Empty);
            }
            catch (Exception error)
            {
                // The previous file is back; staying closed afterwards would only look like a crash to
                // the user.
                result.Trace.Add("restart-after-rollback-failed:" + error.Message);
            }
            result.Outcome = SelfUpdateApplyOutcome.RolledBack;
            result.Reason = "confirmation-timeout";
            return result;
        }

        /// <summary>
        /// Removes the leftovers of one confirmed transaction (the retained <c>&lt;exe&gt;.old</c> and the
        /// whole pending area), and only then the ticket. The order is the point: the ticket is only
        /// deleted once nothing it accounts for is left.
        /// </summary>
        internal static SelfUpdateCleanupResult CleanupConfirmedTransaction(SelfUpdatePaths paths, string targetPath,
            SelfUpdateTestHooks hooks)
        {
            SelfUpdateCleanupResult result = new SelfUpdateCleanupResult();
            if (!string.IsNullOrEmpty(targetPath))
            {
                string oldPath = targetPath + ".old";
                if (File.Exists(oldPath) && !TryDelete(oldPath, hooks))
                {
                    result.Remaining.Add(oldPath);
                }
            }
            // Everything under the pending root is removed, including the downloaded helper copy.
            // A file locked because it is still running is reported as remaining.
            result.Remaining.AddRange(TryDeleteTree(paths.PendingRoot, hooks));
            result.Leftovers = result.Remaining.Count;
            // Any leftover keeps the ticket, so a later run still knows there is cleanup to
            // finish.
            if (result.Leftovers != 0)
            {
                return result;
            }
            try
            {
                SelfUpdateTicketStore.Delete(paths);
                // Success is judged by the file being absent afterwards, not by Delete returning
                // without an exception.
                result.TicketDeleted = !File.Exists(paths.TicketPath);
            }
            catch (IOException)
            {
                result.TicketDeleted = false;
            }
            catch (UnauthorizedAccessException)
            {
                result.TicketDeleted = false;
            }
            if (!result.TicketDeleted)
            {
                result.Remaining.Add(paths.TicketPath);
                result.Leftovers = result.Remaining.Count;
            }
            return result;
        }

        /// <summary>
        /// Tries to delete the whole tree; what cannot be removed right now is named so the caller can
        /// report an honest leftover count instead of a binary success.
        /// </summary>
        private static List<string> TryDeleteTree(string root, SelfUpdateTestHooks hooks)
        {
            List<string> remaining = new List<string>();
            if (!Directory.Exists(root))
            {
                return remaining;
            }
            string[] files;
            try
            {
                files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            }
            catch (IOException)
            {
                remaining.Add(root);
                return remaining;
            }
            catch (UnauthorizedAccessException)
            {
                remaining.Add(root);
                return remaining;
            }
            for (int index = 0; index < files.Length; index++)
            {
                if (!TryDelete(files[index], hooks))
                {
                    remaining.Add(files[index]);
                }
            }
            // The directory delete is only attempted once every file is gone. A locked file then
            // reports that file itself rather than the root.
            if (remaining.Count == 0)
            {
                try
                {
                    Directory.Delete(root, true);
                }
                catch (IOException)
                {
                    remaining.Add(root);
                }
                catch (UnauthorizedAccessException)
                {
                    remaining.Add(root);
                }
            }
            return remaining;
        }

        internal static bool TryDelete(string path)
        {
            return TryDelete(path, null);
        }

        internal static bool TryDelete(string path, SelfUpdateTestHooks hooks)
        {
            // A null or empty path counts as already deleted.
            if (string.IsNullOrEmpty(path))
            {
                return true;
            }
            // Test seam: reports the path as still locked without touching it.
            if (hooks != null && hooks.BlockDelete != null && hooks.BlockDelete(Path.GetFullPath(path)))
            {
                return false;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // The result reflects what the disk shows after the attempt, so a file that
                // reappears or was never removed reports false.
                return !File.Exists(path);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void CopyWithFlush(string source, string destination)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                       65536, FileOptions.SequentialScan))
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 65536, FileOptions.WriteThrough))
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                }
                // Flush(true) forces the bytes to disk as well as out of the stream buffer, so the
                // digest read after this reflects durable content.
                output.Flush(true);
            }
        }

        private static string SafeDigest(string path)
        {
            try
            {
                return SelfUpdateAtomicFile.Sha256OfFile(path);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static void Step(SelfUpdateApplyResult result, SelfUpdateTestHooks hooks, SelfUpdateStep step)
        {
            result.LastStep = step;
            result.Trace.Add(step.ToString());
            if (hooks != null && hooks.OnStepCompleted != null)
            {
                hooks.OnStepCompleted.Invoke(step);
            }
        }

        private static SelfUpdateApplyResult Refuse(SelfUpdateApplyResult result, string reason)
        {
            result.Outcome = SelfUpdateApplyOutcome.Refused;
            result.Reason = reason;
            return result;
        }

        private static SelfUpdateApplyResult Fail(SelfUpdateApplyResult result,
            SelfUpdateApplyOutcome outcome, string reason)
        {
            result.Outcome = outcome;
            result.Reason = reason;
            return result;
        }

        internal static string Describe(SelfUpdateApplyResult result)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(result.Outcome.ToString()).Append(' ').Append(result.Reason);
            builder.Append(" lastStep=").Append(result.LastStep.ToString());
            builder.Append(" consumed=").Append(result.TicketConsumed ? "1" : "0");
            builder.Append(" replaced=").Append(result.TargetReplaced ? "1" : "0");
            builder.Append(" rolledBack=").Append(result.RolledBack ? "1" : "0");
            builder.Append(" pendingLeftovers=").Append(result.PendingLeftovers.ToString(CultureInfo.InvariantCulture));
            builder.Append(" cleanupComplete=").Append(result.CleanupComplete ? "1" : "0");
            return builder.ToString();
        }
    }
}
