using System.Collections.Generic;
using System.Windows.Forms;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Phase2d;

namespace Bribetro.LostArkManager.Phase2d
{
    /// <summary>
    /// Ordered sources for guessing the game client folder, from the remembered path through to a
    /// scan of fixed drives.
    /// </summary>
    internal enum ClientRootCandidateSource
    {
        Remembered,
        DefaultPath,
        VkPlayRegistry,
        VkPlayConfiguration,
        CommonFixedDrivePath
    }

    internal interface IClientRootRegistryReader
    {
        ClientRootRegistrySnapshot Read();
    }

    internal interface IClientRootFixedDriveProvider
    {
        IEnumerable<string> EnumerateFixedDriveRoots();
    }

    /// <summary>
    /// The operation currently running; None means idle.
    /// </summary>
    internal enum Phase2dOperationKind
    {
        None,
        FontInstall,
        FontRestore,
        VoiceUse,
        VoiceRestore,
        VoiceRecover,
        ManagerSelfUpdate
    }

    /// <summary>
    /// Paused states exist only for font and voice downloads, not for the manager download.
    /// </summary>
    internal enum Phase2dViewState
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

    /// <summary>
    /// Startup runs through these stages in order; the self-update stages come before resources
    /// load or the main window is created.
    /// </summary>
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
