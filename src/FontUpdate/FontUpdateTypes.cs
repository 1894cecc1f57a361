/*
 * Declares the font update check's types: per-target verdicts, the manifest source, whether the
 * result was verified or fell back to the embedded catalog, and why. The transport fetches a
 * manifest under cancellation, and the state store loads client state and records seen ordinals
 * and installs, returning a bool for each.
 */
using System.Threading;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal enum FontTargetVerdict
    {
        Unknown,
        UpToDate,
        UpdateAvailable,
        TargetAbsent
    }

    internal enum FontUpdateSourceKind
    {
        EmbeddedCatalog,
        SignedRemote
    }

    internal enum FontUpdateCheckState
    {
        Verified,
        EmbeddedFallback
    }

    internal enum FontUpdateFallbackReason
    {
        None,
        TrustAnchorUnavailable,
        NetworkUnavailable,
        ProtocolRejected,
        ManifestRejected,
        StatePersistenceUnavailable
    }

    internal interface IFontUpdateManifestTransport
    {
        FontUpdateManifestResponse Fetch(CancellationToken cancellationToken);
    }

    internal interface IFontUpdateStateStore
    {
        FontUpdateClientState Load();
        bool RecordSeen(long ordinal, string manifestPayloadSha256);
        bool RecordInstalled(FontUpdateDownloadSelection selection);
    }
}
