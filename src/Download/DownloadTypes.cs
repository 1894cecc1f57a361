/*
 * Declares the download layer's shared types: failure categories, run lifecycle states, and the
 * observer and transport contracts. Open takes a resume offset and an If-Range value. A
 * dual-source transport reports its current source, resets per operation and can try switching to
 * its secondary after a failure.
 */
namespace Bribetro.LostArkManager.Download
{
    internal enum DownloadFailureKind
    {
        NameResolution,
        ConnectFailure,
        Timeout,
        ReceiveFailure,
        TlsFailure,
        TemporaryHttp,
        NotFound,
        ProtocolFailure,
        IntegrityFailure,
        LocalFailure
    }

    internal enum DownloadRunState
    {
        Idle,
        Preparing,
        Downloading,
        Pausing,
        Paused,
        Verifying,
        Committing,
        Completed,
        Cancelled,
        Failed
    }

    internal interface IDownloadObserver
    {
        void Report(DownloadProgressSnapshot snapshot);
    }

    internal interface IDownloadTransport
    {
        DownloadResponse Open(DownloadSpec spec, long resumeOffset, string ifRange, DownloadControl control);
    }

    internal enum DownloadSourceKind
    {
        Oracle,
        R2,
        /// <summary>
        /// These aliases take the values 0 and 1 of the two members above, so each compares equal
        /// to its pair.
        /// </summary>
        Primary = Oracle,
        Mirror = R2
    }

    internal interface IDualSourceDownloadTransport
    {
        DownloadSourceKind CurrentSource { get; }
        void ResetForOperation();
        bool TryActivateSecondary(DownloadTransportException failure);
    }
}
