/*
 * Voice manifest v2 transport returning raw bytes, and where a manifest came from.
 */
namespace Bribetro.LostArkManager.VoiceUpdate
{
    internal interface IVoiceManifestV2Transport
    {
        byte[] Fetch(System.Threading.CancellationToken cancellationToken);
    }

    internal enum VoiceManifestV2SourceKind
    {
        Network,
        Cache,
        Unavailable
    }
}
