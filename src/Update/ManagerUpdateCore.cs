/*
 * Manager update source kinds, and a transport that returns raw manifest bytes under cancellation.
 */
using System.Threading;

namespace Bribetro.LostArkManager.Update
{
    internal enum ManagerUpdateSourceKind
    {
        Network,
        Cache,
        Unavailable
    }

    internal interface IManagerManifestV1Transport
    {
        byte[] Fetch(CancellationToken cancellationToken);
    }
}
