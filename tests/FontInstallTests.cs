/*
 * Tests the font install transaction on a temp game folder. Each operation builds a new
 * transaction that shares the backup directory, test hooks and fake process list, so state carries
 * over between transactions only through files on disk. The tests cover first-original backup and
 * restore, recovery after a stop injected before commit or after replace, refusal when the backup
 * payload has been altered, and refusal when there is an unrecorded transaction file or a client
 * running from the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Install;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class FontInstallTests
    {
        /// <summary>
        /// Returns whatever snapshots a test adds, so the mutation guard sees a client as running
        /// only when a test puts one in the list.
        /// </summary>
        private sealed class Processes : IClientProcessProvider
        {
            internal readonly List<ClientProcessSnapshot> Running = new List<ClientProcessSnapshot>();
            public IEnumerable<ClientProcessSnapshot> EnumerateProcesses() { return Running; }
        }

        private sealed class Fixture : IDisposable
        {
            internal readonly TempDir Dir = new TempDir();
            internal readonly string Game;
            internal readonly FontInstallTestHooks Hooks = new FontInstallTestHooks();
            internal readonly Processes Processes = new Processes();

            /// <summary>
            /// The target already holds "original font" before any install, as the restore and
            /// refusal assertions show.
            /// </summary>
            internal Fixture() { Game = Dir.MakeGame("game"); }
            internal string Target { get { return Path.Combine(Game, "EFGame", "font.lpk"); } }

            internal FontInstallTransaction Transaction()
            {
                // A new transaction for each call, so every Install, Restore or Recover has to
                // rebuild its state from the backup and game folders.
                return new FontInstallTransaction(Dir.Path_("backup"), Hooks, new ClientFontInstallMutationGuard(Processes), null);
            }

            /// <summary>Puts a completed cache object where the download cache would.</summary>
            internal FontInstallSpec Cached(string text)
            {
                // Runs a real cache download with the fake transport so a completed object exists
                // under the cache, then describes it with its size and hash for install.
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                DownloadSpec download = Specs.Font(bytes);
                DownloadObjectResult result = new DownloadCacheEngine(new CachePathPolicy(Dir.Path_("cache")), new FakeDownloadTransport { Content = bytes }, null).Execute(download, new DownloadControl());
                Assert.Equal(DownloadRunState.Completed, result.State);
                return new FontInstallSpec { ClientRoot = Game, CacheRoot = Dir.Path_("cache"), CacheFileName = "font.lpk", ExpectedBytes = bytes.Length, ExpectedSha256 = download.ExpectedSha256 };
            }

            public void Dispose() { Dir.Dispose(); }
        }

        [Fact]
        public void InstallKeepsTheFirstOriginalAndRestoreBringsItBack()
        {
            using (Fixture f = new Fixture())
            {
                // The first install captures the original into the backup; installing the same
                // content again is reported as already installed.
                FontInstallResult first = f.Transaction().Install(f.Cached("chinese font A"));
                Assert.Equal(FontInstallOutcome.Installed, first.Outcome);
                Assert.Equal(FontBackupAction.Captured, first.BackupAction);
                Assert.Equal("chinese font A", File.ReadAllText(f.Target));
                Assert.Equal(FontInstallOutcome.AlreadyInstalled, f.Transaction().Install(f.Cached("chinese font A")).Outcome);

                // A second install with different content keeps the existing original backup, so
                // Restore brings back "original font" and not font A.
                FontInstallResult second = f.Transaction().Install(f.Cached("chinese font B"));
                Assert.Equal(FontBackupAction.PreserveExistingOriginalBackup, second.BackupAction);
                Assert.Equal(FontInstallOutcome.Restored, f.Transaction().Restore(f.Game).Outcome);
                Assert.Equal("original font", File.ReadAllText(f.Target));
            }
        }

        [Fact]
        public void AStopBeforeCommitRollsBackAndAStopAfterReplaceRollsForward()
        {
            using (Fixture f = new Fixture())
            {
                FontInstallSpec spec = f.Cached("chinese font A");
                // This stop is thrown before the commit write, so Recover rolls back to the
                // original.
                f.Hooks.BeforeCommitWrite = delegate { throw new FontInstallSimulatedProcessTerminationException("stop"); };
                Assert.Throws<FontInstallSimulatedProcessTerminationException>(() => f.Transaction().Install(spec));
                f.Hooks.BeforeCommitWrite = null;
                FontInstallResult recovered = f.Transaction().Recover(f.Game);
                Assert.True(recovered.RecoveryPerformed);
                Assert.Equal("original font", File.ReadAllText(f.Target));

                // This stop comes after the replace, so Recover rolls forward to font A and must
                // leave no matching transaction files in EFGame.
                f.Hooks.AfterReplaceBeforeVerification = delegate { throw new FontInstallSimulatedProcessTerminationException("stop"); };
                Assert.Throws<FontInstallSimulatedProcessTerminationException>(() => f.Transaction().Install(spec));
                f.Hooks.AfterReplaceBeforeVerification = null;
                Assert.True(f.Transaction().Recover(f.Game).RecoveryPerformed);
                Assert.Equal("chinese font A", File.ReadAllText(f.Target));
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(f.Target), ".bribetro-font-*"));
            }
        }

        [Fact]
        public void AnUnusableBackupStopsTheInstallWithNothingChanged()
        {
            using (Fixture f = new Fixture())
            {
                f.Transaction().Install(f.Cached("chinese font A"));
                f.Transaction().Restore(f.Game);
                // Alters the stored original after a full install-and-restore cycle; the next
                // install must throw before it touches the target.
                string payload = Directory.GetFiles(f.Dir.Path_("backup"), "font.lpk.original", SearchOption.AllDirectories)[0];
                File.WriteAllText(payload, "tampered");
                Assert.Throws<FontBackupAuthorityUnusableException>(() => f.Transaction().Install(f.Cached("chinese font B")));
                Assert.Equal("original font", File.ReadAllText(f.Target));
            }
        }

        [Fact]
        public void AnUnrecordedTransactionFileStopsEveryOperation()
        {
            using (Fixture f = new Fixture())
            {
                // A stage file that no transaction recorded blocks both Install and Restore, and
                // the original stays in place.
                File.WriteAllText(Path.Combine(f.Game, "EFGame", ".bribetro-font-stage-0123456789abcdef0123456789abcdef.tmp"), "x");
                Assert.Throws<InvalidDataException>(() => f.Transaction().Install(f.Cached("chinese font A")));
                Assert.Throws<InvalidDataException>(() => f.Transaction().Restore(f.Game));
                Assert.Equal("original font", File.ReadAllText(f.Target));
            }
        }

        [Fact]
        public void TheGuardRefusesWhileAClientRunsFromTheFolder()
        {
            using (Fixture f = new Fixture())
            {
                // A process whose executable sits under this game folder makes the guard throw
                // IOException, and the target is not changed.
                f.Processes.Running.Add(new ClientProcessSnapshot { ProcessId = 42, ExecutablePath = Path.Combine(f.Game, "Binaries", "Win64", "LOSTARK.exe") });
                Assert.Throws<IOException>(() => f.Transaction().Install(f.Cached("chinese font A")));
                Assert.Equal("original font", File.ReadAllText(f.Target));
            }
        }
    }
}
