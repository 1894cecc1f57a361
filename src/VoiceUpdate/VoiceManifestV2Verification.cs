/*
 * Verifies signed voice-update manifests and caches the verified bytes. A voice public key wraps
 * the font trust anchor's key. The verifier opens the signed envelope with that key and then reads
 * the payload field by field. It requires schemaVersion 2, an ordinal that passes the font ordinal
 * policy, matches the issue time and is at least the caller's floor, and a non-empty version. It
 * then checks the files and retired lists, where no path may repeat across either list. The store
 * saves raw payload bytes with their ordinal, and on load it runs the same verifier again, turning
 * refusals into a failure string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.VoiceInstall;

namespace Bribetro.LostArkManager.VoiceUpdate
{
    /// <summary>Same rules as FontUpdateRsaPublicKey: RSA-3072 with exponent 65537.</summary>
    internal sealed class VoiceManifestRsaPublicKey
    {
        /// <summary>
        /// The wrapped font key does all the work; each property below reads straight through to
        /// it, so this type exposes exactly what the font key's constructor kept.
        /// </summary>
        private readonly FontUpdateRsaPublicKey key;
        internal VoiceManifestRsaPublicKey(string keyId, byte[] modulusValue, byte[] exponentValue)
        {
            key = new FontUpdateRsaPublicKey(keyId, modulusValue, exponentValue);
        }
        internal string KeyId { get { return key.KeyId; } }
        internal byte[] Modulus { get { return key.Modulus; } }
        internal byte[] Exponent { get { return key.Exponent; } }
    }

    /// <summary>The update-server stand-in's public key (the same key as the font anchor).</summary>
    internal static class VoiceManifestTrustAnchorV2
    {
        /// <summary>
        /// Every call decodes the anchor's base64 modulus into a new array and builds a new key
        /// object, so callers never share one modulus array.
        /// </summary>
        internal static VoiceManifestRsaPublicKey CreatePublicKey()
        {
            return new VoiceManifestRsaPublicKey(FontUpdateTrustAnchorV1.KeyId, Convert.FromBase64String(FontUpdateTrustAnchorV1.ModulusBase64), FontUpdateTrustAnchorV1.Exponent);
        }
    }

    /// <summary>
    /// Only supplies the fixed manifest address and the user-agent string to the shared
    /// signed-manifest base transport, which does the fetching.
    /// </summary>
    internal sealed class HttpVoiceManifestV2Transport : SignedManifestHttpTransport, IVoiceManifestV2Transport
    {
        internal const string ExpectedUrl = "https://updates.example/lostark-manager/voice/update/v2/stable.json";
        internal HttpVoiceManifestV2Transport() : base(ExpectedUrl, "BRIBETRO-LostArk-Manager/voice-update-v2") { }
    }

    /// <summary>
    /// Verifies the signed voice manifest: envelope and signature, then a schemaVersion 2 payload
    /// whose ordinal is not below the floor. Every refusal is an InvalidDataException.
    /// </summary>
    internal static class SignedVoiceManifestV2Verifier
    {
        /// <summary>
        /// These arrays are the key sets that JsonFields.Object is given for the payload root, for
        /// each files entry and for each retired entry.
        /// </summary>
        private static readonly string[] PayloadKeys = { "schemaVersion", "ordinal", "issuedAtUtc", "version", "files", "retired" };
        private static readonly string[] FileKeys = { "path", "bytes", "sha256", "url" };
        private static readonly string[] RetiredKeys = { "path", "action", "writtenSha256" };

        internal static VoiceManifestV2 Verify(byte[] payload, VoiceManifestRsaPublicKey publicKey, DateTimeOffset nowUtc, long floorOrdinal)
        {
            if (publicKey == null) throw new ArgumentNullException("publicKey");
            string payloadSha256;
            // Only the bytes that SignedManifestEnvelope.Open returns are parsed, so no payload
            // field is read until the envelope has been opened against this key id, modulus and
            // exponent.
            Dictionary<string, object> root = JsonFields.Object(
                SignedManifestEnvelope.Open(payload, publicKey.KeyId, publicKey.Modulus, publicKey.Exponent, out payloadSha256), "$payload", PayloadKeys);
            // The schema version is checked first, so every later field is read under version 2's
            // layout; a payload with schemaVersion 3 stops here.
            if (JsonFields.Integer(root, "schemaVersion", "$payload") != 2) JsonFields.Fail("$payload.schemaVersion", "只支持 schemaVersion 2");
            VoiceManifestV2 manifest = new VoiceManifestV2();
            manifest.Ordinal = JsonFields.Integer(root, "ordinal", "$payload");
            // The order matters: the policy validates the ordinal, the issue time must agree with
            // it, and only then is it compared with the floor. For example, with floorOrdinal 5,
            // ordinal 4 is refused and ordinal 5 passes, because the test is strictly less than.
            FontUpdateOrdinalPolicy.Validate(manifest.Ordinal, "$payload.ordinal");
            manifest.IssuedAtUtc = JsonFields.UtcTime(root, "issuedAtUtc", "$payload");
            FontUpdateOrdinalPolicy.RequireDateAgreement(manifest.Ordinal, manifest.IssuedAtUtc, "$payload.ordinal");
            if (manifest.Ordinal < floorOrdinal) JsonFields.Fail("$payload.ordinal", "低于回滚下限");
            manifest.Version = JsonFields.String(root, "version", "$payload");
            // Only a zero-length version is refused; a version made of a single space passes this
            // check.
            if (manifest.Version.Length == 0) JsonFields.Fail("$payload.version", "不得为空");
            // A single case-insensitive set covers both loops, so "voice/A.wem" in files and
            // "VOICE/a.wem" in retired count as a duplicate, and the second one fails.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<object> files = JsonFields.Array(root, "files", "$payload");
            for (int index = 0; index < files.Count; index++)
            {
                // Gives error locations such as "$payload.files[0]"; the invariant culture keeps
                // the index digits plain in any locale.
                string path = "$payload.files[" + index.ToString(CultureInfo.InvariantCulture) + "]";
                Dictionary<string, object> item = JsonFields.Object(files[index], path, FileKeys);
                VoiceManifestFileV2 file = new VoiceManifestFileV2
                {
                    RelativePath = VoiceRelativePathRules.Validate(JsonFields.String(item, "path", path), path + ".path"),
                    Bytes = JsonFields.Integer(item, "bytes", path),
                    Sha256 = JsonFields.String(item, "sha256", path),
                    Url = JsonFields.String(item, "url", path)
                };
                // The last segment of the already-validated relative path, which the runtime URL
                // check below compares against.
                file.FileName = Path.GetFileName(file.RelativePath);
                // A size of 0 is refused as well as negative sizes.
                if (file.Bytes <= 0L) JsonFields.Fail(path + ".bytes", "必须为正数");
                // The URL has to satisfy the runtime URL rules for the voice component, this file
                // name and this hash. The download tests show that those rules refuse addresses
                // that are not content-addressed.
                HttpDownloadTransport.ValidateRuntimeUrl(file.Url, HttpDownloadTransport.VoiceComponentId, file.FileName, file.Sha256);
                // The duplicate check comes after the field checks, so an entry that is both
                // duplicated and carries a bad URL reports the URL error.
                if (!seen.Add(file.RelativePath)) JsonFields.Fail(path + ".path", "路径重复");
                manifest.Files.Add(file);
            }
            List<object> retired = JsonFields.Array(root, "retired", "$payload");
            for (int index = 0; index < retired.Count; index++)
            {
                string path = "$payload.retired[" + index.ToString(CultureInfo.InvariantCulture) + "]";
                Dictionary<string, object> item = JsonFields.Object(retired[index], path, RetiredKeys);
                VoiceRetiredFileV2 file = new VoiceRetiredFileV2
                {
                    RelativePath = VoiceRelativePathRules.Validate(JsonFields.String(item, "path", path), path + ".path"),
                    WrittenSha256 = JsonFields.String(item, "writtenSha256", path)
                };
                // The match is exact and case-sensitive: "delete" or "restoreOriginal" falls
                // through to the failure.
                string action = JsonFields.String(item, "action", path);
                if (action == "Delete") file.Action = VoiceRetireAction.Delete;
                else if (action == "RestoreOriginal") file.Action = VoiceRetireAction.RestoreOriginal;
                else JsonFields.Fail(path + ".action", "未知动作");
                // Unlike the hashes in files, this hash is checked here with
                // FontUpdateIdentityPolicy.IsSha256.
                if (!FontUpdateIdentityPolicy.IsSha256(file.WrittenSha256)) JsonFields.Fail(path + ".writtenSha256", "必须是大写 SHA-256");
                if (!seen.Add(file.RelativePath)) JsonFields.Fail(path + ".path", "路径重复");
                manifest.RetiredFiles.Add(file);
            }
            return manifest;
        }
    }

    /// <summary>
    /// Keeps the last verified manifest envelope and the highest ordinal seen; the cached copy is
    /// verified again every time it is loaded.
    /// </summary>
    internal sealed class VoiceManifestV2Store
    {
        private readonly VerifiedManifestFiles files;

        internal VoiceManifestV2Store(string directory)
        {
            files = new VerifiedManifestFiles(directory, "manifest.v2.json");
        }

        internal static VoiceManifestV2Store CreateProduction()
        {
            return new VoiceManifestV2Store(VerifiedManifestFiles.ProductionDirectory("voice-manifest"));
        }

        internal long HighestSeenOrdinal { get { return files.HighestSeenOrdinal; } }

        /// <summary>
        /// Save does no verification of its own; the ordinal recorded is the one taken from the
        /// manifest argument.
        /// </summary>
        internal void Save(byte[] payload, VoiceManifestV2 manifest) { files.Save(payload, manifest.Ordinal); }

        /// <summary>
        /// The failure codes are: "missing" when nothing is cached, empty on success, "rejected:"
        /// plus a message for verification refusals, and "io:" plus a message for file errors. Any
        /// other exception type is not caught here.
        /// </summary>
        internal VoiceManifestV2 LoadVerified(VoiceManifestRsaPublicKey publicKey, DateTimeOffset nowUtc, long floorOrdinal, out string failure)
        {
            // Set before the read, so a null from files.Read returns with "missing" still in
            // place.
            failure = "missing";
            try
            {
                byte[] cached = files.Read();
                if (cached == null) return null;
                VoiceManifestV2 manifest = SignedVoiceManifestV2Verifier.Verify(cached, publicKey, nowUtc, floorOrdinal);
                // Cleared only after Verify returns, so a returned manifest always comes with an
                // empty failure.
                failure = string.Empty;
                return manifest;
            }
            catch (InvalidDataException exception) { failure = "rejected:" + exception.Message; }
            catch (IOException exception) { failure = "io:" + exception.Message; }
            catch (UnauthorizedAccessException exception) { failure = "io:" + exception.Message; }
            return null;
        }
    }

    /// <summary>
    /// Starts as Unavailable with no manifest, not hard-rejected and with an empty reason, until
    /// the caller fills it in.
    /// </summary>
    internal sealed class VoiceManifestV2CheckResult
    {
        internal VoiceManifestV2 Manifest;
        internal VoiceManifestV2SourceKind Source = VoiceManifestV2SourceKind.Unavailable;
        internal bool HardRejected;
        internal string Reason = string.Empty;
    }
}
