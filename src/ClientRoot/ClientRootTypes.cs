/*
 * Declares the data shapes and seams for finding candidate game client root directories: where a
 * candidate came from, what evidence backs it, and the collected candidates and diagnostics.
 * Registry reads, fixed-drive enumeration and file-system checks sit behind interfaces and
 * delegates, so they can be replaced. Apart from FirstOrDefault, none of these types holds any
 * logic.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bribetro.LostArkManager.ClientRoot
{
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

    sealed class ClientRootCandidate
    {
        internal string ClientRoot;
        internal ClientRootCandidateSource Source;
        internal string Evidence;
    }
    /// <summary>
    /// Both lists are readonly references created with the object, so callers add to them and never
    /// replace them.
    /// </summary>
    sealed class ClientRootDiscoveryResult
    {
        internal readonly List<ClientRootCandidate> Candidates = new List<ClientRootCandidate>();
        internal readonly List<string> Diagnostics = new List<string>();
        /// <summary>
        /// Returns the first candidate in list order, or null when the list is empty; the order in
        /// which candidates are added decides which one this is.
        /// </summary>
        internal ClientRootCandidate FirstOrDefault { get { return Candidates.Count == 0 ? null : Candidates[0]; } }
    }
    sealed class ClientRootRegistrySnapshot
    {
        internal readonly List<string> LostArkInstallLocations = new List<string>();
        internal readonly List<string> LauncherInstallLocations = new List<string>();
    }
    /// <summary>
    /// Each delegate stays null until it is assigned.
    /// </summary>
    sealed class ClientRootDiscoveryHooks
    {
        internal Func<string, bool> DirectoryExists;
        internal Func<string, bool> FileExists;
        internal Func<string, FileAttributes> GetAttributes;
        internal Func<string, byte[]> ReadSmallFile;
        internal Func<string, bool> TreatAsReparsePoint;
    }
}
