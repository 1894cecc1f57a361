/*
 * Font install types: what happened to the existing target file as a backup, the outcome of an
 * install or restore, and the kind of replace. The guard receives that kind, the client root and
 * the target path immediately before each replace.
 */
namespace Bribetro.LostArkManager.Install
{
    internal enum FontBackupAction
    {
        Untouched,
        Captured,
        SkippedKnownPublishedFile,
        SkippedTargetAbsent,
        PreserveExistingOriginalBackup
    }

    internal enum FontInstallOutcome
    {
        Installed,
        Restored,
        Recovered,
        AlreadyInstalled,
        AlreadyRestored,
        BackupUnavailable
    }

    internal enum FontInstallReplaceKind
    {
        Install,
        Restore,
        AutomaticRollback,
        RollbackRecovery
    }

    internal interface IFontInstallMutationGuard
    {
        void ValidateImmediatelyBeforeReplace(
            FontInstallReplaceKind replaceKind,
            string explicitClientRoot,
            string targetPath);
    }
}
