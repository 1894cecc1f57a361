/*
 * Opens the Uninstall key in the current-user and local-machine hives, each through the 64-bit and
 * 32-bit registry views, and gathers install locations from two named subkeys into one snapshot.
 * Each of the four hive and view pairs is read independently, and access, security or I/O errors
 * skip only that pair. Nothing removes duplicates here, so one location seen through several views
 * can appear more than once.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Bribetro.LostArkManager.ClientRoot {
    internal sealed class RuntimeClientRootRegistryReader : IClientRootRegistryReader {
        private const string UninstallSubKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string InstalledName = "LOST ARK";

        public ClientRootRegistrySnapshot Read() {
            ClientRootRegistrySnapshot snapshot = new ClientRootRegistrySnapshot();
            RegistryView[] views = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            RegistryHive[] hives = new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            foreach (RegistryHive hive in hives) {
                foreach (RegistryView view in views) {
                    try {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallSubKey, false)) {
                            if (uninstall == null) continue;
                            ReadLostArk(uninstall, snapshot);
                            ReadLauncher(uninstall, snapshot);
                        }
                    } catch (UnauthorizedAccessException) {
                    } catch (SecurityException) {
                    } catch (IOException) {
                    }
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Adds InstallLocation only when DisplayName, trimmed, equals "LOST ARK" ignoring case and
        /// the location is not blank. Environment variable references are kept unexpanded.
        /// </summary>
        private static void ReadLostArk(RegistryKey uninstall, ClientRootRegistrySnapshot result) {
            using (RegistryKey key = uninstall.OpenSubKey("gcgame_0.2001086", false)) {
                if (key == null) return;
                string displayName = key.GetValue("DisplayName", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                string installLocation = key.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (string.Equals(displayName == null ? null : displayName.Trim(), InstalledName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(installLocation)) {
                    result.LostArkInstallLocations.Add(installLocation);
                }
            }
        }

        /// <summary>
        /// Same rule as ReadLostArk, applied to the launcher subkey with its expected display name.
        /// </summary>
        private static void ReadLauncher(RegistryKey uninstall, ClientRootRegistrySnapshot result) {
            using (RegistryKey key = uninstall.OpenSubKey("GameCenter", false)) {
                if (key == null) return;
                string displayName = key.GetValue("DisplayName", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                string installLocation = key.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (string.Equals(displayName == null ? null : displayName.Trim(), "VK Play GameCenter", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(installLocation)) {
                    result.LauncherInstallLocations.Add(installLocation);
                }
            }
        }
    }
}
