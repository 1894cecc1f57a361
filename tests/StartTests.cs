/*
 * Checks how the program starts. One test refuses the helper role when there is no self-update
 * ticket. The others show StartupSequence reaching the error window, a normal bundle or a
 * hand-over to the update helper, depending on the delegates it is given. Each StartupSequence
 * test replaces only the steps it needs, so no network or window is involved.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.Update;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheHelperRoleWithoutATicketIsRefusedWithoutAWindow()
        {
            // Saved so that the finally block restores the variable for the tests that follow.
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            using (TempDir dir = new TempDir())
            {
                // The helper reads the per-user update folder; an empty one here has no ticket.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Root);
                try
                {
                    // Confirms that the production update root follows the variable before Main
                    // reads it.
                    Assert.StartsWith(dir.Root, SelfUpdatePaths.CreateProduction().UpdateRoot);
                    // The exit code is the Refused outcome value plus one.
                    Assert.Equal(1 + (int)SelfUpdateApplyOutcome.Refused, Program.Main(new[] { SelfUpdateApplier.Switch }));
                }
                finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); }
            }
        }

        [Fact]
        public void AFailingResourceLoadChoosesTheErrorWindow()
        {
            // The update check is turned off so that the failing resource load is the only step
            // that matters.
            StartupSequence sequence = new StartupSequence { UpdateCheckAllowed = false, LoadResources = delegate { throw new InvalidDataException("pin mismatch"); } };
            StartupOutcome outcome = sequence.Run(CancellationToken.None);
            Assert.Null(outcome.Bundle);
            Assert.Equal("pin mismatch", outcome.ErrorMessage);
        }

        /// <summary>
        /// UpdateAvailable is false, so Confirm must not be called even though a release is
        /// present.
        /// </summary>
        [Fact]
        public void ThePromptIsSkippedWhenNoNewerReleaseIsOffered()
        {
            bool asked = false;
            StartupSequence sequence = new StartupSequence
            {
                CheckManagerUpdate = delegate { return new ManagerUpdateCheckResult { Available = true, VersionComparable = true, UpdateAvailable = false, Release = new ManagerReleaseV1 { Version = "6.5.8" } }; },
                Confirm = delegate { asked = true; return true; }
            };
            Assert.NotNull(sequence.Run(CancellationToken.None).Bundle);
            Assert.False(asked);
        }

        [Fact]
        public void AnAcceptedUpdateDownloadsAndHandsOverToTheHelper()
        {
            ManagerReleaseV1 release = new ManagerReleaseV1 { Version = "6.5.9", Bytes = 1 };
            StartupSequence sequence = new StartupSequence
            {
                CheckManagerUpdate = delegate { return new ManagerUpdateCheckResult { Available = true, VersionComparable = true, UpdateAvailable = true, Release = release }; },
                Confirm = delegate { return true; },
                Download = delegate { DownloadPlanResult done = new DownloadPlanResult { State = DownloadRunState.Completed }; return done; },
                Apply = delegate { return null; }
            };
            // With the download Completed and Apply returning null, the run asks the caller to
            // exit.
            Assert.True(sequence.Run(CancellationToken.None).ExitRequested);
        }
    }
}
