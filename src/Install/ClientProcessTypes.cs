using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;
using Bribetro.LostArkManager.UI;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Install
{
    /// <summary>
    /// Indeterminate covers cases where write access to the client folder could be neither
    /// confirmed nor denied.
    /// </summary>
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
