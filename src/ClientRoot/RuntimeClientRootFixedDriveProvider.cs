/*
 * Returns the root directory of each fixed drive that reports ready, skipping drives whose queries
 * throw IOException or UnauthorizedAccessException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bribetro.LostArkManager.ClientRoot {
    internal sealed class RuntimeClientRootFixedDriveProvider : IClientRootFixedDriveProvider {
        public IEnumerable<string> EnumerateFixedDriveRoots() {
            List<string> roots = new List<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                try {
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady) roots.Add(drive.RootDirectory.FullName);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
            return roots;
        }
    }
}
