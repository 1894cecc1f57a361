/*
 * Produces a voice manifest for a check. It prefers a freshly fetched network payload that passes
 * signature verification against the current time and an ordinal floor, and saves that payload
 * only after verification. Otherwise it asks the store for a cached manifest verified by the same
 * rules. The result carries the manifest, its source, a reason string and a flag for a rejected
 * network payload.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

using Bribetro.LostArkManager.VoiceInstall;

namespace Bribetro.LostArkManager.VoiceUpdate
{
    internal sealed class VoiceManifestV2Service
    {
        private readonly IVoiceManifestV2Transport transport;
        private readonly VoiceManifestRsaPublicKey publicKey;
        private readonly VoiceManifestV2Store store;
        private readonly Func<DateTimeOffset> utcNow;

        internal VoiceManifestV2Service(
            IVoiceManifestV2Transport transportValue,
            VoiceManifestRsaPublicKey publicKeyValue,
            VoiceManifestV2Store storeValue,
            Func<DateTimeOffset> utcNowValue)
        {
            this.transport = transportValue;
            this.publicKey = publicKeyValue;
            this.store = storeValue;
            // A null clock falls back to system UTC. A null transport makes Check skip the
            // network.
            this.utcNow = utcNowValue ?? delegate
            {
                return DateTimeOffset.UtcNow;
            };
        }

        internal static VoiceManifestV2Service CreateProduction()
        {
            return new VoiceManifestV2Service(
                new HttpVoiceManifestV2Transport(),
                VoiceManifestTrustAnchorV2.CreatePublicKey(),
                VoiceManifestV2Store.CreateProduction(),
                delegate
                {
                    return DateTimeOffset.UtcNow;
                });
        }

        internal VoiceManifestV2CheckResult Check(CancellationToken cancellationToken)
        {
            VoiceManifestV2CheckResult checkResult = new VoiceManifestV2CheckResult();
            // Without a key or a store nothing can be verified or cached, so the method returns
            // before any fetch.
            if (this.publicKey == null || this.store == null)
            {
                checkResult.Reason = "trust-anchor-unavailable";
                return checkResult;
            }

            DateTimeOffset now = this.utcNow();
            // The floor never drops below the fixed constant. It rises to the store's highest seen
            // ordinal when that ordinal is larger.
            long floorOrdinal = Math.Max(
                2026081600L,
                this.store.HighestSeenOrdinal);

            if (this.transport != null)
            {
                byte[] payload = null;
                try
                {
                    payload = this.transport.Fetch(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (IOException ex)
                {
                    checkResult.Reason = "network:" + ex.Message;
                }
                catch (WebException ex)
                {
                    checkResult.Reason = "network:" + ex.Message;
                }

                if (payload != null)
                {
                    try
                    {
                        VoiceManifestV2 manifest = SignedVoiceManifestV2Verifier.Verify(
                            payload,
                            this.publicKey,
                            now,
                            floorOrdinal);

                        this.store.Save(payload, manifest);
                        checkResult.Manifest = manifest;
                        checkResult.Source = VoiceManifestV2SourceKind.Network;
                        checkResult.Reason = "verified";
                        return checkResult;
                    }
                    catch (InvalidDataException ex)
                    {
                        checkResult.HardRejected = true;
                        checkResult.Reason = "rejected:" + ex.Message;
                    }
                }
            }

            // The cache is checked with the same key, time and floor as the network payload.
            string cacheFailure;
            VoiceManifestV2 cached = this.store.LoadVerified(
                this.publicKey,
                now,
                floorOrdinal,
                out cacheFailure);

            if (cached != null)
            {
                checkResult.Manifest = cached;
                checkResult.Source = VoiceManifestV2SourceKind.Cache;
                // An earlier network or rejection reason is kept, so a cache hit still shows why
                // the network path failed.
                if (checkResult.Reason.Length == 0)
                {
                    checkResult.Reason = "cache";
                }

                return checkResult;
            }

            // On a cache miss, Manifest and Source are not assigned, and the cache failure is
            // reported only if no earlier reason exists.
            if (checkResult.Reason.Length == 0)
            {
                checkResult.Reason = "cache-" + cacheFailure;
            }

            return checkResult;
        }
    }
}
