/*
 * Tests the download cache engine and plan runner against fake transports. It covers a full
 * download that is hash-checked and committed with a completion marker, and a pause that keeps the
 * partial file followed by a resume that sends an offset and If-Range. It also checks a restart
 * from zero when ranges are ignored, and deletion of the partial on cancel or hash mismatch. A
 * dual-source fake checks that one eligible failure moves the operation to the secondary source,
 * and a final case checks that runtime URLs must be content-addressed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Startup;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// 36 ASCII bytes, so the pause thresholds of 8 and 12 below fall in the middle of the
        /// body.
        /// </summary>
        private static readonly byte[] Content = Encoding.ASCII.GetBytes("0123456789abcdefghijklmnopqrstuvwxyz");

        /// <summary>
        /// Builds a new engine over the temp root for each run; because the cache directory
        /// persists between runs, a partial left by one run is seen by the next.
        /// </summary>
        private static DownloadObjectResult Run(TempDir dir, IDownloadTransport transport, DownloadSpec spec, DownloadControl control = null)
        {
            return new DownloadCacheEngine(new CachePathPolicy(dir.Root), transport, null).Execute(spec, control ?? new DownloadControl());
        }

        /// <summary>
        /// Recomputes the partial, final and completion paths that the engine uses for this spec.
        /// </summary>
        private static CacheObjectPaths PathsOf(TempDir dir, DownloadSpec spec) { return new CachePathPolicy(dir.Root).Prepare(spec); }

        [Fact]
        public void PlanDownloadsVerifiesAndCommitsWithTheCompletionMarker()
        {
            using (TempDir dir = new TempDir())
            {
                DownloadSpec spec = Specs.Font(Content);
                DownloadPlanResult result = StartupSequence.DownloadOne(new CachePathPolicy(dir.Root), new FakeDownloadTransport { Content = Content }, spec, null, null);
                Assert.Equal(DownloadRunState.Completed, result.State);
                Assert.Equal(Content, File.ReadAllBytes(result.Objects[0].FinalPath));
                Assert.True(Bribetro.LostArkManager.FontUpdate.FontLocalTarget.IsTargetCached(dir.Root, spec.ExpectedSha256, spec.ExpectedBytes));
                // The completion marker file must record the expected hash as a SHA256= line.
                Assert.Contains("SHA256=" + spec.ExpectedSha256, File.ReadAllText(PathsOf(dir, spec).CompletionPath));
            }
        }

        [Fact]
        public void PauseKeepsThePartialAndResumeContinuesItWithIfRange()
        {
            using (TempDir dir = new TempDir())
            {
                DownloadSpec spec = Specs.Font(Content);
                FakeDownloadTransport transport = new FakeDownloadTransport { Content = Content };
                // The fake calls this while writing the body; once 12 bytes are done it asks for a
                // pause, so at least 12 bytes stay in the partial.
                transport.DuringBody = delegate (DownloadControl control, long done) { if (done >= 12) control.RequestPause(); };
                using (DownloadPlanRunner runner = new DownloadPlanRunner(new CachePathPolicy(dir.Root), transport))
                using (ManualResetEvent stopped = new ManualResetEvent(false))
                {
                    DownloadPlanResult finished = null;
                    // Both the Paused progress event and Finished set the same event, so each wait
                    // ends on whichever comes first.
                    runner.Progress += delegate (DownloadProgressSnapshot s) { if (s.State == DownloadRunState.Paused) stopped.Set(); };
                    runner.Finished += delegate (DownloadPlanResult r) { finished = r; stopped.Set(); };
                    runner.Start(new[] { spec });
                    Assert.True(stopped.WaitOne(10000));
                    Assert.Equal(DownloadRunState.Paused, runner.State);
                    Assert.True(new FileInfo(PathsOf(dir, spec).PartialPath).Length >= 12);
                    // The pause hook is removed and the event is reset before Resume, so the
                    // second wait needs a new signal, and a completed run is required.
                    transport.DuringBody = null;
                    stopped.Reset();
                    runner.Resume();
                    Assert.True(stopped.WaitOne(10000));
                    Assert.Equal(DownloadRunState.Completed, finished.State);
                    Assert.True(finished.Objects[0].Resumed);
                    // The resumed request must start at or after byte 12 and send the If-Range
                    // value that the fake gave on the first response.
                    Assert.True(transport.LastOffset >= 12);
                    Assert.Equal("\"v1\"", transport.LastIfRange);
                    Assert.Equal(Content, File.ReadAllBytes(finished.Objects[0].FinalPath));
                }
            }
        }

        private static void LeavePartial(TempDir dir, DownloadSpec spec, int length)
        {
            FakeDownloadTransport first = new FakeDownloadTransport { Content = Content };
            // Runs until at least the given length is written, then pauses and asserts Paused,
            // leaving a partial file in the cache.
            first.DuringBody = delegate (DownloadControl control, long done) { if (done >= length) control.RequestPause(); };
            Assert.Equal(DownloadRunState.Paused, Run(dir, first, spec).State);
        }

        [Fact]
        public void AServerThatIgnoresRangeRestartsFromZero()
        {
            using (TempDir dir = new TempDir())
            {
                DownloadSpec spec = Specs.Font(Content);
                LeavePartial(dir, spec, 8);
                // With IgnoreRange the fake sends the whole body, so the engine has to discard the
                // 8-byte partial and start again; Resumed is false.
                DownloadObjectResult result = Run(dir, new FakeDownloadTransport { Content = Content, IgnoreRange = true }, spec);
                Assert.Equal(DownloadRunState.Completed, result.State);
                Assert.False(result.Resumed);
                Assert.Equal(Content, File.ReadAllBytes(result.FinalPath));
            }
        }

        [Fact]
        public void CancelAndHashMismatchDeleteThePartial()
        {
            using (TempDir dir = new TempDir())
            {
                DownloadSpec spec = Specs.Font(Content);
                FakeDownloadTransport cancelling = new FakeDownloadTransport { Content = Content };
                // Cancelling at 8 bytes must leave no partial behind.
                cancelling.DuringBody = delegate (DownloadControl control, long done) { if (done >= 8) control.RequestCancel(); };
                Assert.Equal(DownloadRunState.Cancelled, Run(dir, cancelling, spec).State);
                Assert.False(File.Exists(PathsOf(dir, spec).PartialPath));

                // Changing byte 3 keeps the length at 36 but changes the hash, so the download
                // fails and neither a partial nor a final file remains.
                byte[] wrong = (byte[])Content.Clone();
                wrong[3] = (byte)'X';
                DownloadObjectResult result = Run(dir, new FakeDownloadTransport { Content = wrong }, spec);
                Assert.Equal(DownloadRunState.Failed, result.State);
                Assert.False(File.Exists(PathsOf(dir, spec).PartialPath));
                Assert.False(File.Exists(PathsOf(dir, spec).FinalPath));
            }
        }

        /// <summary>A dual transport over the fake: R2 first, one switch to Oracle per operation.</summary>
        private sealed class DualFake : IDownloadTransport, IDualSourceDownloadTransport
        {
            /// <summary>
            /// Serves the body only after the switch to the secondary source; Opens counts how many
            /// requests reached it.
            /// </summary>
            internal readonly FakeDownloadTransport Inner = new FakeDownloadTransport { Content = Content };
            internal bool R2FallbackEligible;
            internal DualFake() { CurrentSource = DownloadSourceKind.R2; }
            public DownloadSourceKind CurrentSource { get; private set; }
            public void ResetForOperation() { CurrentSource = DownloadSourceKind.R2; }
            public bool TryActivateSecondary(DownloadTransportException failure)
            {
                // Allows at most one switch per operation: a failure on the secondary source, or
                // one that is not fallback-eligible, returns false.
                if (!failure.FallbackEligible || CurrentSource != DownloadSourceKind.R2) return false;
                CurrentSource = DownloadSourceKind.Oracle;
                return true;
            }
            public DownloadResponse Open(DownloadSpec spec, long resumeOffset, string ifRange, DownloadControl control)
            {
                // The primary source always fails to connect, and its fallback eligibility is
                // taken from R2FallbackEligible.
                if (CurrentSource == DownloadSourceKind.R2)
                    throw new DownloadTransportException("r2 down", DownloadSourceKind.R2, DownloadFailureKind.ConnectFailure, 0, R2FallbackEligible, null);
                Inner.Source = CurrentSource;
                return Inner.Open(spec, resumeOffset, ifRange, control);
            }
        }

        [Fact]
        public void AFailureThatMayFallBackCompletesOnTheSecondSourceAndOneThatMayNotFails()
        {
            using (TempDir dir = new TempDir())
            {
                DownloadSpec spec = Specs.Font(Content);
                DualFake refusing = new DualFake();
                // Not eligible for fallback, so the single primary failure ends the run as Failed.
                Assert.Equal(DownloadRunState.Failed, Run(dir, refusing, spec).State);
                DualFake falling = new DualFake { R2FallbackEligible = true };
                DownloadObjectResult result = Run(dir, falling, spec);
                Assert.Equal(DownloadRunState.Completed, result.State);
                // Exactly one request reaches the inner fake: the primary failure never does, and
                // the secondary completes in a single open.
                Assert.Equal(1, falling.Inner.Opens);
            }
        }

        /// <summary>
        /// The cases are a fixed alias segment instead of the hash, an added query string, plain
        /// http, and a percent-encoded character before the hash.
        /// </summary>
        [Theory]
        [InlineData("https://cdn.fontmirror.example/lostark-manager/font/v2/latest/font.lpk")]
        [InlineData("https://cdn.fontmirror.example/lostark-manager/font/v2/{0}/font.lpk?x=1")]
        [InlineData("http://cdn.fontmirror.example/lostark-manager/font/v2/{0}/font.lpk")]
        [InlineData("https://cdn.fontmirror.example/lostark-manager/font/v2/%41{0}/font.lpk")]
        public void ValidateRuntimeUrlRefusesAddressesThatAreNotContentAddressed(string url)
        {
            DownloadSpec spec = Specs.Font(Content);
            Assert.Throws<InvalidDataException>(() => HttpDownloadTransport.ValidateRuntimeUrl(string.Format(url, spec.ExpectedSha256), spec.ComponentId, spec.FileName, spec.ExpectedSha256));
            // Also checks the host of the mirror URI that the mirror policy builds from the same
            // spec.
            Assert.Equal("mirror.fontmirror.example", OracleMirrorUrlPolicy.CreateMirrorUri(spec).Host);
        }
    }
}
