/*
 * Declares the manager self-update model: outcomes for preparing, applying and startup handling,
 * ticket states, numbered apply steps and a host interface. The host supplies the executable path,
 * the version, the process id and the clock, checks whether a process is alive, starts processes
 * and sleeps, so apply and startup logic reach the process and time only through it.
 */
using System;

namespace Bribetro.LostArkManager.Update
{
    internal enum SelfUpdateApplyOutcome
    {
        Refused,
        GaveUpInitiatorTimeout,
        StagedDigestMismatch,
        ReplaceFailed,
        Succeeded,
        SucceededTicketVanished,
        Indeterminate,
        RolledBack,
        RollbackFailed
    }

    internal enum SelfUpdatePrepareOutcome
    {
        Ready,
        TargetDirectoryNotWritable,
        TargetUnsafe,
        PendingVerificationFailed,
        UpdateAlreadyInProgress,
        UnresolvedTransaction,
        TicketWriteFailed
    }

    internal enum SelfUpdateStep
    {
        /// <summary>
        /// Numbering starts at 8, so the steps that follow take the values 9 through 19 in the
        /// order listed, and ConfirmationObserved is 19.
        /// </summary>
        TicketAccepted = 8,
        SelfDigestVerified,
        TargetPathValidated,
        InitiatorExited,
        TargetDigestVerified,
        MarkedConsumed,
        StagedNewFile,
        StagedDigestVerified,
        Replaced,
        MarkedAwaitingConfirmation,
        TargetStarted,
        ConfirmationObserved
    }

    internal enum SelfUpdateStartupOutcome
    {
        NoTicket,
        Confirmed,
        StaleCleanup,
        RedirectedToInstalledCopy,
        CanceledConsumedBeforeReplace,
        RecoveredConsumedAfterReplace,
        ConsumedConflict,
        Ignored,
        Unreadable
    }

    internal enum SelfUpdateTicketState
    {
        Issued,
        Consumed,
        AwaitingConfirmation,
        Confirmed
    }

    internal interface ISelfUpdateHost
    {
        string SelfExecutablePath { get; }
        string SelfVersion { get; }
        int CurrentProcessId { get; }
        DateTimeOffset UtcNow { get; }
        bool IsProcessAlive(int processId);
        int StartProcess(string executablePath, string arguments);
        void Sleep(TimeSpan duration);
    }
}
