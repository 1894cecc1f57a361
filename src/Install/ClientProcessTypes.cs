/*
 * Client directory write capability, which can be indeterminate, and a provider that enumerates
 * client process snapshots.
 */
using System.Collections.Generic;

namespace Bribetro.LostArkManager.Install
{
    internal enum ClientDirectoryWriteCapability
    {
        Granted,
        Denied,
        Indeterminate
    }

    internal interface IClientProcessProvider
    {
        IEnumerable<ClientProcessSnapshot> EnumerateProcesses();
    }
}
