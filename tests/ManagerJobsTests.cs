/*
 * Drives ManagerJobs through whole user flows against a temporary game folder: choosing the client
 * folder, then checking, installing, switching and restoring fonts, and checking, using and
 * restoring voice files. Fixture wires ManagerJobs with real font and voice services over
 * in-memory transports, signed manifests from TestSigner, empty registry, drive and process
 * providers, and a MapTransport that serves downloads by content hash. Each download is run
 * through StartupSequence.DownloadOne into the cache root, and its result is then handed back to
 * ManagerJobs, following the plan, download and apply order the jobs use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.ClientRoot;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.UI;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class ManagerJobsTests
    {
        /// <summary>
        /// Discovery and the mutation guards see no registry entries, no fixed drives and no
        /// running client processes, so the only client found is one chosen explicitly.
        /// </summary>
        private sealed class NoRegistry : IClientRootRegistryReader { public ClientRootRegistrySnapshot Read() { return new ClientRootRegistrySnapshot(); } }
        private sealed class NoDrives : IClientRootFixedDriveProvider { public IEnumerable<string> EnumerateFixedDriveRoots() { return new string[0]; } }
        private sealed class NoProcesses : IClientProcessProvider { public IEnumerable<ClientProcessSnapshot> EnumerateProcesses() { return new ClientProcessSnapshot[0]; } }

        /// <summary>
        /// A null Body makes Fetch throw WebException; the font test expects this to yield
        /// NetworkUnavailable.
        /// </summary>
        private sealed class FontTransport : IFontUpdateManifestTransport
        {
            internal byte[] Body;
            public FontUpdateManifestResponse Fetch(CancellationToken cancellationToken)
            {
                if (Body == null) throw new System.Net.WebException("offline");
                return new FontUpdateManifestResponse(200, Body.Length, "application/json; charset=utf-8", "", new Uri(HttpFontUpdateManifestTransport.ExpectedUrl), new MemoryStream(Body));
            }
        }

        private sealed class VoiceTransport : IVoiceManifestV2Transport
        {
            internal byte[] Body;
            public byte[] Fetch(CancellationToken cancellationToken) { return Body; }
        }

        /// <summary>
        /// One isolated environment per test; Dispose removes the whole temporary folder, including
        /// every state and cache path.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            internal readonly TempDir Dir = new TempDir();
            internal readonly string Game;
            /// <summary>
            /// Download contents keyed by uppercase SHA-256 hex; Serve fills it and MapTransport
            /// reads it.
            /// </summary>
            internal readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
            internal readonly FontTransport Fonts = new FontTransport();
            internal readonly ManagerJobs Jobs;

            internal Fixture()
            {
                Game = Dir.MakeGame("game");
                // Live voice file at the path that the voice manifest entry npc/a.bnk replaces.
                TempDir.Write(Path.Combine(Game, "EFGame", "Sound", "Russian", "npc", "a.bnk"), "russian a");
                // Font manifest with two components, each pointing at served content whose hash
                // and length match.
                Fonts.Body = TestSigner.Sign("{\"schemaVersion\":2,\"ordinal\":2026090101,\"issuedAtUtc\":\"2026-09-01T00:00:00Z\",\"components\":[" + Font("zh-cn", "zh-CN") + "," + Font("zh-tw", "zh-TW") + "],\"history\":[\"h\"]}");
                // The voice entry's bytes value of 9 is the length of this text.
                string voice = Serve("chinese a");
                VoiceTransport voices = new VoiceTransport { Body = TestSigner.Sign("{\"schemaVersion\":2,\"ordinal\":2026090101,\"issuedAtUtc\":\"2026-09-01T00:00:00Z\",\"version\":\"v\",\"files\":[{\"path\":\"npc/a.bnk\",\"bytes\":9,\"sha256\":\""
                    + voice + "\",\"url\":\"https://cdn.fontmirror.example/lostark-manager/voice/v2/" + voice + "/a.bnk\"}],\"retired\":[]}") };
                FontUpdateService fontService = new FontUpdateService(FontUpdateBaseline.FromPinnedEmbeddedCatalog(ManagerResources.Load().FontCatalog), Fonts, TestSigner.FontKey(),
                    new FileFontUpdateStateStore(Dir.Path_("font-state")), null);
                // The voice service checks against the same test key, given through its own key
                // type.
                VoiceManifestV2Service voiceService = new VoiceManifestV2Service(voices, new VoiceManifestRsaPublicKey(TestSigner.KeyId, TestSigner.Modulus, TestSigner.Exponent), new VoiceManifestV2Store(Dir.Path_("voice-manifest")), null);
                // Font install transactions and voice executors come from factories, so each is
                // created when needed; the voice executor is built for the root passed to its
                // factory.
                Jobs = new ManagerJobs(fontService, voiceService, new ClientRootDiscovery(Dir.Path_("appdata"), Dir.Path_("nothing"), new NoRegistry(), new NoDrives(), null),
                    delegate { return new FontInstallTransaction(Dir.Path_("font-backup"), null, new ClientFontInstallMutationGuard(new NoProcesses()), null); },
                    delegate (string root) { return new VoiceExecutor(new VoiceRecoveryPaths(root, Dir.Path_("voice")), new NoProcesses()); },
                    Dir.Path_("cache"), new MapTransport(Served));
            }

            /// <summary>
            /// Registers text for download and returns its hash for use in a manifest entry.
            /// </summary>
            private string Serve(string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                string sha = TestSigner.Sha(bytes);
                Served[sha] = bytes;
                return sha;
            }

            private string Font(string id, string locale)
            {
                string sha = Serve("chinese font " + id);
                // bytes is the string length, which equals the UTF-8 length because the text is
                // ASCII.
                return "{\"id\":\"font-" + id + "\",\"locale\":\"" + locale + "\",\"version\":\"2026.09.01-r1\",\"bytes\":" + ("chinese font " + id).Length + ",\"sha256\":\"" + sha
                    + "\",\"url\":\"https://cdn.fontmirror.example/lostark-manager/font/v2/" + sha + "/font.lpk\"}";
            }

            internal string Font() { return File.ReadAllText(Path.Combine(Game, "EFGame", "font.lpk")); }

            internal FontInstallResult Install(string componentId)
            {
                FontUpdateDownloadSelection selection;
                // A null spec means nothing has to be fetched; the selection from the plan is
                // installed either way.
                DownloadSpec spec = Jobs.PlanFontDownload(componentId, out selection);
                if (spec != null) Assert.Equal(DownloadRunState.Completed, StartupSequence.DownloadOne(new CachePathPolicy(Jobs.CacheRoot), Jobs.Transport, spec, null, null).State);
                return Jobs.InstallFont(selection);
            }

            public void Dispose() { Dir.Dispose(); }
        }

        [Fact]
        public void AChosenGameFolderIsRememberedAndAWrongOneIsRefused()
        {
            using (Fixture f = new Fixture())
            {
                // Nothing is discovered before a choice, because the fixture gives discovery
                // nothing to find.
                Assert.Null(f.Jobs.DiscoverClient());
                string message;
                Assert.True(f.Jobs.ChooseClient(f.Game, out message));
                // The appdata folder lacks the game files, so it is refused and the earlier choice
                // stays.
                Assert.False(f.Jobs.ChooseClient(f.Dir.Path_("appdata"), out message));
                Assert.Equal(f.Game, f.Jobs.ClientRoot);
                // Discovery now returns the remembered folder.
                Assert.Equal(f.Game, f.Jobs.DiscoverClient());
            }
        }

        [Fact]
        public void FontCheckInstallSwitchAndRestore()
        {
            using (Fixture f = new Fixture())
            {
                string message;
                f.Jobs.ChooseClient(f.Game, out message);
                Assert.Equal(FontUpdateCheckState.Verified, f.Jobs.CheckFont(CancellationToken.None).State);
                // Before install, the description reports that the simplified font can be updated.
                Assert.Contains("有可用更新", f.Jobs.DescribeFont(ManagerJobs.SimplifiedFont));
                Assert.Equal(FontInstallOutcome.Installed, f.Install(ManagerJobs.SimplifiedFont).Outcome);
                Assert.Equal("chinese font zh-cn", f.Font());
                // After install, the description reports the font as current.
                Assert.Contains("已是最新", f.Jobs.DescribeFont(ManagerJobs.SimplifiedFont));
                // Installing the other locale replaces the first installed font.
                f.Install(ManagerJobs.TraditionalFont);
                Assert.Equal("chinese font zh-tw", f.Font());
                // Restore brings back the font that was present before the first install, not the
                // simplified one installed in between.
                Assert.Equal(FontInstallOutcome.Restored, f.Jobs.RestoreFont().Outcome);
                Assert.Equal("original font", f.Font());
                // Taking the font transport offline turns the next check into a fallback.
                f.Fonts.Body = null;
                Assert.Equal(FontUpdateFallbackReason.NetworkUnavailable, f.Jobs.CheckFont(CancellationToken.None).FallbackReason);
            }
        }

        [Fact]
        public void VoiceCheckUseRestoreAndRecover()
        {
            using (Fixture f = new Fixture())
            {
                string message;
                f.Jobs.ChooseClient(f.Game, out message);
                string live = Path.Combine(f.Game, "EFGame", "Sound", "Russian", "npc", "a.bnk");
                // The fast scan finds the one file whose content differs from the manifest.
                Assert.Single(f.Jobs.CheckVoice(CancellationToken.None, VoiceScanMode.Fast).ToUpdate);
                List<DownloadSpec> specs = f.Jobs.PlanVoiceDownloads();
                // The single planned spec is downloaded into the cache, then its result is applied
                // to the live file.
                f.Jobs.UseVoice(StartupSequence.DownloadOne(new CachePathPolicy(f.Jobs.CacheRoot), f.Jobs.Transport, specs[0], null, null));
                Assert.Equal("chinese a", File.ReadAllText(live));
                Assert.True(f.Jobs.VoiceScan.IsUpToDate);
                f.Jobs.RestoreVoice();
                Assert.Equal("russian a", File.ReadAllText(live));
                // After a completed restore, recovery finds nothing to recover.
                Assert.Equal(0, f.Jobs.RecoverVoice().Recovered);
            }
        }
    }
}
