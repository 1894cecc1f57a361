/*
 * Prepare moves through a fixed order and stops at the first failure, each time returning an
 * outcome and a reason. It checks any earlier ticket, then validates the target path, then the
 * downloaded payload's location, size and SHA-256 against the release, and then digests the
 * current target. Only after all of that does it write an Issued ticket. No check before the write
 * changes any file. LaunchHelper then starts the payload with the apply switch. The applier reads
 * everything it acts on from the written ticket, including the initiator process id it waits on.
 */
using System;
using System.Globalization;
using System.IO;

namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// Every return path sets Outcome and Reason, but only the Ready path fills in Ticket.
    /// </summary>
    internal sealed class SelfUpdatePrepareResult
    {
        internal SelfUpdatePrepareOutcome Outcome;
        internal SelfUpdateTicket Ticket;

        /// <summary>
        /// Derived from Outcome alone, so it can never disagree with the outcome value.
        /// </summary>
        internal bool TicketIssued
        {
            get { return Outcome == SelfUpdatePrepareOutcome.Ready; }
        }

        /// <summary>
        /// Starts empty rather than null, so reading or appending Reason is valid even before an
        /// outcome is set.
        /// </summary>
        internal string Reason = string.Empty;
    }

    internal sealed class SelfUpdatePrepareOptions
    {
        internal SelfUpdateTestHooks Hooks;
        /// <summary>
        /// A zero or negative lifetime still produces a usable ticket, because Prepare clamps the
        /// expiry to one second after creation.
        /// </summary>
        internal TimeSpan TicketLifetime = TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// The initiator half of the transaction: it verifies the downloaded payload and the target, then
    /// issues the ticket. This class never writes the target itself and never waits for the helper; the
    /// caller launches the helper and exits.
    /// </summary>
    internal static class SelfUpdateInitiator
    {
        internal static SelfUpdatePrepareResult Prepare(SelfUpdatePaths paths, ISelfUpdateHost host,
            ManagerReleaseV1 release, string targetPath, string pendingPath, SelfUpdatePrepareOptions options)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (host == null) throw new ArgumentNullException("host");
            if (release == null) throw new ArgumentNullException("release");
            if (options == null) options = new SelfUpdatePrepareOptions();
            SelfUpdatePrepareResult result = new SelfUpdatePrepareResult();

            // A live helper still working on an earlier ticket owns the target.
            string readError;
            SelfUpdateTicket existing = SelfUpdateTicketStore.Read(paths, out readError);
            // Only a helper that is both alive and holding a Consumed or AwaitingConfirmation
            // ticket reports an update in progress. A live helper on an Issued ticket, or a dead
            // helper, falls through to the next check.
            if (existing != null && existing.HasHelperPid && host.IsProcessAlive(existing.HelperPid))
            {
                if (existing.State == SelfUpdateTicketState.Consumed
                    || existing.State == SelfUpdateTicketState.AwaitingConfirmation)
                {
                    result.Outcome = SelfUpdatePrepareOutcome.UpdateAlreadyInProgress;
                    result.Reason = "helper-alive:"
                        + existing.HelperPid.ToString(CultureInfo.InvariantCulture);
                    return result;
                }
            }
            // A null ticket (absent or unreadable) does not block here, and readError is not used.
            if (existing != null)
            {
                if (existing.State == SelfUpdateTicketState.Consumed
                    || existing.State == SelfUpdateTicketState.AwaitingConfirmation)
                {
                    // An abandoned transaction is reported rather than layered over, and the environment
                    // is left untouched.
                    result.Outcome = SelfUpdatePrepareOutcome.UnresolvedTransaction;
                    result.Reason = "unresolved-transaction:" + SelfUpdateTicketStore.StateText(existing.State);
                    return result;
                }
            }
            // Validate the target before trying to write anything.
            string targetPathFull;
            string targetDirectory;
            try
            {
                // RequireSafeTarget returns the normalised full path or throws. Both of the
                // exception types caught below become TargetUnsafe.
                targetPathFull = SelfUpdatePathSafety.RequireSafeTarget(targetPath, options.Hooks);
                if (!File.Exists(targetPathFull))
                {
                    result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe;
                    result.Reason = "target-missing";
                    return result;
                }
                // The directory comes from the normalised path, so the writability probe checks
                // the folder actually recorded in the ticket.
                targetDirectory = Path.GetDirectoryName(targetPathFull);
            }
            catch (InvalidDataException error)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe;
                result.Reason = "target-unsafe:" + error.Message;
                return result;
            }
            catch (IOException error)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe;
                result.Reason = "target-unsafe:" + error.Message;
                return result;
            }
            if (!SelfUpdatePathSafety.IsDirectoryWritable(targetDirectory, options.Hooks))
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetDirectoryNotWritable;
                // This reason is a user-facing message that names the directory, unlike the other
                // token-style reasons.
                result.Reason = "请把程序移到可写目录后再更新：" + targetDirectory;
                return result;
            }
            // The pending path has to be a plain local absolute shape before <c>IsInsidePending</c> can
            // mean anything.
            string pendingPathFull;
            try
            {
                pendingPathFull = SelfUpdatePathSafety.RequireLocalAbsoluteShape(pendingPath, "pendingPath");
            }
            catch (InvalidDataException error)
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-unsafe:" + error.Message;
                return result;
            }
            // The containment check runs on the normalised path, so relative segments in the input
            // cannot make it pass.
            if (!paths.IsInsidePending(pendingPathFull))
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-outside-update-root";
                return result;
            }
            if (!File.Exists(pendingPathFull))
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-missing";
                return result;
            }
            // The size is compared before hashing, so a wrong-length payload is rejected without
            // reading its contents.
            long pendingBytes = new FileInfo(pendingPathFull).Length;
            if (pendingBytes != release.Bytes)
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-bytes-mismatch:"
                    + pendingBytes.ToString(CultureInfo.InvariantCulture)
                    + "!=" + release.Bytes.ToString(CultureInfo.InvariantCulture);
                return result;
            }
            string pendingSha;
            try
            {
                pendingSha = SelfUpdateAtomicFile.Sha256OfFile(pendingPathFull);
            }
            catch (IOException error)
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-digest-failed:" + error.Message;
                return result;
            }
            // The comparison is ordinal, so the hex text must match release.Sha256 exactly,
            // including letter case.
            if (!string.Equals(pendingSha, release.Sha256, StringComparison.Ordinal))
            {
                result.Outcome = SelfUpdatePrepareOutcome.PendingVerificationFailed;
                result.Reason = "pending-digest-mismatch";
                return result;
            }
            string currentTargetSha;
            long currentTargetBytes;
            try
            {
                // These values capture the target as it is now. The applier recomputes the digest
                // after the initiator exits and refuses if it differs.
                currentTargetBytes = new FileInfo(targetPathFull).Length;
                currentTargetSha = SelfUpdateAtomicFile.Sha256OfFile(targetPathFull);
            }
            catch (IOException error)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TargetUnsafe;
                result.Reason = "target-digest-failed:" + error.Message;
                return result;
            }
            DateTimeOffset now = host.UtcNow.ToUniversalTime();
            SelfUpdateTicket ticket = new SelfUpdateTicket();
            // Writing a ticket from this method is always a fresh start in the Issued state with a
            // new token.
            ticket.Token = SelfUpdateTicketStore.NewToken();
            ticket.State = SelfUpdateTicketState.Issued;
            // The applier polls this id and only touches the target once this process has exited.
            ticket.InitiatorPid = host.CurrentProcessId;
            // Minus one means no helper has claimed the ticket yet. The system host treats any id
            // of zero or below as not alive, and the applier overwrites this with its own id.
            ticket.HelperPid = -1;
            ticket.TargetPath = targetPathFull;
            ticket.TargetCurrentBytes = currentTargetBytes;
            ticket.TargetCurrentSha256 = currentTargetSha;
            ticket.PendingPath = pendingPathFull;
            ticket.PendingBytes = pendingBytes;
            ticket.PendingSha256 = pendingSha;
            ticket.FromVersion = host.SelfVersion;
            ticket.ToVersion = release.Version;
            ticket.ManifestOrdinal = release.Ordinal;
            // Both times are cut to whole seconds. For example, a current time of 12:00:00.7 with
            // a 200 ms lifetime gives a created time of 12:00:00 and an expiry that also truncates
            // to 12:00:00.
            ticket.CreatedAtUtc = Truncate(now);
            ticket.ExpiresAtUtc = Truncate(now.Add(options.TicketLifetime));
            // That equal pair is bumped to 12:00:01, so the expiry is always strictly later than
            // the creation time.
            if (ticket.ExpiresAtUtc <= ticket.CreatedAtUtc)
            {
                ticket.ExpiresAtUtc = ticket.CreatedAtUtc.AddSeconds(1);
            }
            try
            {
                // Write exceptions become a TicketWriteFailed result instead of escaping to the
                // caller.
                SelfUpdateTicketStore.Write(paths, ticket);
            }
            catch (IOException error)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TicketWriteFailed;
                result.Reason = "ticket-write-failed:" + error.Message;
                return result;
            }
            catch (UnauthorizedAccessException error)
            {
                result.Outcome = SelfUpdatePrepareOutcome.TicketWriteFailed;
                result.Reason = "ticket-write-denied:" + error.Message;
                return result;
            }
            result.Outcome = SelfUpdatePrepareOutcome.Ready;
            result.Reason = "issued";
            result.Ticket = ticket;
            return result;
        }

        /// <summary>
        /// Launches the downloaded copy in its helper role. The switch is never an argument the helper
        /// could use to decide which exe to touch.
        /// </summary>
        internal static int LaunchHelper(ISelfUpdateHost host, string pendingPath)
        {
            if (host == null) throw new ArgumentNullException("host");
            // The path is passed as given. The helper proves which payload it is by its own digest
            // against the ticket, not by this path. The system host returns -1 if no process
            // object comes back.
            return host.StartProcess(pendingPath, SelfUpdateApplier.Switch);
        }

        /// <summary>
        /// Converts to offset zero and drops the sub-second part, keeping only year through second.
        /// </summary>
        private static DateTimeOffset Truncate(DateTimeOffset value)
        {
            DateTimeOffset utc = value.ToUniversalTime();
            return new DateTimeOffset(utc.Year, utc.Month, utc.Day,
                utc.Hour, utc.Minute, utc.Second, TimeSpan.Zero);
        }
    }
}
