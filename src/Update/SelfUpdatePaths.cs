/*
 * Fixes the update root and derives the ticket file and the pending directory from it, while
 * IsInsidePending tells whether a path lies strictly below pending. SelfUpdateTicket holds one
 * update transaction's record, and Clone copies every field into a new, independent instance.
 */
using System;
using System.IO;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class SelfUpdatePaths
    {
        internal readonly string UpdateRoot;
        internal readonly string TicketPath;
        internal readonly string PendingRoot;

        internal SelfUpdatePaths(string exactUpdateRoot)
        {
            if (string.IsNullOrWhiteSpace(exactUpdateRoot) || !Path.IsPathRooted(exactUpdateRoot)) throw new ArgumentException("需要绝对目录", "exactUpdateRoot");
            UpdateRoot = Path.GetFullPath(exactUpdateRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            TicketPath = Path.Combine(UpdateRoot, "ticket.json");
            PendingRoot = Path.Combine(UpdateRoot, "pending");
        }

        internal static SelfUpdatePaths CreateProduction()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) throw new InvalidOperationException("无法定位 LocalApplicationData");
            return new SelfUpdatePaths(Path.Combine(Path.Combine(Path.Combine(local, "BRIBETRO"), "LostArkManager"), "update"));
        }

        internal bool IsInsidePending(string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath)) return false;
            string full;
            // A malformed path counts as outside pending instead of throwing to the caller.
            try { full = Path.GetFullPath(executablePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (PathTooLongException) { return false; }
            // The added separator makes the pending directory itself and siblings such as
            // "pending2" fail the test; the match ignores case.
            string root = PendingRoot + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class SelfUpdateTicket
    {
        internal const int SchemaVersion = 1;
        internal string Token;
        internal SelfUpdateTicketState State;
        internal int InitiatorPid;
        /// <summary>
        /// -1 marks that no helper process is recorded, and HasHelperPid accepts only positive ids.
        /// </summary>
        internal int HelperPid = -1;
        internal string TargetPath;
        internal long TargetCurrentBytes;
        internal string TargetCurrentSha256;
        internal string PendingPath;
        internal long PendingBytes;
        internal string PendingSha256;
        internal string FromVersion;
        internal string ToVersion;
        internal long ManifestOrdinal;
        internal DateTimeOffset CreatedAtUtc;
        internal DateTimeOffset ExpiresAtUtc;
        internal DateTimeOffset ConfirmedAtUtc;
        /// <summary>
        /// A DateTimeOffset cannot be null, so this flag says whether ConfirmedAtUtc holds a real
        /// value.
        /// </summary>
        internal bool HasConfirmedAt;

        internal bool HasHelperPid
        {
            get { return HelperPid > 0; }
        }

        internal SelfUpdateTicket Clone()
        {
            // All fields are strings or value types, so this field copy leaves the clone
            // independent of the source.
            return new SelfUpdateTicket
            {
                Token = Token,
                State = State,
                InitiatorPid = InitiatorPid,
                HelperPid = HelperPid,
                TargetPath = TargetPath,
                TargetCurrentBytes = TargetCurrentBytes,
                TargetCurrentSha256 = TargetCurrentSha256,
                PendingPath = PendingPath,
                PendingBytes = PendingBytes,
                PendingSha256 = PendingSha256,
                FromVersion = FromVersion,
                ToVersion = ToVersion,
                ManifestOrdinal = ManifestOrdinal,
                CreatedAtUtc = CreatedAtUtc,
                ExpiresAtUtc = ExpiresAtUtc,
                ConfirmedAtUtc = ConfirmedAtUtc,
                HasConfirmedAt = HasConfirmedAt
            };
        }
    }
}
