/*
 * Turns the raw bytes of a revision 3 install catalog into typed objects. The bytes go through
 * StrictJsonParser, then JsonFields checks each object against a fixed key list and reads each
 * field by type. The result is one InstallCatalogV3 holding the top-level settings, the font
 * client gate with its fingerprints, and the components keyed by id. Validation runs top-down in
 * this order: root keys, revision, the scalar fields, the gate, the fingerprints, then components
 * in array order. The first problem stops the whole read, so no partial catalog is ever returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bribetro.LostArkManager.Catalog
{
    /// <summary>
    /// Filled only by CatalogV3Validator.Validate, one field per root key, and every string field
    /// is non-null once Validate returns.
    /// </summary>
    internal sealed class InstallCatalogV3
    {
        internal string CatalogId;
        internal int Revision;
        internal DateTimeOffset GeneratedAtUtc;
        internal string ExecutionPolicy;
        internal bool NetworkAccessAllowed;
        internal bool GameWritesAllowed;
        internal string GameWriteScope;
        internal string CatalogTrustMode;
        internal bool RemoteCatalogUpdatesAllowed;
        internal bool AuthenticodeRequiredForInstall;
        internal string AuthenticodeStatus;
        internal string UnsignedInstallNotice;
        internal FontClientGateV3 FontClientGate;
        /// <summary>
        /// Keys are compared ordinally, so ids that differ only in case are separate entries;
        /// Validate adds them in array order and refuses a repeated id.
        /// </summary>
        internal Dictionary<string, InstallComponentV3> Components = new Dictionary<string, InstallComponentV3>(StringComparer.Ordinal);

        /// <summary>Returns null for an unknown component id.</summary>
        internal InstallComponentV3 Get(string componentId)
        {
            // A null id returns null instead of reaching TryGetValue, which would throw
            // ArgumentNullException on a null key.
            InstallComponentV3 component;
            return componentId != null && Components.TryGetValue(componentId, out component) ? component : null;
        }
    }

    /// <summary>
    /// One element of the components array; every string field is non-null after validation, and
    /// empty strings are accepted for all of them except Id.
    /// </summary>
    internal sealed class InstallComponentV3
    {
        internal string Id;
        internal string Type;
        internal string Locale;
        internal string Version;
        internal string Availability;
        internal bool DownloadEnabled;
        internal bool InstallEnabled;
        internal string InstallGateId;
        /// <summary>
        /// Read through a checked cast, so a JSON integer outside the int range throws instead of
        /// wrapping around.
        /// </summary>
        internal int DisplayOrder;
        internal string TargetKey;
        internal string Adapter;
        internal string ContentIdentityKind;
        /// <summary>
        /// Any value that fits in a long passes, a leading minus sign included, because
        /// JsonFields.Integer parses with AllowLeadingSign.
        /// </summary>
        internal long ContentBytes;
        internal string ContentSha256;
        internal string DeliveryObjectId;
        internal string DeliveryFileName;
        internal string ArchiveFormat;
        /// <summary>
        /// Set after the initializer, from the deliveryUrl string, and only once Uri.TryCreate has
        /// accepted it as absolute.
        /// </summary>
        internal Uri DeliveryUrl;
        internal long DownloadBytes;
        internal string DownloadSha256;
        internal string Label;
        internal string Summary;
    }

    /// <summary>
    /// Read from the fontClientGate object, which must carry exactly the GateKeys members.
    /// </summary>
    internal sealed class FontClientGateV3
    {
        internal string ProfileId;
        internal string Region;
        internal bool RequiredForFontInstall;
        internal string VerificationState;
        internal bool VoiceRuntimeCompatibilityClaimed;
        /// <summary>
        /// Keys are the JSON member names of fingerprints, whatever they are; the parser has
        /// already refused duplicate names, so Add never meets a clash.
        /// </summary>
        internal Dictionary<string, FontClientFingerprintV3> Fingerprints = new Dictionary<string, FontClientFingerprintV3>(StringComparer.Ordinal);
    }

    /// <summary>
    /// ProbeId is read from the entry's own probeId member, and nothing checks it against the
    /// dictionary key the entry is stored under.
    /// </summary>
    internal sealed class FontClientFingerprintV3
    {
        internal string ProbeId;
        internal long Bytes;
        internal string Sha256;
    }

    /// <summary>
    /// Reads a revision 3 catalog: exactly the known keys with their JSON types, nothing else.
    /// Every refusal is an InvalidDataException.
    /// </summary>
    internal static class CatalogV3Validator
    {
        /// <summary>
        /// Each list is the exact member set JsonFields.Object demands. A catalog with one of these
        /// names missing, or with any name not listed, is refused, so a new field must be added
        /// here and read below at the same time.
        /// </summary>
        private static readonly string[] CatalogKeys = { "catalogId", "revision", "generatedAtUtc", "executionPolicy", "networkAccessAllowed", "gameWritesAllowed", "gameWriteScope", "catalogTrustMode", "remoteCatalogUpdatesAllowed", "authenticodeRequiredForInstall", "authenticodeStatus", "unsignedInstallNotice", "fontClientGate", "components" };
        private static readonly string[] GateKeys = { "profileId", "region", "requiredForFontInstall", "verificationState", "voiceRuntimeCompatibilityClaimed", "fingerprints" };
        private static readonly string[] FingerprintKeys = { "probeId", "bytes", "sha256" };
        private static readonly string[] ComponentKeys = { "id", "type", "locale", "version", "availability", "downloadEnabled", "installEnabled", "installGateId", "displayOrder", "targetKey", "adapter", "contentIdentityKind", "contentBytes", "contentSha256", "deliveryObjectId", "deliveryFileName", "archiveFormat", "deliveryUrl", "downloadBytes", "downloadSha256", "label", "summary" };

        internal static InstallCatalogV3 Validate(byte[] bytes)
        {
            // The size cap from CatalogV3Loader applies to the raw bytes before parsing; the root
            // must then be an object with exactly the CatalogKeys.
            Dictionary<string, object> root = JsonFields.Object(StrictJsonParser.ParseUtf8(bytes, CatalogV3Loader.MaximumCatalogBytes), "$", CatalogKeys);
            InstallCatalogV3 catalog = new InstallCatalogV3();
            catalog.CatalogId = JsonFields.String(root, "catalogId", "$");
            // The value is read as a long and then cast with checked; any value other than 3 (for
            // example 4) fails at $.revision, even though the cast succeeds.
            catalog.Revision = checked((int)JsonFields.Integer(root, "revision", "$"));
            if (catalog.Revision != 3) JsonFields.Fail("$.revision", "只支持 revision 3");
            catalog.GeneratedAtUtc = JsonFields.UtcTime(root, "generatedAtUtc", "$");
            catalog.ExecutionPolicy = JsonFields.String(root, "executionPolicy", "$");
            catalog.NetworkAccessAllowed = JsonFields.Bool(root, "networkAccessAllowed", "$");
            catalog.GameWritesAllowed = JsonFields.Bool(root, "gameWritesAllowed", "$");
            catalog.GameWriteScope = JsonFields.String(root, "gameWriteScope", "$");
            catalog.CatalogTrustMode = JsonFields.String(root, "catalogTrustMode", "$");
            catalog.RemoteCatalogUpdatesAllowed = JsonFields.Bool(root, "remoteCatalogUpdatesAllowed", "$");
            catalog.AuthenticodeRequiredForInstall = JsonFields.Bool(root, "authenticodeRequiredForInstall", "$");
            catalog.AuthenticodeStatus = JsonFields.String(root, "authenticodeStatus", "$");
            catalog.UnsignedInstallNotice = JsonFields.String(root, "unsignedInstallNotice", "$");

            // Indexing root directly cannot miss, because Object above has already required
            // fontClientGate to be present.
            Dictionary<string, object> gate = JsonFields.Object(root["fontClientGate"], "$.fontClientGate", GateKeys);
            catalog.FontClientGate = new FontClientGateV3
            {
                ProfileId = JsonFields.String(gate, "profileId", "$.fontClientGate"),
                Region = JsonFields.String(gate, "region", "$.fontClientGate"),
                RequiredForFontInstall = JsonFields.Bool(gate, "requiredForFontInstall", "$.fontClientGate"),
                VerificationState = JsonFields.String(gate, "verificationState", "$.fontClientGate"),
                VoiceRuntimeCompatibilityClaimed = JsonFields.Bool(gate, "voiceRuntimeCompatibilityClaimed", "$.fontClientGate")
            };
            // A null key list accepts any member names here; only the shape of each value is
            // fixed, and an empty object gives an empty Fingerprints dictionary.
            Dictionary<string, object> fingerprints = JsonFields.Object(gate["fingerprints"], "$.fontClientGate.fingerprints", null);
            foreach (KeyValuePair<string, object> entry in fingerprints)
            {
                // The member name goes into the error path as written, for example
                // $.fontClientGate.fingerprints.exe.
                string path = "$.fontClientGate.fingerprints." + entry.Key;
                Dictionary<string, object> value = JsonFields.Object(entry.Value, path, FingerprintKeys);
                catalog.FontClientGate.Fingerprints.Add(entry.Key, new FontClientFingerprintV3
                {
                    ProbeId = JsonFields.String(value, "probeId", path),
                    Bytes = JsonFields.Integer(value, "bytes", path),
                    Sha256 = JsonFields.String(value, "sha256", path)
                });
            }

            // An empty array is valid and yields a catalog with no components.
            List<object> components = JsonFields.Array(root, "components", "$");
            for (int index = 0; index < components.Count; index++)
            {
                // Invariant culture keeps paths such as $.components[2] the same on every machine
                // locale.
                string path = "$.components[" + index.ToString(CultureInfo.InvariantCulture) + "]";
                Dictionary<string, object> value = JsonFields.Object(components[index], path, ComponentKeys);
                // Initializer expressions run in order, so the first mistyped field in this order
                // is the one named in the error; deliveryUrl is left out here and read separately
                // below.
                InstallComponentV3 component = new InstallComponentV3
                {
                    Id = JsonFields.String(value, "id", path),
                    Type = JsonFields.String(value, "type", path),
                    Locale = JsonFields.String(value, "locale", path),
                    Version = JsonFields.String(value, "version", path),
                    Availability = JsonFields.String(value, "availability", path),
                    DownloadEnabled = JsonFields.Bool(value, "downloadEnabled", path),
                    InstallEnabled = JsonFields.Bool(value, "installEnabled", path),
                    InstallGateId = JsonFields.String(value, "installGateId", path),
                    DisplayOrder = checked((int)JsonFields.Integer(value, "displayOrder", path)),
                    TargetKey = JsonFields.String(value, "targetKey", path),
                    Adapter = JsonFields.String(value, "adapter", path),
                    ContentIdentityKind = JsonFields.String(value, "contentIdentityKind", path),
                    ContentBytes = JsonFields.Integer(value, "contentBytes", path),
                    ContentSha256 = JsonFields.String(value, "contentSha256", path),
                    DeliveryObjectId = JsonFields.String(value, "deliveryObjectId", path),
                    DeliveryFileName = JsonFields.String(value, "deliveryFileName", path),
                    ArchiveFormat = JsonFields.String(value, "archiveFormat", path),
                    DownloadBytes = JsonFields.Integer(value, "downloadBytes", path),
                    DownloadSha256 = JsonFields.String(value, "downloadSha256", path),
                    Label = JsonFields.String(value, "label", path),
                    Summary = JsonFields.String(value, "summary", path)
                };
                Uri url;
                // A relative value such as files/a.zip, or any string Uri cannot parse as
                // absolute, fails with the path of this component's deliveryUrl.
                if (!Uri.TryCreate(JsonFields.String(value, "deliveryUrl", path), UriKind.Absolute, out url)) JsonFields.Fail(path + ".deliveryUrl", "不是绝对 URL");
                component.DeliveryUrl = url;
                // An empty id, or an id equal (ordinally) to one already added, aborts the whole
                // catalog; the error names the later element's path.
                if (component.Id.Length == 0 || catalog.Components.ContainsKey(component.Id)) JsonFields.Fail(path + ".id", "组件 id 为空或重复");
                catalog.Components.Add(component.Id, component);
            }
            return catalog;
        }
    }
}
