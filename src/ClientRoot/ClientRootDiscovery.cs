/*
 * Builds an ordered list of candidate game client directories from several sources: the remembered
 * setting, the default path, registry install locations, GameCenter.ini launcher configurations,
 * and common folders on each fixed drive. Failed steps are recorded as string diagnostic codes.
 * Every candidate passes through TryAddCandidate, which normalizes the path, requires the expected
 * directory and file layout with no reparse points, and drops case-insensitive duplicates. Because
 * of that, the first source to report a root keeps it. File-system probes go through wrappers that
 * use the supplied hook delegates when present and real calls otherwise. RememberValidatedRoot
 * stores a root that Discover reads back first on a later run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Bribetro.LostArkManager.ClientRoot {
    internal sealed class ClientRootDiscovery {
        private const string InstalledGameName = "LOST ARK";
        /// <summary>
        /// Upper size bound for GameCenter.ini, 262144 bytes. The bounded reader enforces it, and
        /// so does the length check after a hook read.
        /// </summary>
        private const int MaximumLauncherConfigurationBytes = 262144;
        /// <summary>
        /// Folders tried under each fixed drive root, in this order. For example, D:\ combined with
        /// the first entry gives D:\VK Play\LOST ARK.
        /// </summary>
        private static readonly string[] CommonRelativePaths = new string[] { "VK Play\\LOST ARK", "Games\\LOST ARK", "MY.GAMES\\LOST ARK", "Mail.Ru\\LOST ARK" };
        private readonly string localApplicationData;
        private readonly string defaultClientRoot;
        private readonly ClientRootSettingsStore settings;
        private readonly IClientRootRegistryReader registry;
        private readonly IClientRootFixedDriveProvider fixedDrives;
        private readonly ClientRootDiscoveryHooks hooks;

        /// <summary>
        /// Production wiring: real registry and drive providers, no hooks, and settings under the
        /// current user's local application data folder.
        /// </summary>
        internal static ClientRootDiscovery CreateDefault() {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new ClientRootDiscovery(localAppData, "C:\\VK Play\\LOST ARK", new RuntimeClientRootRegistryReader(), new RuntimeClientRootFixedDriveProvider(), null);
        }

        /// <summary>
        /// The local data folder is normalized before anything else, so a blank, relative, UNC or
        /// drive-root value throws here. The default root is stored as given and only checked when
        /// Discover tries it. Null hooks mean real file-system calls.
        /// </summary>
        internal ClientRootDiscovery(string localAppData, string defaultRoot, IClientRootRegistryReader registryReader, IClientRootFixedDriveProvider driveProvider, ClientRootDiscoveryHooks testHooks) {
            localApplicationData = ClientRootPathSafety.NormalizeLocalAbsolutePath(localAppData, false);
            defaultClientRoot = defaultRoot;
            if (registryReader == null) throw new ArgumentNullException("registryReader");
            if (driveProvider == null) throw new ArgumentNullException("driveProvider");
            registry = registryReader;
            fixedDrives = driveProvider;
            hooks = testHooks;
            // Gives <LocalAppData>\BRIBETRO\LostArkManager\Settings\client-root.v1. The store
            // normalizes this path again in its own constructor.
            string settingsPath = Path.Combine(new string[] { localApplicationData, "BRIBETRO", "LostArkManager", "Settings", "client-root.v1" });
            settings = new ClientRootSettingsStore(settingsPath);
        }

        internal string SettingsPath {
            get { return settings.Path; }
        }

        /// <summary>
        /// Source order fixes both the candidate order and which source label a root keeps, since
        /// the shared seen set drops later repeats without a diagnostic. Each source's failures are
        /// caught and turned into diagnostic codes, so a failing source does not stop the sources
        /// after it.
        /// </summary>
        internal ClientRootDiscoveryResult Discover() {
            ClientRootDiscoveryResult result = new ClientRootDiscoveryResult();
            // Normalized roots already accepted, compared ignoring case and shared by every source
            // below.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string remembered;
            if (settings.TryRead(out remembered)) {
                TryAddCandidate(result, seen, remembered, ClientRootCandidateSource.Remembered, "local-settings-v1", "remembered-candidate-rejected");
            } else {
                result.Diagnostics.Add("remembered-candidate-unavailable");
            }

            TryAddCandidate(result, seen, defaultClientRoot, ClientRootCandidateSource.DefaultPath, "default-c-vk-play", "default-candidate-rejected");

            ClientRootRegistrySnapshot snapshot = null;
            try {
                snapshot = registry.Read();
            } catch {
                result.Diagnostics.Add("registry-evidence-unavailable");
            }
            // A throwing reader leaves snapshot null, so it records both "unavailable" and "empty"
            // before falling back to an empty snapshot.
            if (snapshot == null) {
                result.Diagnostics.Add("registry-evidence-empty");
                snapshot = new ClientRootRegistrySnapshot();
            }
            foreach (string installLocation in snapshot.LostArkInstallLocations) {
                TryAddCandidate(result, seen, installLocation, ClientRootCandidateSource.VkPlayRegistry, "gcgame-0.2001086-install-location", "registry-candidate-rejected");
            }

            // The user-level GameCenter.ini under local data comes first, then one per registry
            // launcher location. A launcher location that fails normalization is skipped with a
            // diagnostic.
            List<string> configurationPaths = new List<string>();
            configurationPaths.Add(Path.Combine(localApplicationData, "GameCenter", "GameCenter.ini"));
            foreach (string launcherLocation in snapshot.LauncherInstallLocations) {
                try {
                    string launcherRoot = ClientRootPathSafety.NormalizeLocalAbsolutePath(launcherLocation, false);
                    configurationPaths.Add(Path.Combine(launcherRoot, "GameCenter.ini"));
                } catch {
                    result.Diagnostics.Add("launcher-location-rejected");
                }
            }

            // Deduplicates configuration files after normalization, so the same GameCenter.ini
            // reached twice is parsed once and the repeat adds no diagnostic.
            HashSet<string> seenConfigurations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string configurationPath in configurationPaths) {
                string normalizedConfiguration;
                try {
                    normalizedConfiguration = ClientRootPathSafety.NormalizeLocalAbsolutePath(configurationPath, false);
                } catch {
                    result.Diagnostics.Add("launcher-configuration-path-rejected");
                    continue;
                }
                if (!seenConfigurations.Add(normalizedConfiguration)) continue;
                string installBase;
                // A missing file, a failed read and a parse error all collapse into this one
                // diagnostic code.
                if (!TryReadGameCenterInstallBase(normalizedConfiguration, out installBase)) {
                    result.Diagnostics.Add("launcher-configuration-unavailable");
                    continue;
                }
                string configuredRoot;
                try {
                    // The configured value names the games folder, and the client root is its LOST
                    // ARK child. For example, D:\Games gives D:\Games\LOST ARK.
                    configuredRoot = Path.Combine(installBase, InstalledGameName);
                } catch {
                    result.Diagnostics.Add("launcher-configuration-value-rejected");
                    continue;
                }
                TryAddCandidate(result, seen, configuredRoot, ClientRootCandidateSource.VkPlayConfiguration, "gamecenter-main-games-install-path", "configuration-candidate-rejected");
            }

            IEnumerable<string> driveRoots = null;
            try {
                driveRoots = fixedDrives.EnumerateFixedDriveRoots();
            } catch {
                result.Diagnostics.Add("fixed-drive-enumeration-unavailable");
            }
            // With no drive list, the result is returned early, holding whatever the earlier
            // sources produced.
            if (driveRoots == null) {
                result.Diagnostics.Add("fixed-drive-enumeration-empty");
                return result;
            }
            List<string> sortedRoots = new List<string>();
            // Copying forces a lazy enumerable to run here. If it throws partway, the roots
            // already copied stay in the list and are still searched.
            try {
                sortedRoots.AddRange(driveRoots);
            } catch {
                result.Diagnostics.Add("fixed-drive-enumeration-failed");
            }
            // Sorting makes the drive scan order, and so the candidate order, independent of
            // enumeration order: C:\ comes before D:\.
            sortedRoots.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string driveRoot in sortedRoots) {
                string normalizedDrive;
                try {
                    // Only a bare drive root passes. A deeper path such as D:\Games, or a UNC
                    // path, is rejected with a diagnostic.
                    normalizedDrive = ClientRootPathSafety.NormalizeFixedDriveRoot(driveRoot);
                } catch {
                    result.Diagnostics.Add("fixed-drive-root-rejected");
                    continue;
                }
                foreach (string relativePath in CommonRelativePaths) {
                    string candidatePath;
                    try {
                        candidatePath = Path.Combine(normalizedDrive, relativePath);
                    } catch {
                        result.Diagnostics.Add("fixed-drive-path-rejected");
                        continue;
                    }
                    TryAddCandidate(result, seen, candidatePath, ClientRootCandidateSource.CommonFixedDrivePath, "fixed-drive-common-path", "fixed-drive-candidate-rejected");
                }
            }
            return result;
        }

        /// <summary>
        /// Throws on an invalid or missing root, a corrupt existing settings file, or a failed
        /// write.
        /// </summary>
        internal void RememberValidatedRoot(string validatedClientRoot) {
            settings.WriteValidatedRoot(validatedClientRoot);
        }

        /// <summary>
        /// Any exception from the write becomes false with one fixed diagnostic code, and the
        /// exception detail is dropped.
        /// </summary>
        internal bool TryRememberValidatedRoot(string validatedClientRoot, out string diagnostic) {
            diagnostic = null;
            try {
                RememberValidatedRoot(validatedClientRoot);
                return true;
            } catch {
                diagnostic = "client-root-settings-write-failed";
                return false;
            }
        }

        /// <summary>
        /// Normalization rejects blank, relative, UNC and drive-root values. The layout check runs
        /// before the duplicate check, so a rejected repeat still logs failureCode, while an
        /// accepted repeat is dropped silently. Exceptions, including a reparse point found among
        /// ancestors, are also recorded as failureCode.
        /// </summary>
        private void TryAddCandidate(ClientRootDiscoveryResult result, HashSet<string> seen, string value, ClientRootCandidateSource source, string evidence, string failureCode) {
            try {
                string clientRoot = ClientRootPathSafety.NormalizeLocalAbsolutePath(value, false);
                if (!IsPlausiblePlainClient(clientRoot)) {
                    result.Diagnostics.Add(failureCode);
                    return;
                }
                if (!seen.Add(clientRoot)) return;
                ClientRootCandidate candidate = new ClientRootCandidate();
                candidate.ClientRoot = clientRoot;
                candidate.Source = source;
                candidate.Evidence = evidence;
                result.Candidates.Add(candidate);
            } catch {
                result.Diagnostics.Add(failureCode);
            }
        }

        /// <summary>
        /// Requires five directories and four files to exist, each of the right kind without the
        /// reparse flag, stopping at the first miss. EnsureNoReparseAncestors throws instead of
        /// returning false, so an ancestor problem reaches the caller's catch.
        /// </summary>
        private bool IsPlausiblePlainClient(string root) {
            string[] directories = new string[] { root, Path.Combine(root, "EFGame"), Path.Combine(root, "Binaries"), Path.Combine(root, "Binaries", "Win64"), Path.Combine(root, "Binaries", "misc") };
            string[] files = new string[] { Path.Combine(root, "EFGame", "font.lpk"), Path.Combine(root, "EFGame", "config.lpk"), Path.Combine(root, "Binaries", "Win64", "LOSTARK.exe"), Path.Combine(root, "Binaries", "misc", "LOSTARK.ver") };
            foreach (string directory in directories) {
                if (!DirectoryExists(directory)) return false;
                FileAttributes attributes = GetAttributes(directory);
                if ((attributes & FileAttributes.Directory) == 0 || IsReparse(directory, attributes)) return false;
                EnsureNoReparseAncestors(directory);
            }
            foreach (string file in files) {
                if (!FileExists(file)) return false;
                FileAttributes attributes = GetAttributes(file);
                if ((attributes & FileAttributes.Directory) != 0 || IsReparse(file, attributes)) return false;
                EnsureNoReparseAncestors(Path.GetDirectoryName(file));
            }
            return true;
        }

        /// <summary>
        /// Attributes are checked before and after the read, so a file that turns into a directory
        /// or reparse point meanwhile is rejected. The strict decoder throws on invalid UTF-8, and
        /// the parsed value must itself normalize to a local absolute non-root path. Every failure
        /// returns false.
        /// </summary>
        private bool TryReadGameCenterInstallBase(string configurationPath, out string installBase) {
            installBase = null;
            try {
                if (!FileExists(configurationPath)) return false;
                FileAttributes before = GetAttributes(configurationPath);
                if ((before & FileAttributes.Directory) != 0 || IsReparse(configurationPath, before)) return false;
                EnsureNoReparseAncestors(Path.GetDirectoryName(configurationPath));
                byte[] content = ReadSmallFile(configurationPath);
                // Empty content, or content over 262144 bytes, is rejected. This check is what
                // holds a hook reader to the same limit as the real bounded read.
                if (content == null || content.Length == 0 || content.Length > MaximumLauncherConfigurationBytes) return false;
                FileAttributes after = GetAttributes(configurationPath);
                if ((after & FileAttributes.Directory) != 0 || IsReparse(configurationPath, after)) return false;
                string text = new UTF8Encoding(false, true).GetString(content);
                string configured = ParseMainGamesInstallPath(text);
                installBase = ClientRootPathSafety.NormalizeLocalAbsolutePath(configured, false);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the single GamesInstallPath value from a [Main] section. Section names match
        /// ignoring case, lines starting with ; or # are skipped, and keys outside [Main] are
        /// ignored. It throws on a NUL character, more than 8192 lines, a line over 4096
        /// characters, a second GamesInstallPath, or a missing or blank value. For example,
        /// "[main]" followed by " GamesInstallPath = D:\Games " returns "D:\Games".
        /// </summary>
        private static string ParseMainGamesInstallPath(string text) {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\0') >= 0) {
                throw new InvalidDataException("GameCenter.ini 内容无效");
            }
            // CRLF and lone CR both become LF, so mixed line endings split into the same lines.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = normalized.Split(new char[] { '\n' }, StringSplitOptions.None);
            if (lines.Length > 8192) {
                throw new InvalidDataException("GameCenter.ini 行数越界");
            }
            bool inMain = false;
            string installPath = null;
            foreach (string line in lines) {
                if (line.Length > 4096) {
                    throw new InvalidDataException("GameCenter.ini 单行过长");
                }
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith(";", StringComparison.Ordinal) || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal)) {
                    inMain = string.Equals(trimmed, "[Main]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inMain) continue;
                int separator = trimmed.IndexOf('=');
                // A line with no '=' or starting with '=' has no key and is skipped.
                if (separator <= 0) continue;
                string key = trimmed.Substring(0, separator).Trim();
                if (!string.Equals(key, "GamesInstallPath", StringComparison.OrdinalIgnoreCase)) continue;
                if (installPath != null) {
                    throw new InvalidDataException("GameCenter.ini GamesInstallPath 重复");
                }
                // Only the first '=' splits the line, so any '=' inside the value is kept.
                installPath = trimmed.Substring(separator + 1).Trim();
            }
            if (string.IsNullOrWhiteSpace(installPath)) {
                throw new InvalidDataException("GameCenter.ini 缺少 GamesInstallPath");
            }
            return installPath;
        }

        /// <summary>
        /// Each probe wrapper calls its hook with the full path when that hook is set, and the real
        /// file-system call otherwise.
        /// </summary>
        private bool DirectoryExists(string path) {
            if (hooks == null || hooks.DirectoryExists == null) return Directory.Exists(path);
            return hooks.DirectoryExists(Path.GetFullPath(path));
        }

        private bool FileExists(string path) {
            if (hooks == null || hooks.FileExists == null) return File.Exists(path);
            return hooks.FileExists(Path.GetFullPath(path));
        }

        private FileAttributes GetAttributes(string path) {
            if (hooks == null || hooks.GetAttributes == null) return File.GetAttributes(path);
            return hooks.GetAttributes(Path.GetFullPath(path));
        }

        /// <summary>
        /// Without a hook, the bounded reader also checks the file and its ancestors for reparse
        /// points before and after reading.
        /// </summary>
        private byte[] ReadSmallFile(string path) {
            if (hooks != null && hooks.ReadSmallFile != null) return hooks.ReadSmallFile(Path.GetFullPath(path));
            return ClientRootPathSafety.ReadBoundedPlainFile(path, MaximumLauncherConfigurationBytes);
        }

        /// <summary>
        /// A path counts as a reparse point if its attributes carry the flag or the hook reports
        /// it.
        /// </summary>
        private bool IsReparse(string path, FileAttributes attributes) {
            if ((attributes & FileAttributes.ReparsePoint) != 0) return true;
            return hooks != null && hooks.TreatAsReparsePoint != null && hooks.TreatAsReparsePoint(Path.GetFullPath(path));
        }

        /// <summary>
        /// Walks from the path up to its root, skipping levels that do not exist. Any existing
        /// level that is not a directory, or is a reparse point, throws IOException.
        /// </summary>
        private void EnsureNoReparseAncestors(string path) {
            for (DirectoryInfo current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent) {
                string fullName = current.FullName;
                if (!DirectoryExists(fullName)) continue;
                FileAttributes attributes = GetAttributes(fullName);
                if ((attributes & FileAttributes.Directory) == 0 || IsReparse(fullName, attributes)) {
                    throw new IOException("候选路径包含重解析点");
                }
            }
        }
    }
}
