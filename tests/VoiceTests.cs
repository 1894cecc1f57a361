/*
 * These tests cover signed voice-manifest verification, the manifest service's fallback to its
 * stored copy, scan classification, relative-path rules, and the executor's use, restore and
 * recovery cycle. VoiceFixture builds a temporary game folder whose manifest lists two files,
 * serves their bytes from an in-memory map keyed by content hash, and exposes a mutable list of
 * fake running processes. Its Use helper scans, plans downloads, fetches every planned object into
 * a cache folder and hands the merged result to the executor. Each test reuses one fixture across
 * several calls, so the disk state left by one call is the input to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    /// <summary>A temporary game with a voice folder, its recovery paths and a two-file manifest.</summary>
    internal sealed class VoiceFixture : IDisposable
    {
        internal readonly TempDir Dir = new TempDir();
        internal readonly string Game;
        internal readonly VoiceRecoveryPaths Paths;
        /// <summary>
        /// Processes keeps this same list object, so entries added after construction are seen by
        /// every later Executor().
        /// </summary>
        internal readonly List<ClientProcessSnapshot> Running = new List<ClientProcessSnapshot>();
        /// <summary>
        /// Keyed by the SHA-256 of each added file's bytes; Use passes this map to MapTransport as
        /// the download source.
        /// </summary>
        internal readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
        internal readonly VoiceManifestV2 Manifest = new VoiceManifestV2 { Version = "2026.09.01-r1", Ordinal = 2026090101, IssuedAtUtc = DateTimeOffset.UtcNow };

        internal VoiceFixture()
        {
            // Afterwards the manifest lists two files, but only the greeting exists live, with
            // different content, so a fresh scan finds one file to update and one to download.
            Game = Dir.MakeGame("game");
            Paths = new VoiceRecoveryPaths(Game, Dir.Path_("voice-state"));
            Add("npc/greeting_001.bnk", "chinese greeting");
            Add("quest/intro_010.bnk", "chinese intro");
            Live("npc/greeting_001.bnk", "russian greeting");
        }

        internal void Add(string rel, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            string sha = TestSigner.Sha(bytes);
            Served[sha] = bytes;
            // The stored path is whatever Validate returns; the tests expect it back with the
            // platform separator, e.g. "npc/greeting_001.bnk" becomes "npc\greeting_001.bnk" on
            // Windows.
            Manifest.Files.Add(new VoiceManifestFileV2 { RelativePath = VoiceRelativePathRules.Validate(rel, "$"), FileName = Path.GetFileName(rel), Bytes = bytes.Length, Sha256 = sha,
                Url = "https://cdn.fontmirror.example/lostark-manager/voice/v2/" + sha + "/" + Path.GetFileName(rel) });
        }

        internal string LivePath(string rel) { return Paths.LivePathFor(rel); }
        internal void Live(string rel, string text) { TempDir.Write(LivePath(rel), text); }
        internal string Read(string rel) { return File.ReadAllText(LivePath(rel)); }

        /// <summary>
        /// Each call builds a fresh executor over the same paths and process list, so state carries
        /// between calls only through files on disk.
        /// </summary>
        internal VoiceExecutor Executor() { return new VoiceExecutor(Paths, new Processes(Running)); }

        internal VoiceScanResult Scan(VoiceScanMode mode = VoiceScanMode.Verify)
        {
            // MaintainIndex with a read-write cache lets a later Fast scan reuse what a Verify
            // scan recorded.
            return Executor().CreateScanner().Scan(Manifest, new VoiceScanOptions { Mode = mode, MetadataPolicy = VoiceMetadataPolicy.MaintainIndex, CachePolicy = VoiceCachePolicy.ReadWrite });
        }

        internal VoiceOperationReport Use(Action<VoiceJournalOperation, VoiceJournalStep> afterStep = null)
        {
            VoiceExecutor executor = Executor();
            // The hook runs as journal steps are reached; a test that throws from it leaves the
            // operation stopped part-way with its journal on disk.
            executor.AfterStep = afterStep;
            VoiceScanResult scan = Scan();
            List<DownloadSpec> specs = executor.PlanDownloads(Manifest, scan);
            // With nothing to download the executor receives null downloads.
            DownloadPlanResult downloads = specs.Count == 0 ? null
                : StartupSequence.DownloadOne(new CachePathPolicy(Dir.Path_("cache")), new MapTransport(Served), specs[0], null, null);
            // Objects from every further spec are appended to the first result; the loop only runs
            // when there are at least two specs, so that first result is never null here.
            for (int i = 1; i < specs.Count; i++)
                downloads.Objects.AddRange(StartupSequence.DownloadOne(new CachePathPolicy(Dir.Path_("cache")), new MapTransport(Served), specs[i], null, null).Objects);
            return executor.Use(Manifest, scan, downloads);
        }

        public void Dispose() { Dir.Dispose(); }

        private sealed class Processes : IClientProcessProvider
        {
            private readonly List<ClientProcessSnapshot> running;
            internal Processes(List<ClientProcessSnapshot> value) { running = value; }
            /// <summary>
            /// Returns the shared list itself rather than a copy.
            /// </summary>
            public IEnumerable<ClientProcessSnapshot> EnumerateProcesses() { return running; }
        }
    }

    public class VoiceManifestAndScanTests
    {
        /// <summary>
        /// The issue date is cut from the ordinal's digits: 2026090101 gives
        /// "2026-09-01T00:00:00Z". The payload holds one file and one retired entry to delete, both
        /// carrying the hash of "x".
        /// </summary>
        private static string Payload(long ordinal)
        {
            string sha = TestSigner.Sha(Encoding.UTF8.GetBytes("x"));
            return "{\"schemaVersion\":2,\"ordinal\":" + ordinal + ",\"issuedAtUtc\":\"" + ordinal.ToString().Substring(0, 4) + "-" + ordinal.ToString().Substring(4, 2) + "-" + ordinal.ToString().Substring(6, 2)
                + "T00:00:00Z\",\"version\":\"v1\",\"files\":[{\"path\":\"npc/a.bnk\",\"bytes\":1,\"sha256\":\"" + sha + "\",\"url\":\"https://cdn.fontmirror.example/lostark-manager/voice/v2/" + sha + "/a.bnk\"}],"
                + "\"retired\":[{\"path\":\"npc/old.bnk\",\"action\":\"Delete\",\"writtenSha256\":\"" + sha + "\"}]}";
        }

        private static VoiceManifestRsaPublicKey Key() { return new VoiceManifestRsaPublicKey(TestSigner.KeyId, TestSigner.Modulus, TestSigner.Exponent); }

        [Fact]
        public void TheVerifierAcceptsASignedManifestAndRefusesBadSignaturesAndRollbacks()
        {
            // The last argument is the lowest ordinal accepted; 2026090101 is above 2026081600, so
            // this passes.
            VoiceManifestV2 manifest = SignedVoiceManifestV2Verifier.Verify(TestSigner.Sign(Payload(2026090101)), Key(), DateTimeOffset.UtcNow, 2026081600);
            Assert.Equal(1, manifest.FileCount);
            Assert.Equal(VoiceRetireAction.Delete, manifest.RetiredFiles[0].Action);
            // The floor is 0 here, so only the signature from the other key can cause the refusal.
            Assert.Throws<InvalidDataException>(() => SignedVoiceManifestV2Verifier.Verify(TestSigner.Sign(Payload(2026090101), otherKey: true), Key(), DateTimeOffset.UtcNow, 0));
            // 2026081501 is below the floor 2026081600 and is refused as a rollback despite a
            // valid signature.
            Assert.Throws<InvalidDataException>(() => SignedVoiceManifestV2Verifier.Verify(TestSigner.Sign(Payload(2026081501)), Key(), DateTimeOffset.UtcNow, 2026081600));
        }

        private sealed class Transport : IVoiceManifestV2Transport
        {
            internal byte[] Body;
            /// <summary>
            /// A null body stands for being offline and is reported as an IOException.
            /// </summary>
            public byte[] Fetch(CancellationToken cancellationToken) { if (Body == null) throw new IOException("offline"); return Body; }
        }

        [Fact]
        public void TheServiceReturnsTheVerifiedCacheWhenTheNetworkFails()
        {
            using (TempDir dir = new TempDir())
            {
                Transport transport = new Transport { Body = TestSigner.Sign(Payload(2026090101)) };
                // The first check's network result is what the store later returns when the
                // network fails.
                VoiceManifestV2Service service = new VoiceManifestV2Service(transport, Key(), new VoiceManifestV2Store(dir.Root), null);
                Assert.Equal(VoiceManifestV2SourceKind.Network, service.Check(CancellationToken.None).Source);
                transport.Body = null;
                VoiceManifestV2CheckResult offline = service.Check(CancellationToken.None);
                Assert.Equal(VoiceManifestV2SourceKind.Cache, offline.Source);
                Assert.StartsWith("network:", offline.Reason);
                Assert.Equal(2026090101, offline.Manifest.Ordinal);
            }
        }

        [Fact]
        public void TheScanClassifiesMissingIdenticalAndForeignChangedFilesAndUsesTheCache()
        {
            using (VoiceFixture f = new VoiceFixture())
            {
                // Writing the manifest's own content makes the intro file match without being
                // managed yet, while the greeting still differs.
                f.Live("quest/intro_010.bnk", "chinese intro");
                VoiceScanResult first = f.Scan();
                Assert.Equal("npc" + Path.DirectorySeparatorChar + "greeting_001.bnk", first.ToUpdate[0].RelativePath);
                Assert.Equal("content-matches-not-yet-managed", first.UpToDate[0].Reason);
                // Runs after a Verify scan, so the index it maintained lets Fast mode skip hashing
                // entirely.
                VoiceScanResult fast = f.Scan(VoiceScanMode.Fast);
                Assert.Equal(VoiceScanMode.Fast, fast.EffectiveMode);
                Assert.Equal(0, fast.HashedFileCount);

                // Removing the intro puts it in the download list with the "not-installed" reason.
                File.Delete(f.LivePath("quest/intro_010.bnk"));
                Assert.Equal("not-installed", f.Scan().ToDownload[0].Reason);
                f.Use();
                // Editing a file after Use makes it a foreign change, and its restore is projected
                // as a conflict.
                f.Live("npc/greeting_001.bnk", "edited by someone");
                VoiceScanResult changed = f.Scan();
                Assert.Equal("ForeignChange", changed.ToUpdate[0].ConvergenceKind);
                Assert.Equal(VoiceRestoreAction.Conflict, changed.RestoreProjection.Find(p => p.RelativePath.StartsWith("npc")).Action);
            }
        }

        /// <summary>
        /// Cases cover a rooted path, a dot-dot segment, an empty segment, a drive colon and an
        /// empty string.
        /// </summary>
        [Theory]
        [InlineData("/npc/a.bnk")]
        [InlineData("npc/../a.bnk")]
        [InlineData("npc//a.bnk")]
        [InlineData("c:/a.bnk")]
        [InlineData("")]
        public void PathRulesRefuseRootedDotDotEmptyAndColonSegments(string path)
        {
            InvalidDataException failure = Assert.Throws<InvalidDataException>(() => VoiceRelativePathRules.Validate(path, "$"));
            // Each refusal must also carry a non-empty code readable through CodeOf.
            Assert.NotEqual(string.Empty, VoiceRelativePathRules.CodeOf(failure));
        }
    }

    public class VoiceExecutorTests
    {
        [Fact]
        public void UseWritesTheFilesAndRestoreBringsTheOriginalsBack()
        {
            using (VoiceFixture f = new VoiceFixture())
            {
                VoiceOperationReport used = f.Use();
                // Use must report every manifest file as written.
                Assert.All(used.Writes.Values, outcome => Assert.Equal(VoiceWriteOutcome.Written, outcome));
                Assert.Equal("chinese greeting", f.Read("npc/greeting_001.bnk"));
                Assert.True(f.Scan().IsUpToDate);

                // Restore puts back the original greeting and deletes the intro, which did not
                // exist before Use.
                VoiceOperationReport restored = f.Executor().Restore(f.Scan());
                Assert.Equal(VoiceRestoreItemOutcome.Restored, restored.Restores["npc" + Path.DirectorySeparatorChar + "greeting_001.bnk"]);
                Assert.Equal("russian greeting", f.Read("npc/greeting_001.bnk"));
                Assert.False(File.Exists(f.LivePath("quest/intro_010.bnk")));
                Assert.Empty(f.Scan().RestoreProjection);
            }
        }

        /// <summary>
        /// A stop at LiveReplacePending recovers to the new content; a stop at BackupCommitPending
        /// recovers to the original.
        /// </summary>
        [Theory]
        [InlineData("LiveReplacePending", "chinese greeting")]
        [InlineData("BackupCommitPending", "russian greeting")]
        public void AStoppedUseIsRecovered(string stopAfter, string expected)
        {
            using (VoiceFixture f = new VoiceFixture())
            {
                // The hook matches the step by its name, so the theory data can pick where the use
                // stops.
                Assert.Throws<OperationCanceledException>(() => f.Use(delegate (VoiceJournalOperation op, VoiceJournalStep step) { if (step.ToString() == stopAfter) throw new OperationCanceledException("stop"); }));
                // A stopped use leaves a journal that the next scan reports.
                Assert.NotNull(f.Scan().JournalRelativePath);
                f.Executor().Recover();
                VoiceScanResult after = f.Scan();
                Assert.Null(after.JournalRelativePath);
                Assert.Equal(0, after.PendingConvergenceCount);
                Assert.Empty(after.Conflicts);
                Assert.Equal(expected, f.Read("npc/greeting_001.bnk"));
                // After recovery a further Use still converges to the manifest.
                f.Use();
                Assert.True(f.Scan().IsUpToDate);
            }
        }

        [Fact]
        public void AStoppedRestoreIsRecovered()
        {
            using (VoiceFixture f = new VoiceFixture())
            {
                f.Use();
                VoiceExecutor executor = f.Executor();
                // Stops the restore at LiveReplacePending, after Use has already written the new
                // content.
                executor.AfterStep = delegate (VoiceJournalOperation op, VoiceJournalStep step) { if (step == VoiceJournalStep.LiveReplacePending) throw new OperationCanceledException("stop"); };
                Assert.Throws<OperationCanceledException>(() => executor.Restore(f.Scan()));
                // Recovery handles exactly the one stopped restore and returns the original
                // content.
                Assert.Equal(1, f.Executor().Recover().Recovered);
                Assert.Equal("russian greeting", f.Read("npc/greeting_001.bnk"));
                Assert.Empty(f.Scan().Conflicts);
            }
        }

        [Fact]
        public void RestoreReportsAFileChangedAfterUseAndLeavesIt()
        {
            using (VoiceFixture f = new VoiceFixture())
            {
                f.Use();
                f.Live("npc/greeting_001.bnk", "edited by someone");
                // The edited file is reported as a conflict and left as the user wrote it.
                VoiceOperationReport report = f.Executor().Restore(f.Scan());
                Assert.Equal(VoiceRestoreItemOutcome.Conflict, report.Restores["npc" + Path.DirectorySeparatorChar + "greeting_001.bnk"]);
                Assert.Equal("edited by someone", f.Read("npc/greeting_001.bnk"));
            }
        }

        [Fact]
        public void WritesAreBlockedWhileAClientRunsFromTheFolder()
        {
            using (VoiceFixture f = new VoiceFixture())
            {
                // A process whose executable lies under the game folder's Binaries/Win64 path is
                // treated as a running client.
                f.Running.Add(new ClientProcessSnapshot { ProcessId = 7, ExecutablePath = Path.Combine(f.Game, "Binaries", "Win64", "LOSTARK.exe") });
                string reason;
                Assert.Equal(VoiceClientCheckStatus.Blocked, f.Executor().CheckClient(out reason));
                // Use refuses to write while that client runs, and the live file stays unchanged.
                Assert.Throws<InvalidOperationException>(() => f.Use());
                Assert.Equal("russian greeting", f.Read("npc/greeting_001.bnk"));
            }
        }
    }
}
