/*
 * Loads the embedded install catalog only when its raw bytes hash to a fixed SHA-256 value, then
 * validates it and registers the resulting object so production download and install code can
 * later demand that exact, unchanged instance. ValidatePinnedEmbedded checks the hash, calls
 * CatalogV3Validator.Validate and stores a snapshot in a weak table keyed by the instance.
 * RequirePinnedForProduction looks that snapshot up and compares each captured field with the
 * object's current state. Any later change to catalog fields, components or font gate fingerprints
 * therefore fails the check. ValidateForTest registers nothing, so its results pass the production
 * check only if that same instance was also registered through the pinned path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Bribetro.LostArkManager.Catalog
{
    internal static class CatalogV3Loader
    {
        /// <summary>
        /// 262144 bytes is 256 KiB.
        /// </summary>
        internal const int MaximumCatalogBytes = 262144;
        internal const string ExpectedEmbeddedCatalogSha256 = "7E6D9E644A258271C585643061EADC745628822945290E35E8DCCB3AEA21E967";
        /// <summary>
        /// Captures a registered catalog's field values and nested object references at
        /// registration time, so that a later Matches call can detect any replacement or in-place
        /// change made since.
        /// </summary>
        private sealed class PinnedCatalogCapability
        {
            private readonly InstallCatalogV3 catalog;
            private readonly string catalogId;
            private readonly int revision;
            private readonly DateTimeOffset generatedAtUtc;
            private readonly string executionPolicy;
            private readonly bool networkAccessAllowed;
            private readonly bool gameWritesAllowed;
            private readonly string gameWriteScope;
            private readonly string catalogTrustMode;
            private readonly bool remoteCatalogUpdatesAllowed;
            private readonly bool authenticodeRequiredForInstall;
            private readonly string authenticodeStatus;
            private readonly string unsignedInstallNotice;
            /// <summary>
            /// Snapshots the nested gate too, so changes made through value.FontClientGate are
            /// caught, not only changes to top-level fields.
            /// </summary>
            private readonly FontClientGateSnapshot fontClientGate;
            /// <summary>
            /// Keyed with ordinal comparison, matching Same, so keys differing only in case or
            /// culture rules stay distinct.
            /// </summary>
            private readonly Dictionary<string, ComponentSnapshot> components;
            /// <summary>
            /// Copies every compared field once. If value.Components holds duplicate keys under
            /// this ordinal comparer, Add throws and registration fails.
            /// </summary>
            internal PinnedCatalogCapability(InstallCatalogV3 value)
            {
                catalog = value;
                catalogId = value.CatalogId;
                revision = value.Revision;
                generatedAtUtc = value.GeneratedAtUtc;
                executionPolicy = value.ExecutionPolicy;
                networkAccessAllowed = value.NetworkAccessAllowed;
                gameWritesAllowed = value.GameWritesAllowed;
                gameWriteScope = value.GameWriteScope;
                catalogTrustMode = value.CatalogTrustMode;
                remoteCatalogUpdatesAllowed = value.RemoteCatalogUpdatesAllowed;
                authenticodeRequiredForInstall = value.AuthenticodeRequiredForInstall;
                authenticodeStatus = value.AuthenticodeStatus;
                unsignedInstallNotice = value.UnsignedInstallNotice;
                fontClientGate = new FontClientGateSnapshot(value.FontClientGate);
                components = new Dictionary<string, ComponentSnapshot>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, InstallComponentV3> entry in value.Components)
                {
                    components.Add(entry.Key, new ComponentSnapshot(entry.Value));
                }
            }
            /// <summary>
            /// Returns true only when value is the registered instance and no captured field,
            /// nested object or component entry has changed since construction.
            /// </summary>
            internal bool Matches(InstallCatalogV3 value)
            {
                // The reference check comes first, so an equal-content copy of the catalog is
                // still rejected. The count check together with the key loop below requires the
                // same key set: if one component is removed and another added under a new key, the
                // count stays equal but the lookup of the old key fails.
                if (!object.ReferenceEquals(catalog, value)
                    || !Same(catalogId, value.CatalogId)
                    || revision != value.Revision
                    || generatedAtUtc != value.GeneratedAtUtc
                    || !Same(executionPolicy, value.ExecutionPolicy)
                    || networkAccessAllowed != value.NetworkAccessAllowed
                    || gameWritesAllowed != value.GameWritesAllowed
                    || !Same(gameWriteScope, value.GameWriteScope)
                    || !Same(catalogTrustMode, value.CatalogTrustMode)
                    || remoteCatalogUpdatesAllowed != value.RemoteCatalogUpdatesAllowed
                    || authenticodeRequiredForInstall != value.AuthenticodeRequiredForInstall
                    || !Same(authenticodeStatus, value.AuthenticodeStatus)
                    || !Same(unsignedInstallNotice, value.UnsignedInstallNotice)
                    || !fontClientGate.Matches(value.FontClientGate)
                    || value.Components.Count != components.Count)
                {
                    return false;
                }
                foreach (KeyValuePair<string, ComponentSnapshot> entry in components)
                {
                    InstallComponentV3 other;
                    // A missing key, a replaced component object or a changed field inside the
                    // same object each make the catalog fail the pin.
                    if (!value.Components.TryGetValue(entry.Key, out other) || !entry.Value.Matches(other))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Does for the font client gate what PinnedCatalogCapability does for the catalog: it
        /// keeps the original reference, the scalar fields and a snapshot for each fingerprint.
        /// </summary>
        private sealed class FontClientGateSnapshot
        {
            private readonly FontClientGateV3 gate;
            private readonly string profileId;
            private readonly string region;
            private readonly bool requiredForFontInstall;
            private readonly string verificationState;
            private readonly bool voiceRuntimeCompatibilityClaimed;
            private readonly Dictionary<string, FingerprintSnapshot> fingerprints;
            internal FontClientGateSnapshot(FontClientGateV3 value)
            {
                gate = value;
                profileId = value.ProfileId;
                region = value.Region;
                requiredForFontInstall = value.RequiredForFontInstall;
                verificationState = value.VerificationState;
                voiceRuntimeCompatibilityClaimed = value.VoiceRuntimeCompatibilityClaimed;
                fingerprints = new Dictionary<string, FingerprintSnapshot>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, FontClientFingerprintV3> entry in value.Fingerprints)
                {
                    fingerprints.Add(entry.Key, new FingerprintSnapshot(entry.Value));
                }
            }
            /// <summary>
            /// Uses the same reference-then-fields-then-key-set order as the catalog check, so a
            /// swapped gate object fails even if its contents are identical.
            /// </summary>
            internal bool Matches(FontClientGateV3 value)
            {
                if (!object.ReferenceEquals(gate, value)
                    || !Same(profileId, value.ProfileId)
                    || !Same(region, value.Region)
                    || requiredForFontInstall != value.RequiredForFontInstall
                    || !Same(verificationState, value.VerificationState)
                    || voiceRuntimeCompatibilityClaimed != value.VoiceRuntimeCompatibilityClaimed
                    || value.Fingerprints.Count != fingerprints.Count)
                {
                    return false;
                }
                foreach (KeyValuePair<string, FingerprintSnapshot> entry in fingerprints)
                {
                    FontClientFingerprintV3 other;
                    if (!value.Fingerprints.TryGetValue(entry.Key, out other) || !entry.Value.Matches(other))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Snapshot of one fingerprint entry. Its byte size and hash are compared exactly, so any
        /// edit to the recorded probe values breaks the pin.
        /// </summary>
        private sealed class FingerprintSnapshot
        {
            private readonly FontClientFingerprintV3 fingerprint;
            private readonly string probeId;
            private readonly long bytes;
            private readonly string sha256;
            internal FingerprintSnapshot(FontClientFingerprintV3 value)
            {
                fingerprint = value;
                probeId = value.ProbeId;
                bytes = value.Bytes;
                sha256 = value.Sha256;
            }
            /// <summary>
            /// Strings are compared ordinally through Same, so a hash differing only in letter case
            /// counts as a change.
            /// </summary>
            internal bool Matches(FontClientFingerprintV3 value)
            {
                return object.ReferenceEquals(fingerprint, value)
                    && Same(probeId, value.ProbeId)
                    && bytes == value.Bytes
                    && Same(sha256, value.Sha256);
            }
        }
        /// <summary>
        /// Snapshot of a single component, covering identity, gating, content, delivery and display
        /// fields. All of them take part in the match, even label and summary.
        /// </summary>
        private sealed class ComponentSnapshot
        {
            private readonly InstallComponentV3 component;
            private readonly string id;
            private readonly string type;
            private readonly string locale;
            private readonly string version;
            private readonly string availability;
            private readonly bool downloadEnabled;
            private readonly bool installEnabled;
            private readonly string installGateId;
            private readonly int displayOrder;
            private readonly string targetKey;
            private readonly string adapter;
            private readonly string contentIdentityKind;
            private readonly long contentBytes;
            private readonly string contentSha256;
            private readonly string deliveryObjectId;
            private readonly string deliveryFileName;
            private readonly string archiveFormat;
            /// <summary>
            /// Stored as the reference rather than its text, so assigning a new Uri, even one with
            /// the same address, fails the match.
            /// </summary>
            private readonly Uri deliveryUrl;
            private readonly long downloadBytes;
            private readonly string downloadSha256;
            private readonly string label;
            private readonly string summary;
            internal ComponentSnapshot(InstallComponentV3 value)
            {
                component = value;
                id = value.Id;
                type = value.Type;
                locale = value.Locale;
                version = value.Version;
                availability = value.Availability;
                downloadEnabled = value.DownloadEnabled;
                installEnabled = value.InstallEnabled;
                installGateId = value.InstallGateId;
                displayOrder = value.DisplayOrder;
                targetKey = value.TargetKey;
                adapter = value.Adapter;
                contentIdentityKind = value.ContentIdentityKind;
                contentBytes = value.ContentBytes;
                contentSha256 = value.ContentSha256;
                deliveryObjectId = value.DeliveryObjectId;
                deliveryFileName = value.DeliveryFileName;
                archiveFormat = value.ArchiveFormat;
                deliveryUrl = value.DeliveryUrl;
                downloadBytes = value.DownloadBytes;
                downloadSha256 = value.DownloadSha256;
                label = value.Label;
                summary = value.Summary;
            }
            /// <summary>
            /// All fields must match; &amp;&amp; stops at the first difference, so the order of
            /// checks only affects speed, not the result.
            /// </summary>
            internal bool Matches(InstallComponentV3 value)
            {
                return object.ReferenceEquals(component, value)
                    && Same(id, value.Id)
                    && Same(type, value.Type)
                    && Same(locale, value.Locale)
                    && Same(version, value.Version)
                    && Same(availability, value.Availability)
                    && downloadEnabled == value.DownloadEnabled
                    && installEnabled == value.InstallEnabled
                    && Same(installGateId, value.InstallGateId)
                    && displayOrder == value.DisplayOrder
                    && Same(targetKey, value.TargetKey)
                    && Same(adapter, value.Adapter)
                    && Same(contentIdentityKind, value.ContentIdentityKind)
                    && contentBytes == value.ContentBytes
                    && Same(contentSha256, value.ContentSha256)
                    && Same(deliveryObjectId, value.DeliveryObjectId)
                    && Same(deliveryFileName, value.DeliveryFileName)
                    && Same(archiveFormat, value.ArchiveFormat)
                    && object.ReferenceEquals(deliveryUrl, value.DeliveryUrl)
                    && downloadBytes == value.DownloadBytes
                    && Same(downloadSha256, value.DownloadSha256)
                    && Same(label, value.Label)
                    && Same(summary, value.Summary);
            }
        }
        /// <summary>
        /// Keyed by object identity, and the table does not keep a catalog alive: once a catalog is
        /// collected, its snapshot goes with it. A catalog that is not the registered instance is
        /// never found, however equal its contents.
        /// </summary>
        private static readonly ConditionalWeakTable<InstallCatalogV3, PinnedCatalogCapability> PinnedCatalogs = new ConditionalWeakTable<InstallCatalogV3, PinnedCatalogCapability>();

        /// <summary>
        /// Production entry point. Order matters: the hash pin is checked before any parsing, and
        /// registration happens only after Validate succeeds, so a catalog that fails either step
        /// is never recorded as pinned.
        /// </summary>
        internal static InstallCatalogV3 ValidatePinnedEmbedded(byte[] bytes)
        {
            // Sha256 yields uppercase hex and the comparison is ordinal, so the pin constant must
            // stay in uppercase to match.
            if (!string.Equals(Sha256(bytes), ExpectedEmbeddedCatalogSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("内置 Phase2c catalog 的 SHA-256 pin 不匹配");
            }
            InstallCatalogV3 catalog = CatalogV3Validator.Validate(bytes);
            // ConditionalWeakTable.Add throws if this instance is already a key, so one catalog
            // object can be registered only once.
            PinnedCatalogs.Add(catalog, new PinnedCatalogCapability(catalog));
            return catalog;
        }

        /// <summary>
        /// Skips both the hash pin and registration, so RequirePinnedForProduction does not accept
        /// the result unless that instance was also registered through ValidatePinnedEmbedded.
        /// </summary>
        internal static InstallCatalogV3 ValidateForTest(byte[] bytes)
        {
            return CatalogV3Validator.Validate(bytes);
        }

        /// <summary>
        /// Guard for production download and install paths. It throws unless catalog came from
        /// ValidatePinnedEmbedded and has not changed since, as judged by the snapshot comparison.
        /// </summary>
        internal static void RequirePinnedForProduction(InstallCatalogV3 catalog)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }
            PinnedCatalogCapability capability;
            // Fails both when the instance was never registered and when it was registered but
            // later changed.
            if (!PinnedCatalogs.TryGetValue(catalog, out capability) || !capability.Matches(catalog))
            {
                throw new InvalidDataException("生产下载或安装只接受未被修改的内置 SHA-256 pin catalog 实例");
            }
        }

        /// <summary>
        /// Returns the digest as uppercase hex. A 32-byte SHA-256 result becomes 64 characters, and
        /// a byte such as 0x0A becomes "0A" because X2 pads to two digits.
        /// </summary>
        private static string Sha256(byte[] bytes)
        {
            // A null array is reported as invalid catalog data here, before hashing starts.
            if (bytes == null)
            {
                throw new InvalidDataException("catalog 为空");
            }
            using (SHA256 digest = SHA256.Create())
            {
                byte[] hash = digest.ComputeHash(bytes);
                // Two hex characters per byte, so the builder is sized exactly and never grows.
                StringBuilder builder = new StringBuilder(checked(hash.Length * 2));
                for (int index = 0; index < hash.Length; index = checked(index + 1))
                {
                    builder.Append(hash[index].ToString("X2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }
        /// <summary>
        /// Ordinal, case-sensitive comparison in which two nulls count as equal and null never
        /// equals a non-null string, so a field set to or from null counts as a change.
        /// </summary>
        private static bool Same(string left, string right)
        {
            return string.Equals(left, right, StringComparison.Ordinal);
        }
    }
}
