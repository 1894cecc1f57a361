/*
 * Declares the voice install types: client check status, scan modes and per-file dispositions,
 * write outcomes, metadata and cache policies, and the journal, recovery, convergence, restore and
 * retire states. The journal steps separate the metadata intent, backup staging and commit, live
 * staging and replace, and the managed mark. Restore and retire each have an action enum and a
 * per-item outcome enum.
 */
namespace Bribetro.LostArkManager.VoiceInstall
{
    internal enum VoiceClientCheckStatus
    {
        Ready,
        NeedsConfirmation,
        Blocked
    }

    internal enum VoiceScanMode
    {
        Fast,
        Verify
    }

    internal enum VoiceScanDisposition
    {
        UpToDate,
        ToDownload,
        ToUpdate,
        ToRetire,
        Conflict,
        Ignored
    }

    internal enum VoiceWriteOutcome
    {
        Written,
        AlreadyCurrent,
        MetadataPendingConvergence,
        Conflict,
        Failed
    }

    internal enum VoiceMetadataPolicy
    {
        ReadOnly,
        MaintainIndex
    }

    internal enum VoiceCachePolicy
    {
        ReadOnly,
        ReadWrite
    }

    internal enum VoiceJournalStep
    {
        MetaIntentWritten,
        BackupStagePending,
        BackupCommitPending,
        MetaBackupCommitted,
        LiveStagePending,
        LiveReplacePending,
        MetaManagedPending
    }

    internal enum VoiceRecoveryPhase
    {
        BackupPending,
        BackupCommitted,
        IntentNoOriginal,
        Managed
    }

    internal enum VoiceConvergenceKind
    {
        Stable,
        ForeignChange,
        CommitObserved,
        CommitNotPerformed,
        PromoteBackupCommitted,
        BackupRedoRequired,
        Conflict
    }

    internal enum VoiceJournalOperation
    {
        Update,
        Restore,
        Retire
    }

    /// <summary>
    /// Conflict appears both as an action and as an item outcome, while Failed exists only as an
    /// outcome.
    /// </summary>
    internal enum VoiceRestoreAction
    {
        RestoreFromBackup,
        DeleteAddedFile,
        AlreadyReleased,
        CancelPendingInstall,
        Conflict
    }

    internal enum VoiceRestoreItemOutcome
    {
        Restored,
        Deleted,
        AlreadyRestored,
        CanceledPendingInstall,
        Conflict,
        Failed
    }

    internal enum VoiceRetireAction
    {
        RestoreOriginal,
        Delete
    }

    internal enum VoiceRetireItemOutcome
    {
        RestoredOriginal,
        Deleted,
        AlreadyAbsent,
        Skipped,
        Failed
    }
}
