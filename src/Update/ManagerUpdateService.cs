/*
 * Decides whether the signed manager manifest offers a newer build. The transport fetches the
 * envelope bytes, SignedManagerManifestV1Verifier opens them and checks them against a rollback
 * floor, and ManagerManifestV1Service saves a network copy that verifies. When the network fails
 * or its copy is rejected, the service falls back to the saved copy. Once saved, the highest
 * ordinal raises the floor for later checks, so neither source is accepted below it. The remaining
 * classes carry release, check and self-update data, and report the running version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.FontUpdate;

namespace Bribetro.LostArkManager.Update
{
    internal sealed class ManagerReleaseV1
    {
        internal string Version;
        internal string Url;
        internal string FileName;
        internal long Bytes;
        internal string Sha256;
        internal long Ordinal;
    }

    /// <summary>
    /// Available means some verified manifest was found. UpdateAvailable also needs both versions
    /// to parse and the offered one to be strictly newer. HardRejected marks a network manifest
    /// that failed verification, and it stays set if the cache is offered afterwards.
    /// </summary>
    internal sealed class ManagerUpdateCheckResult
    {
        internal bool Available;
        internal bool HardRejected;
        internal bool UpdateAvailable;
        internal bool VersionComparable;
        internal ManagerReleaseV1 Release;
        internal ManagerUpdateSourceKind Source = ManagerUpdateSourceKind.Unavailable;
        internal string Reason = string.Empty;
    }

    /// <summary>
    /// Binds the shared HTTP transport to the manager manifest's fixed URL and user agent; the base
    /// constructor validates that URL as each instance is built.
    /// </summary>
    internal sealed class HttpManagerManifestV1Transport : SignedManifestHttpTransport, IManagerManifestV1Transport
    {
        internal const string ExpectedUrl = "https://updates.example/lostark-manager/manager/update/v1/stable.json";
        internal HttpManagerManifestV1Transport() : base(ExpectedUrl, "BRIBETRO-LostArk-Manager/manager-update-v1") { }
    }

    /// <summary>
    /// Verifies the signed manager manifest: envelope and signature, then a schemaVersion 1
    /// payload with one release, not below the floor ordinal. Refusals are InvalidDataException.
    /// </summary>
    internal static class SignedManagerManifestV1Verifier
    {
        private static readonly Regex VersionPattern = new Regex(@"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}(\.[0-9]{1,5})?\z", RegexOptions.CultureInvariant);

        internal static ManagerReleaseV1 Verify(byte[] payload, FontUpdateRsaPublicKey publicKey, long floorOrdinal)
        {
            if (publicKey == null) throw new ArgumentNullException("publicKey");
            string payloadSha256;
            // The envelope's key id and signature are checked before the payload is parsed, so the
            // field checks below only see signed bytes.
            Dictionary<string, object> root = JsonFields.Object(
                SignedManifestEnvelope.Open(payload, publicKey.KeyId, publicKey.Modulus, publicKey.Exponent, out payloadSha256), "$payload",
                new[] { "schemaVersion", "ordinal", "issuedAtUtc", "release" });
            if (JsonFields.Integer(root, "schemaVersion", "$payload") != 1) JsonFields.Fail("$payload.schemaVersion", "只支持 schemaVersion 1");
            long ordinal = JsonFields.Integer(root, "ordinal", "$payload");
            // The ordinal must pass the shared ordinal policy and agree with issuedAtUtc before it
            // is compared with the floor.
            FontUpdateOrdinalPolicy.Validate(ordinal, "$payload.ordinal");
            FontUpdateOrdinalPolicy.RequireDateAgreement(ordinal, JsonFields.UtcTime(root, "issuedAtUtc", "$payload"), "$payload.ordinal");
            // An ordinal equal to the floor passes, so the cached copy whose ordinal became the
            // saved highest still verifies on the next check. Anything lower is refused as a
            // rollback.
            if (ordinal < floorOrdinal) JsonFields.Fail("$payload.ordinal", "低于回滚下限");
            Dictionary<string, object> item = JsonFields.Object(root["release"], "$payload.release", new[] { "version", "fileName", "bytes", "sha256", "url" });
            ManagerReleaseV1 release = new ManagerReleaseV1
            {
                Version = JsonFields.String(item, "version", "$payload.release"),
                FileName = JsonFields.String(item, "fileName", "$payload.release"),
                Bytes = JsonFields.Integer(item, "bytes", "$payload.release"),
                Sha256 = JsonFields.String(item, "sha256", "$payload.release"),
                Url = JsonFields.String(item, "url", "$payload.release"),
                Ordinal = ordinal
            };
            if (!VersionPattern.IsMatch(release.Version)) JsonFields.Fail("$payload.release.version", "版本格式无效");
            if (release.Bytes <= 0L) JsonFields.Fail("$payload.release.bytes", "必须为正数");
            // The download URL is checked together with the manager component id, file name and
            // hash before the release is returned.
            HttpDownloadTransport.ValidateRuntimeUrl(release.Url, HttpDownloadTransport.ManagerComponentId, release.FileName, release.Sha256);
            return release;
        }
    }

    /// <summary>
    /// Checks the signed manager manifest over the network and falls back to the verified copy on
    /// disk; an update is offered only for a strictly newer, comparable version.
    /// </summary>
    internal sealed class ManagerManifestV1Service
    {
        /// <summary>
        /// The lowest ordinal ever accepted; Check uses the saved highest ordinal instead when that
        /// is larger.
        /// </summary>
        internal const long FloorOrdinal = 2026081600L;
        private readonly IManagerManifestV1Transport transport;
        private readonly FontUpdateRsaPublicKey publicKey;
        private readonly VerifiedManifestFiles store;
        private readonly string currentVersion;

        internal ManagerManifestV1Service(IManagerManifestV1Transport transportValue, FontUpdateRsaPublicKey publicKeyValue,
            VerifiedManifestFiles storeValue, string currentVersionValue)
        {
            transport = transportValue;
            publicKey = publicKeyValue;
            store = storeValue;
            currentVersion = currentVersionValue;
        }

        internal static ManagerManifestV1Service CreateProduction()
        {
            return new ManagerManifestV1Service(new HttpManagerManifestV1Transport(), FontUpdateTrustAnchorV1.CreatePublicKey(),
                new VerifiedManifestFiles(VerifiedManifestFiles.ProductionDirectory("manager-manifest"), "manifest.v1.json"),
                new SelfUpdateSystemHost().SelfVersion);
        }

        internal ManagerUpdateCheckResult Check(CancellationToken cancellationToken)
        {
            ManagerUpdateCheckResult result = new ManagerUpdateCheckResult();
            // With no readable saved ordinal, HighestSeenOrdinal is 0 and the floor is
            // FloorOrdinal. Once a newer manifest is saved, its ordinal becomes the floor for both
            // network and cache checks.
            long floor = Math.Max(FloorOrdinal, store.HighestSeenOrdinal);
            byte[] payload = null;
            // Cancellation is rethrown rather than reported. IO and web failures only record a
            // reason and leave payload null, so the cache is tried; other exceptions leave Check.
            try { payload = transport.Fetch(cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (IOException exception) { result.Reason = "network:" + exception.Message; }
            catch (WebException exception) { result.Reason = "network:" + exception.Message; }
            if (payload != null)
            {
                try
                {
                    ManagerReleaseV1 release = SignedManagerManifestV1Verifier.Verify(payload, publicKey, floor);
                    // The bytes are saved only after they verify, so the cache never receives
                    // unverified bytes from here. Save ignores its own IO and access failures.
                    store.Save(payload, release.Ordinal);
                    return Offer(result, release, ManagerUpdateSourceKind.Network, "verified");
                }
                catch (InvalidDataException exception)
                {
                    // A rejected network manifest does not end the check. The cache is still tried
                    // and may be offered, with this flag and reason kept.
                    result.HardRejected = true;
                    result.Reason = "rejected:" + exception.Message;
                }
            }
            try
            {
                byte[] cached = store.Read();
                if (cached == null)
                {
                    // An earlier network reason takes precedence over cache-missing, since only an
                    // empty reason is replaced.
                    if (result.Reason.Length == 0) result.Reason = "cache-missing";
                    return result;
                }
                return Offer(result, SignedManagerManifestV1Verifier.Verify(cached, publicKey, floor), ManagerUpdateSourceKind.Cache, "cache");
            }
            catch (Exception exception)
            {
                // Only data, IO and access errors from reading or verifying the cache become a
                // result; any other exception propagates.
                if (!(exception is InvalidDataException || exception is IOException || exception is UnauthorizedAccessException)) throw;
                if (result.Reason.Length == 0) result.Reason = "cache-rejected:" + exception.Message;
                return result;
            }
        }

        private ManagerUpdateCheckResult Offer(ManagerUpdateCheckResult result, ManagerReleaseV1 release, ManagerUpdateSourceKind source, string reason)
        {
            result.Available = true;
            result.Release = release;
            result.Source = source;
            // Reason keeps the first failure. A network failure followed by a good cache gives
            // Source Cache, with Reason still starting with network:.
            if (result.Reason.Length == 0) result.Reason = reason;
            Version offered;
            Version running;
            // TryParse guards both strings, so the Parse calls below cannot throw. An unparsable
            // running version makes the release available but never an update.
            result.VersionComparable = System.Version.TryParse(release.Version, out offered) && System.Version.TryParse(currentVersion, out running);
            // Versions are compared part by part as numbers. Offered 1.10.0 against running 1.9.3
            // compares 10 with 9 and is an update; an equal version is not.
            result.UpdateAvailable = result.VersionComparable && System.Version.Parse(release.Version) > System.Version.Parse(currentVersion);
            return result;
        }
    }

    internal sealed class SelfUpdateApplyOptions
    {
        internal TimeSpan InitiatorWaitLimit = TimeSpan.FromSeconds(60);
        internal TimeSpan ConfirmationWaitLimit = TimeSpan.FromSeconds(90);
        internal TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        internal SelfUpdateTestHooks Hooks;
    }

    internal sealed class SelfUpdateApplyResult
    {
        internal SelfUpdateApplyOutcome Outcome;
        internal SelfUpdateStep LastStep;
        internal string Reason = string.Empty;
        internal bool TicketConsumed;
        internal bool TargetReplaced;
        internal bool RolledBack;
        internal bool CleanupComplete;
        internal int PendingLeftovers;
        internal readonly List<string> Trace = new List<string>();
    }

    internal sealed class SelfUpdateCleanupResult
    {
        internal bool TicketDeleted;
        internal int Leftovers;
        internal readonly List<string> Remaining = new List<string>();
        /// <summary>Nothing is left: the ticket is gone and no leftover remains.</summary>
        internal bool Complete { get { return TicketDeleted && Leftovers == 0; } }
    }

    internal static class ManagerUpdatePresentation
    {
        /// <summary>The running version, as the self-update host reads it.</summary>
        internal static string CurrentVersion()
        {
            return new SelfUpdateSystemHost().SelfVersion;
        }
    }
}
