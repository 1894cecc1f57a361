/*
 * States for the manager's startup and main window: which operation is running, what the view
 * shows, the splash mode and the startup stage. The view states cover checking, downloading,
 * paused, installing and restoring for font and voice, downloading and applying for the manager,
 * and then Completed, Attention and Failed.
 */
namespace Bribetro.LostArkManager.Startup
{
    internal enum ManagerOperationKind
    {
        None,
        FontInstall,
        FontRestore,
        VoiceUse,
        VoiceRestore,
        VoiceRecover,
        ManagerSelfUpdate
    }

    internal enum ManagerViewState
    {
        Ready,
        CheckingFont,
        CheckingVoice,
        DownloadingFont,
        DownloadingVoice,
        DownloadingManager,
        ApplyingManagerUpdate,
        PausedFont,
        PausedVoice,
        InstallingFont,
        RestoringFont,
        InstallingVoice,
        RestoringVoice,
        RecoveringVoice,
        Completed,
        Attention,
        Failed
    }

    internal enum SplashMode
    {
        Loading,
        Status,
        Update
    }

    internal enum StartupStage
    {
        ManagerUpdate,
        ManagerPrompt,
        ManagerSelfUpdateDownload,
        ManagerSelfUpdateApply,
        LoadResources,
        CreateManager,
        AwaitPaint,
        Handoff,
        Done
    }
}
