/*
 * Runs the start on a worker thread. An optional manager self-update check can lead to a prompt, a
 * download and an apply step, followed by loading of the embedded resource bundle. The result is a
 * StartupOutcome that StartupContext turns into exit, an error window or the main window. The
 * sequence reaches the outside only through its delegate fields, which StartupContext rewires so
 * that reports, prompts and download UI reach the splash.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Startup
{
    /// <summary>What the start ends in: exit for the helper, the startup error window, or the main window.</summary>
    internal sealed class StartupOutcome
    {
        /// <summary>
        /// Finish reads ExitRequested first and treats a null Bundle as the error case.
        /// </summary>
        internal bool ExitRequested;
        internal string ErrorMessage;
        internal ManagerResourceBundle Bundle;
    }

    /// <summary>
    /// Runs the startup stages in StartupStage order, off the UI thread, through the parts it is
    /// given; CreateProduction gives it the real ones.
    /// </summary>
    internal sealed class StartupSequence
    {
        /// <summary>
        /// The no-op defaults let hooks be called without null checks. Download and Apply are
        /// called unguarded once Confirm says yes, so they must be set whenever Confirm can return
        /// true.
        /// </summary>
        internal bool UpdateCheckAllowed = true;
        internal Func<CancellationToken, ManagerUpdateCheckResult> CheckManagerUpdate;
        internal Func<string, bool> Confirm;
        internal Func<ManagerReleaseV1, DownloadPlanResult> Download;
        internal Func<ManagerReleaseV1, DownloadPlanResult, string> Apply;
        internal Func<ManagerResourceBundle> LoadResources = ManagerResources.Load;
        internal Action<StartupStage, string> Report = delegate { };
        internal Action<EventHandler> BeginDownload = delegate { };
        internal Action<long, long> DownloadProgress = delegate { };
        internal Action<bool> EndDownload = delegate { };

        internal static StartupSequence CreateProduction(SelfUpdatePaths paths, ISelfUpdateHost host, bool updateCheckAllowed)
        {
            StartupSequence sequence = new StartupSequence { UpdateCheckAllowed = updateCheckAllowed };
            sequence.CheckManagerUpdate = delegate (CancellationToken token) { return ManagerManifestV1Service.CreateProduction().Check(token); };
            // Returns null only when the wiring asks this process to exit. Otherwise it returns
            // the check's or the apply step's message.
            sequence.Apply = delegate (ManagerReleaseV1 release, DownloadPlanResult downloaded)
            {
                ManagerSelfUpdateDownloadCheck check = ManagerSelfUpdateWiring.InspectDownload(downloaded, release, paths);
                if (!check.Accepted) return check.Message;
                ManagerSelfUpdateWiringResult applied = ManagerSelfUpdateWiring.Apply(paths, host, release, check.PendingPath);
                return applied.ExitRequested ? null : applied.Message;
            };
            sequence.Download = delegate (ManagerReleaseV1 release)
            {
                DownloadPlanRunner current = null;
                // The cancel handler reads current, which is null until DownloadOne hands over the
                // runner, so an earlier cancel does nothing.
                sequence.BeginDownload(delegate { DownloadPlanRunner runner = current; if (runner != null) runner.Cancel(); });
                // Progress is forwarded only in the Downloading state. EndDownload then learns
                // whether the run completed.
                DownloadPlanResult result = DownloadOne(new CachePathPolicy(ManagerSelfUpdateWiring.PendingCacheRoot(paths)), new HttpDownloadTransport(),
                    ManagerSelfUpdateWiring.CreateSpec(release), delegate (DownloadPlanRunner runner) { current = runner; },
                    delegate (DownloadProgressSnapshot snapshot) { if (snapshot.State == DownloadRunState.Downloading) sequence.DownloadProgress(snapshot.CompletedBytes, snapshot.TotalBytes); });
                sequence.EndDownload(result != null && result.State == DownloadRunState.Completed);
                return result;
            };
            return sequence;
        }

        /// <summary>
        /// Downloads one spec through DownloadPlanRunner and waits for its end. A pause or failure
        /// gives null; started (if given) receives the runner so a caller can cancel it.
        /// </summary>
        internal static DownloadPlanResult DownloadOne(CachePathPolicy cache, IDownloadTransport transport, DownloadSpec spec,
            Action<DownloadPlanRunner> started, Action<DownloadProgressSnapshot> progress)
        {
            using (ManualResetEvent done = new ManualResetEvent(false))
            using (DownloadPlanRunner runner = new DownloadPlanRunner(cache, transport))
            {
                DownloadPlanResult result = null;
                // done is set either by Finished with its result or by a Failed or Paused snapshot
                // without one. WaitOne blocks the caller until then.
                runner.Finished += delegate (DownloadPlanResult finished) { result = finished; done.Set(); };
                runner.Progress += delegate (DownloadProgressSnapshot snapshot)
                {
                    if (progress != null) progress(snapshot);
                    if (snapshot.State == DownloadRunState.Failed || snapshot.State == DownloadRunState.Paused) done.Set();
                };
                runner.Start(new[] { spec });
                // started runs after Start, and the using blocks dispose the runner and the event
                // once the wait ends.
                if (started != null) started(runner);
                done.WaitOne();
                return result;
            }
        }

        internal StartupOutcome Run(CancellationToken cancellationToken)
        {
            // A failed check is only reported. The start still goes on to resource loading, as it
            // does after a declined prompt, a failed download or a refused apply.
            if (UpdateCheckAllowed && CheckManagerUpdate != null)
            {
                Report(StartupStage.ManagerUpdate, "正在检查管理器更新…");
                ManagerReleaseV1 release = null;
                try { release = ManagerSelfUpdateWiring.SelectRetainedRelease(CheckManagerUpdate(cancellationToken)); }
                catch (Exception exception) { Report(StartupStage.ManagerUpdate, "管理器更新检查失败：" + exception.Message); }
                if (release != null)
                {
                    Report(StartupStage.ManagerPrompt, "发现管理器新版本 " + release.Version);
                    if (Confirm != null && Confirm(ManagerSelfUpdateWiring.PromptText(release)))
                    {
                        Report(StartupStage.ManagerSelfUpdateDownload, "正在下载管理器更新");
                        DownloadPlanResult downloaded = Download(release);
                        if (downloaded != null && downloaded.State == DownloadRunState.Completed)
                        {
                            Report(StartupStage.ManagerSelfUpdateApply, "正在校验并准备更新…");
                            string refusal = Apply(release, downloaded);
                            if (refusal == null) return new StartupOutcome { ExitRequested = true };
                            Report(StartupStage.ManagerSelfUpdateApply, refusal);
                        }
                        else
                        {
                            // A cancel gets its own message. Other failures append the runner's
                            // error text when present, and a null result gives the bare failure
                            // message.
                            Report(StartupStage.ManagerSelfUpdateDownload, downloaded != null && downloaded.State == DownloadRunState.Cancelled
                                ? "已取消管理器更新" : "管理器更新下载失败" + (downloaded == null || downloaded.ErrorMessage == null ? string.Empty : "：" + downloaded.ErrorMessage));
                        }
                    }
                }
            }
            Report(StartupStage.LoadResources, "正在校验内置资源…");
            try
            {
                // Only InvalidDataException becomes an error outcome; any other exception
                // propagates out of Run.
                return new StartupOutcome { Bundle = LoadResources() };
            }
            catch (InvalidDataException exception)
            {
                return new StartupOutcome { ErrorMessage = exception.Message };
            }
        }
    }

    /// <summary>
    /// Shows the splash while the sequence runs on a worker thread, then hands over to the main
    /// window (closing the splash once it has painted) or to the startup error window.
    /// </summary>
    internal sealed class StartupContext : ApplicationContext
    {
        private readonly SplashForm splash = new SplashForm();
        private readonly StartupSequence sequence;

        internal StartupContext(StartupSequence startupSequence)
        {
            sequence = startupSequence;
            // Reports go straight to the splash from the worker. The prompt and the download start
            // and end go through Invoke, which blocks the worker until the UI thread has run them.
            sequence.Report = delegate (StartupStage stage, string status) { splash.SetStatus(status); };
            sequence.Confirm = delegate (string prompt)
            {
                return (DialogResult)splash.Invoke(new Func<DialogResult>(delegate
                {
                    return MessageBox.Show(splash, prompt, splash.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                })) == DialogResult.Yes;
            };
            sequence.BeginDownload = delegate (EventHandler cancel) { splash.Invoke(new Action(delegate { splash.BeginUpdateDownload(cancel); })); };
            sequence.DownloadProgress = splash.SetDownloadProgress;
            sequence.EndDownload = delegate (bool completed) { splash.Invoke(new Action(delegate { if (completed) splash.HideUpdateCancel(); else splash.EndUpdateDownload(); })); };
            splash.Shown += delegate
            {
                // The worker starts from Shown, so the splash has a handle before anything is
                // invoked on it. IsBackground keeps the thread from holding the process open.
                Thread worker = new Thread(delegate ()
                {
                    StartupOutcome outcome = sequence.Run(CancellationToken.None);
                    splash.BeginInvoke(new Action<StartupOutcome>(Finish), outcome);
                });
                worker.IsBackground = true;
                worker.Name = "BRIBETRO startup";
                worker.Start();
            };
            splash.Show();
        }

        private void Finish(StartupOutcome outcome)
        {
            if (outcome.ExitRequested)
            {
                // ExitThread ends the message loop, so Application.Run returns and Main exits with
                // 0.
                ExitThread();
                return;
            }
            if (outcome.Bundle == null)
            {
                // The splash was never MainForm, so closing it leaves the loop running. The error
                // window becomes MainForm, and closing it ends the application.
                splash.Close();
                StartupErrorForm error = new StartupErrorForm(outcome.ErrorMessage);
                MainForm = error;
                error.Show();
                return;
            }
            splash.SetStatus("正在打开管理器…");
            UI.ManagerWindow window = new UI.ManagerWindow(outcome.Bundle);
            bool handedOff = false;
            // BeginInvoke defers the close until the first paint has finished, and handedOff keeps
            // later paints from repeating it.
            window.Paint += delegate
            {
                if (handedOff) return;
                handedOff = true;
                window.BeginInvoke(new Action(splash.Close));
            };
            MainForm = window;
            window.Show();
        }
    }
}
