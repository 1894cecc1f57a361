using System;
using System.IO;
using Bribetro.LostArkManager.ClientRoot;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.Update;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class HostTests
    {
        [Fact]
        public void PathChecksAcceptAbsolutePathsHereAndStillRefuseDotDotAndRelativePaths()
        {
            string root = Path.GetFullPath(Path.GetTempPath());
            Assert.Equal(root.TrimEnd('/'), ClientRootPathSafety.NormalizeLocalAbsolutePath(root, false));
            Assert.Equal(root.TrimEnd('/'), SelfUpdatePathSafety.RequireLocalAbsoluteShape(root, "root"));
            Assert.Equal("/", ClientRootPathSafety.NormalizeFixedDriveRoot("/"));
            Assert.Throws<InvalidDataException>(() => ClientRootPathSafety.NormalizeLocalAbsolutePath(root + "/a/../b", false));
            Assert.Throws<InvalidDataException>(() => SelfUpdatePathSafety.RequireLocalAbsoluteShape("relative/path", "root"));
            Assert.Throws<InvalidDataException>(() => ClientRootPathSafety.NormalizeLocalAbsolutePath("/", false));
        }

        [Fact]
        public void TheSplashGoesThroughTheUpdateDownloadStates()
        {
            using (SplashForm splash = new SplashForm())
            {
                bool cancelled = false;
                // The handle is made without showing the splash: showing starts its reveal and
                // animation timers, and a pump could then be kept busy by frames slower than the
                // timer. Each call below draws its own frame, so no message pump is needed.
                GC.KeepAlive(splash.Handle);
                splash.BeginUpdateDownload(delegate { cancelled = true; });
                splash.SetDownloadProgress(512, 1024);
                splash.HideUpdateCancel();
                splash.EndUpdateDownload();
                splash.SetStatus("done");
                Assert.False(cancelled);
                Assert.NotNull(splash.BackgroundImage);
            }
        }
    }
}
