/*
 * Exercises the signed font-update path end to end. TestSigner wraps a JSON payload built by
 * Payload in a signed envelope, and SignedFontUpdateManifestVerifier checks it against the test
 * key, a fixed clock and a minimum ordinal. FontUpdateService combines an in-memory transport, the
 * embedded font catalog baseline and a state store into a check result. Refusals surface in two
 * ways: the verifier throws InvalidDataException, while the service reports a fallback reason. The
 * file-backed state store is also checked for keeping the highest seen ordinal and the installed
 * selection after it is reopened.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Startup;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class FontUpdateTests
    {
        /// <summary>
        /// Fixed clock handed to every verification and service, so date checks give the same
        /// result whenever the tests run.
        /// </summary>
        private static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// Digest placed in the default component; the default URL also carries it as a path
        /// segment, and the refusal test replaces that segment.
        /// </summary>
        private const string Sha = "2AE5760E8BC34AB12F9F3E455A65E865736686236C4AA86E2F49E75239E9D356";

        /// <summary>
        /// Builds a schema 2 payload with one component. Ordinal, issue time and URL can each be
        /// overridden, so every refusal case changes exactly one field; a null url gives the
        /// default URL built from Sha.
        /// </summary>
        internal static string Payload(long ordinal = 2026090101, string issued = "2026-09-01T00:00:00Z", string url = null)
        {
            return "{\"schemaVersion\":2,\"ordinal\":" + ordinal + ",\"issuedAtUtc\":\"" + issued + "\",\"components\":[{\"id\":\"font-zh-cn\",\"locale\":\"zh-CN\",\"version\":\"2026.09.01-r1\",\"bytes\":81,\"sha256\":\"" + Sha
                + "\",\"url\":\"" + (url ?? "https://cdn.fontmirror.example/lostark-manager/font/v2/" + Sha + "/font.lpk") + "\"}],\"history\":[\"2026.09.01-r1 fix\"]}";
        }

        [Fact]
        public void AManifestSignedWithTheKeyVerifies()
        {
            byte[] envelope = TestSigner.Sign(Payload());
            // The minimum ordinal passed is below the payload's ordinal, so the rollback check
            // lets it through.
            FontUpdateManifest manifest = SignedFontUpdateManifestVerifier.Verify(envelope, TestSigner.FontKey(), Now, 2026081504);
            Assert.Equal(2026090101, manifest.Ordinal);
            Assert.Equal(Sha, manifest.Components["font-zh-cn"].Sha256);
            // PayloadSha256 is the hash of the inner payload bytes, not of the envelope, so the
            // test recomputes it from the same UTF-8 encoding that TestSigner signs.
            Assert.Equal(TestSigner.Sha(Encoding.UTF8.GetBytes(Payload())), manifest.PayloadSha256);
            Assert.Equal(new[] { "2026.09.01-r1 fix" }, manifest.History);
        }

        [Fact]
        public void TheVerifierRefusesBadSignaturesKeysRollbacksDatesAndUrls()
        {
            FontUpdateRsaPublicKey key = TestSigner.FontKey();
            // Signed by the second key but labelled with the expected key id, so only the
            // signature check can refuse it.
            Assert.Throws<InvalidDataException>(() => SignedFontUpdateManifestVerifier.Verify(TestSigner.Sign(Payload(), otherKey: true), key, Now, 0));
            // Valid signature, but under a key id the verifier does not hold.
            Assert.Throws<InvalidDataException>(() => SignedFontUpdateManifestVerifier.Verify(TestSigner.Sign(Payload(), keyId: "other"), key, Now, 0));
            // Minimum ordinal one above the payload's ordinal, which makes the payload a rollback.
            Assert.Throws<InvalidDataException>(() => SignedFontUpdateManifestVerifier.Verify(TestSigner.Sign(Payload()), key, Now, 2026090102));
            // Only the issue time differs from the accepted payload.
            Assert.Throws<InvalidDataException>(() => SignedFontUpdateManifestVerifier.Verify(TestSigner.Sign(Payload(issued: "2026-09-02T00:00:00Z")), key, Now, 0));
            // The URL no longer carries the component's digest as its path segment.
            Assert.Throws<InvalidDataException>(() => SignedFontUpdateManifestVerifier.Verify(TestSigner.Sign(Payload(url: "https://cdn.fontmirror.example/lostark-manager/font/v2/latest/font.lpk")), key, Now, 0));
        }

        /// <summary>
        /// A null Body stands for being offline and throws IOException; the service test expects
        /// this to become NetworkUnavailable.
        /// </summary>
        private sealed class Transport : IFontUpdateManifestTransport
        {
            internal byte[] Body;
            public FontUpdateManifestResponse Fetch(CancellationToken cancellationToken)
            {
                if (Body == null) throw new IOException("offline");
                // Response shaped like a good fetch from the expected URL, so the body is what
                // each test varies.
                return new FontUpdateManifestResponse(200, Body.Length, "application/json", "", new Uri(HttpFontUpdateManifestTransport.ExpectedUrl), new MemoryStream(Body));
            }
        }

        /// <summary>
        /// Store whose recording calls report failure while Load returns an empty state; a verified
        /// manifest then falls back with StatePersistenceUnavailable.
        /// </summary>
        private sealed class FailingStore : IFontUpdateStateStore
        {
            public FontUpdateClientState Load() { return new FontUpdateClientState(0, "", false, null); }
            public bool RecordSeen(long ordinal, string sha) { return false; }
            public bool RecordInstalled(FontUpdateDownloadSelection selection) { return false; }
        }

        /// <summary>
        /// Builds a fresh service for each check, sharing only the store passed in; Result blocks
        /// until the async check finishes.
        /// </summary>
        private static FontUpdateCheckResult Check(byte[] body, IFontUpdateStateStore store)
        {
            FontUpdateBaseline baseline = FontUpdateBaseline.FromPinnedEmbeddedCatalog(ManagerResources.Load().FontCatalog);
            return new FontUpdateService(baseline, new Transport { Body = body }, TestSigner.FontKey(), store, delegate { return Now; }).CheckAsync(CancellationToken.None).Result;
        }

        [Fact]
        public void TheServiceVerifiesAndFallsBackWithTheRightReason()
        {
            using (TempDir dir = new TempDir())
            {
                FileFontUpdateStateStore store = new FileFontUpdateStateStore(dir.Path_("state"));
                FontUpdateCheckResult verified = Check(TestSigner.Sign(Payload()), store);
                Assert.Equal(FontUpdateCheckState.Verified, verified.State);
                // The local target is present with a digest that differs from the manifest's, so
                // the verdict is an update.
                Assert.Equal(FontTargetVerdict.UpdateAvailable, verified.Verdict("font-zh-cn", FontLocalTargetState.Present("00", 1)));
                // Same store with no body, so the fetch throws.
                Assert.Equal(FontUpdateFallbackReason.NetworkUnavailable, Check(null, store).FallbackReason);
                Assert.Equal(FontUpdateFallbackReason.StatePersistenceUnavailable, Check(TestSigner.Sign(Payload()), new FailingStore()).FallbackReason);
                // Damaging the state file makes the file-backed store fail in the same way as
                // FailingStore.
                File.WriteAllText(dir.Path_("state"), "damaged");
                Assert.Equal(FontUpdateFallbackReason.StatePersistenceUnavailable, Check(TestSigner.Sign(Payload()), store).FallbackReason);
            }
        }

        [Fact]
        public void TheStoreKeepsTheHighestOrdinalAndTheInstalledSelection()
        {
            using (TempDir dir = new TempDir())
            {
                FileFontUpdateStateStore store = new FileFontUpdateStateStore(dir.Path_("state"));
                Assert.True(store.RecordSeen(2026090101, Sha));
                // Recording a lower ordinal after a higher one still returns true; the Load below
                // shows that the higher ordinal is kept.
                Assert.True(store.RecordSeen(2026081504, Sha));
                FontUpdateBaseline baseline = FontUpdateBaseline.FromPinnedEmbeddedCatalog(ManagerResources.Load().FontCatalog);
                Assert.True(store.RecordInstalled(baseline.SelectEmbedded("font-zh-tw")));
                // A second store instance over the same path reads what the first one wrote to the
                // file.
                FontUpdateClientState state = new FileFontUpdateStateStore(dir.Path_("state")).Load();
                Assert.False(state.IgnoredCorruptState);
                Assert.Equal(2026090101, state.HighestSeenOrdinal);
                Assert.Equal("font-zh-tw", state.Installed.Id);
                Assert.Equal(FontUpdateSourceKind.EmbeddedCatalog, state.Installed.Source);
            }
        }
    }
}
