/*
 * Covers the manager's own update. ManagerManifestV1Service fetches, verifies and caches a signed
 * release manifest and compares its version with the running one. In the self-update transaction,
 * SelfUpdateInitiator.Prepare writes a ticket, SelfUpdateApplier swaps the executable, and
 * SelfUpdateStartup converges and sweeps the ticket on later starts. TestHost stands in for the
 * process, clock and executable; its clock moves only when Sleep is called, so wait limits run out
 * without real delay. Setup lays out an old target and a matching pending file under a temporary
 * update root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.Update;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class ManagerManifestTests
    {
        /// <summary>
        /// The hash is taken over the version text, not over a file; bytes 5 matches the
        /// five-character versions used here.
        /// </summary>
        private static string Payload(string version)
        {
            string sha = TestSigner.Sha(Encoding.UTF8.GetBytes(version));
            return "{\"schemaVersion\":1,\"ordinal\":2026090101,\"issuedAtUtc\":\"2026-09-01T00:00:00Z\",\"release\":{\"version\":\"" + version + "\",\"fileName\":\"Manager.exe\",\"bytes\":5,\"sha256\":\""
                + sha + "\",\"url\":\"https://cdn.fontmirror.example/lostark-manager/manager/v1/" + sha + "/Manager.exe\"}}";
        }

        private sealed class Transport : IManagerManifestV1Transport
        {
            internal byte[] Body;
            public byte[] Fetch(CancellationToken cancellationToken) { if (Body == null) throw new IOException("offline"); return Body; }
        }

        /// <summary>
        /// Each call builds a new service over the same folder, so the cached manifest file is the
        /// only state shared between checks.
        /// </summary>
        private static ManagerManifestV1Service Service(TempDir dir, Transport transport, string running)
        {
            return new ManagerManifestV1Service(transport, TestSigner.FontKey(), new VerifiedManifestFiles(dir.Root, "manifest.v1.json"), running);
        }

        [Fact]
        public void TheCheckIsVerifiedThenCachedAndABadSignatureIsHardRejected()
        {
            using (TempDir dir = new TempDir())
            {
                Transport transport = new Transport { Body = TestSigner.Sign(Payload("6.5.9")) };
                // If the source is not the network, the result's Reason is shown as the assertion
                // message.
                ManagerUpdateCheckResult verified = Service(dir, transport, "6.5.8").Check(CancellationToken.None);
                Assert.True(verified.Source == ManagerUpdateSourceKind.Network, verified.Reason);
                Assert.Equal("6.5.9", ManagerSelfUpdateWiring.SelectRetainedRelease(verified).Version);
                transport.Body = null;
                // Offline, the check falls back to the verified copy cached by the first check.
                ManagerUpdateCheckResult cached = Service(dir, transport, "6.5.8").Check(CancellationToken.None);
                Assert.Equal(ManagerUpdateSourceKind.Cache, cached.Source);
                Assert.True(cached.UpdateAvailable);
                // A fetched manifest with a bad signature is hard rejected, and no release is
                // retained even though a valid copy was cached.
                transport.Body = TestSigner.Sign(Payload("6.5.9"), otherKey: true);
                ManagerUpdateCheckResult rejected = Service(dir, transport, "6.5.8").Check(CancellationToken.None);
                Assert.True(rejected.HardRejected);
                Assert.Null(ManagerSelfUpdateWiring.SelectRetainedRelease(rejected));
            }
        }

        /// <summary>
        /// Both cases offer a version that is not newer: equal for 6.5.8, and 6.4.9 against 6.4.12,
        /// where a numeric comparison puts 9 below 12.
        /// </summary>
        [Theory]
        [InlineData("6.5.8")]
        [InlineData("6.4.12")]
        public void OnlyAStrictlyNewerReleaseIsSelected(string running)
        {
            using (TempDir dir = new TempDir())
            {
                ManagerUpdateCheckResult equal = Service(dir, new Transport { Body = TestSigner.Sign(Payload(running == "6.5.8" ? "6.5.8" : "6.4.9")) }, running).Check(CancellationToken.None);
                Assert.True(equal.Available);
                Assert.False(equal.UpdateAvailable);
                Assert.Null(ManagerSelfUpdateWiring.SelectRetainedRelease(equal));
            }
        }
    }

    /// <summary>A self-update host over temporary files; StartProcess runs what the test says.</summary>
    internal sealed class TestHost : ISelfUpdateHost
    {
        internal string Self;
        internal string Version = "6.5.8";
        internal Action<string> Started = delegate { };
        internal DateTimeOffset Clock = DateTimeOffset.UtcNow;
        public string SelfExecutablePath { get { return Self; } }
        public string SelfVersion { get { return Version; } }
        /// <summary>
        /// Fixed process id, so tickets record the same id on every run.
        /// </summary>
        public int CurrentProcessId { get { return 4242; } }
        public DateTimeOffset UtcNow { get { return Clock; } }
        /// <summary>
        /// No process is ever alive, so waits for an earlier process end at once.
        /// </summary>
        public bool IsProcessAlive(int processId) { return false; }
        /// <summary>
        /// Runs the test's callback with the path instead of starting anything, and returns a fixed
        /// id.
        /// </summary>
        public int StartProcess(string executablePath, string arguments) { Started(executablePath); return 99; }
        /// <summary>
        /// Advances the fake clock instead of blocking, so timed waits finish at once.
        /// </summary>
        public void Sleep(TimeSpan duration) { Clock = Clock.Add(duration); }
    }

    public class SelfUpdateTransactionTests
    {
        private sealed class Setup : IDisposable
        {
            internal readonly TempDir Dir = new TempDir();
            internal readonly SelfUpdatePaths Paths;
            internal readonly string Target, Pending;
            internal readonly ManagerReleaseV1 Release;

            internal Setup()
            {
                Paths = new SelfUpdatePaths(Dir.Path_("update"));
                Target = Dir.Path_("app/Manager.exe");
                // Pending file inside the update root's pending objects folder, where Prepare
                // looks for it.
                Pending = Path.Combine(Paths.PendingRoot, "objects", "X", "Manager.exe");
                TempDir.Write(Target, "old manager");
                TempDir.Write(Pending, "new manager");
                // The release describes the pending file exactly, so Prepare's checks pass unless
                // a test changes the file.
                Release = new ManagerReleaseV1 { Version = "6.5.9", FileName = "Manager.exe", Bytes = new FileInfo(Pending).Length, Sha256 = SelfUpdateAtomicFile.Sha256OfFile(Pending), Ordinal = 2026090101 };
            }

            internal SelfUpdatePrepareResult Prepare()
            {
                // The host's own executable is the target itself.
                return SelfUpdateInitiator.Prepare(Paths, new TestHost { Self = Target }, Release, Target, Pending, new SelfUpdatePrepareOptions());
            }

            public void Dispose() { Dir.Dispose(); }
        }

        [Fact]
        public void TheHelperReplacesTheTargetAndRollsBackWithoutConfirmation()
        {
            using (Setup s = new Setup())
            {
                Assert.Equal(SelfUpdatePrepareOutcome.Ready, s.Prepare().Outcome);
                string seenAtStart = null;
                // Captures the content of the first executable started, which the test expects to
                // be the replaced target.
                TestHost helper = new TestHost { Self = s.Pending, Started = delegate (string path) { if (seenAtStart == null) seenAtStart = File.ReadAllText(path); } };
                // No confirmation arrives within the limit, which the fake clock reaches without
                // real waiting, so the helper rolls back.
                SelfUpdateApplyResult result = SelfUpdateApplier.Run(s.Paths, helper, new SelfUpdateApplyOptions { ConfirmationWaitLimit = TimeSpan.FromSeconds(2) });
                Assert.Equal("new manager", seenAtStart);
                Assert.True(result.TargetReplaced);
                Assert.Equal(SelfUpdateApplyOutcome.RolledBack, result.Outcome);
                Assert.Equal("old manager", File.ReadAllText(s.Target));
            }
        }

        [Fact]
        public void TheStartConvergesAConsumedTicketWhoseReplaceHappened()
        {
            using (Setup s = new Setup())
            {
                SelfUpdateTicket ticket = s.Prepare().Ticket;
                // Simulates a helper that consumed the ticket and replaced the target, leaving an
                // .old copy, before this start.
                SelfUpdateTicketStore.Advance(s.Paths, ticket, SelfUpdateTicketState.Consumed, DateTimeOffset.UtcNow);
                File.Copy(s.Target, s.Target + ".old");
                File.Copy(s.Pending, s.Target, true);
                // Running as the new version, startup finds the consumed ticket with the
                // replacement already in place.
                SelfUpdateStartupResult result = SelfUpdateStartup.OnStartup(s.Paths, new TestHost { Self = s.Target, Version = "6.5.9" });
                Assert.Equal(SelfUpdateStartupOutcome.RecoveredConsumedAfterReplace, result.Outcome);
                Assert.Equal("new manager", File.ReadAllText(s.Target));
                // The next start sweeps the confirmed ticket; a leftover it cannot delete keeps the
                // ticket and blocks a new update until a later start finishes the sweep.
                TestHost next = new TestHost { Self = s.Target, Version = "6.5.9" };
                // Blocks deleting the .old leftover, so the sweep cannot finish.
                SelfUpdateStartupResult kept = SelfUpdateStartup.OnStartup(s.Paths, next, new SelfUpdateTestHooks { BlockDelete = path => path.EndsWith(".old", StringComparison.Ordinal) });
                Assert.False(kept.CleanupComplete);
                Assert.True(kept.BlocksNewUpdate);
                Assert.True(File.Exists(s.Paths.TicketPath));
                // Without the hook, the sweep completes and new updates are allowed again.
                SelfUpdateStartupResult swept = SelfUpdateStartup.OnStartup(s.Paths, next);
                Assert.True(swept.CleanupComplete);
                Assert.False(swept.BlocksNewUpdate);
            }
        }

        [Fact]
        public void PrepareRefusesAPendingFileWhoseHashDiffers()
        {
            using (Setup s = new Setup())
            {
                // Changes the content after Release recorded its hash and length.
                File.WriteAllText(s.Pending, "evil manager");
                SelfUpdatePrepareResult result = s.Prepare();
                Assert.Equal(SelfUpdatePrepareOutcome.PendingVerificationFailed, result.Outcome);
                Assert.False(File.Exists(s.Paths.TicketPath));
            }
        }
    }
}
