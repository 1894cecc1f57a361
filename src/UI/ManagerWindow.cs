/*
 * Builds the fixed-size main window and turns its buttons into calls on ManagerJobs. Every
 * button's work goes through Run or StartDownload: the view state is set on the UI thread first,
 * the blocking work runs on a thread-pool thread, and the outcome is posted back through OnUi to
 * set the next state and status. UpdateView derives every button's enabled flag from that state
 * and from what ManagerJobs already holds (folder, font check, voice check and scan). A download
 * keeps its runner in a field until it finishes, so pause, resume, cancel and a later completion
 * step all act on the same runner, and events from an earlier runner are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.Update;
using Bribetro.LostArkManager.VoiceInstall;

namespace Bribetro.LostArkManager.UI
{
    /// <summary>
    /// The main window: the game folder, the font and the voice with their actions, the download
    /// progress with pause, resume and cancel, and a status line. Every action runs through
    /// ManagerJobs off the UI thread; the view state decides which buttons are enabled.
    /// </summary>
    internal sealed class ManagerWindow : Form
    {
        private readonly ManagerJobs jobs;
        private readonly Label folderLabel = new Label();
        private readonly Label fontLabel = new Label();
        private readonly Label voiceLabel = new Label();
        private readonly Label progressLabel = new Label();
        private readonly StatusBubble status = new StatusBubble();
        private readonly StatusDot dot = new StatusDot();
        private readonly ProgressRail rail = new ProgressRail();
        private readonly ActionButton chooseFolder, simplified, traditional, checkFont, installFont, restoreFont, history;
        private readonly ActionButton checkVoice, useVoice, restoreVoice, recoverVoice, pause, resume, cancel;
        private readonly CheckBox verifyScan = new CheckBox();
        /// <summary>
        /// Drives UpdateView; Ready, Completed, Attention and Failed count as idle, and only idle
        /// states enable the action buttons.
        /// </summary>
        private ManagerViewState state = ManagerViewState.Ready;
        private ManagerOperationKind operation = ManagerOperationKind.None;
        private string fontComponent = ManagerJobs.SimplifiedFont;
        /// <summary>
        /// Non-null from StartDownload until the runner's Finished event is handled, including
        /// while paused or after a failed snapshot; handlers compare against it to ignore a
        /// replaced runner.
        /// </summary>
        private DownloadPlanRunner download;
        /// <summary>
        /// Frozen copy of the current download's specs, used to turn progress snapshots into a
        /// percentage and byte totals.
        /// </summary>
        private DownloadPlanProjection downloadPlan;
        /// <summary>
        /// Written on the worker thread inside Run and shown by UpdateView on the UI thread after
        /// the work finishes.
        /// </summary>
        private string fontText = string.Empty, voiceText = string.Empty;

        internal ManagerWindow(ManagerResourceBundle bundle) : this(ManagerJobs.CreateProduction(bundle)) { }

        internal ManagerWindow(ManagerJobs managerJobs)
        {
            jobs = managerJobs;
            Text = "BRIBETRO LOST ARK 管理器 " + ManagerUpdatePresentation.CurrentVersion();
            Icon = EmbeddedAssets.WindowIcon;
            BackColor = Theme.Base;
            ForeColor = Theme.Text;
            Font = Typography.Chrome(9F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(860, 560);

            // The left 240 pixels of the 860 by 560 client area hold the character panel; every
            // other control starts to its right.
            Controls.Add(new CharacterPanel { Bounds = new Rectangle(0, 0, 240, 560), FullFrame = true });
            Controls.Add(new TitleMark { Location = new Point(264, 22) });
            Controls.Add(Caption("BRIBETRO LOST ARK 中文字体与语音管理器", 290, 18, 13F));
            Controls.Add(new IconMark { Location = new Point(264, 66), BackColor = Theme.Base });
            Place(folderLabel, 290, 62, 430, 24);
            chooseFolder = Button("选择文件夹", MidnightButtonStyle.Secondary, 730, 60, 110, 28, ChooseFolder);

            Controls.Add(Caption("中文字体", 264, 104, 11F));
            simplified = Button("简体中文", MidnightButtonStyle.Language, 360, 102, 90, 28, delegate { SelectFont(ManagerJobs.SimplifiedFont); });
            traditional = Button("繁体中文", MidnightButtonStyle.Language, 456, 102, 90, 28, delegate { SelectFont(ManagerJobs.TraditionalFont); });
            history = Button("历史", MidnightButtonStyle.Text, 760, 102, 80, 28, ShowHistory);
            history.Glyph = ButtonGlyph.History;
            Place(fontLabel, 264, 138, 576, 40);
            checkFont = Button("检查字体更新", MidnightButtonStyle.Secondary, 264, 182, 130, 32, delegate { CheckFont(); });
            installFont = Button("安装字体", MidnightButtonStyle.Primary, 404, 182, 130, 32, InstallFont);
            restoreFont = Button("恢复原始字体", MidnightButtonStyle.Secondary, 544, 182, 130, 32, RestoreFont);

            Controls.Add(Caption("中文语音", 264, 236, 11F));
            verifyScan.Text = "完整校验（重新计算哈希）";
            verifyScan.ForeColor = Theme.Soft;
            verifyScan.Bounds = new Rectangle(360, 236, 260, 24);
            Controls.Add(verifyScan);
            Place(voiceLabel, 264, 266, 576, 56);
            checkVoice = Button("检查语音", MidnightButtonStyle.Secondary, 264, 326, 130, 32, delegate { CheckVoice(); });
            useVoice = Button("使用中文语音", MidnightButtonStyle.Primary, 404, 326, 130, 32, UseVoice);
            restoreVoice = Button("恢复原始语音", MidnightButtonStyle.Secondary, 544, 326, 130, 32, RestoreVoice);
            recoverVoice = Button("恢复中断操作", MidnightButtonStyle.Secondary, 684, 326, 130, 32, RecoverVoice);

            rail.Bounds = new Rectangle(264, 388, 576, 14);
            rail.Midnight = true;
            rail.Progress = 0;
            Controls.Add(rail);
            Place(progressLabel, 264, 408, 360, 24);
            // Pause and cancel do nothing when no download runner is live.
            pause = Button("暂停", MidnightButtonStyle.Secondary, 630, 406, 66, 28, delegate { if (download != null) download.Pause(); });
            resume = Button("继续", MidnightButtonStyle.Secondary, 702, 406, 66, 28, ResumeDownload);
            cancel = Button("取消", MidnightButtonStyle.Secondary, 774, 406, 66, 28, delegate { if (download != null) download.Cancel(); });

            Controls.Add(new ReadyIllustrationControl { Bounds = new Rectangle(690, 446, 116, 110) });
            dot.Location = new Point(264, 506);
            Controls.Add(dot);
            status.Font = Font;
            status.Bounds = new Rectangle(284, 492, 380, 32);
            Controls.Add(status);
            // Status, selected language and enabled buttons are set before the window is shown;
            // the folder search itself starts in OnShown.
            SetStatus("正在查找游戏目录…", Theme.Sage);
            SelectFont(ManagerJobs.SimplifiedFont);
            UpdateView();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Discovery and the first font check run off the UI thread; with no folder found the
            // work returns a prompt and the font check is skipped.
            Run(ManagerViewState.CheckingFont, ManagerOperationKind.None, delegate
            {
                string root = jobs.DiscoverClient();
                if (root == null) return "未找到游戏目录，请选择 LOST ARK 所在文件夹";
                jobs.CheckFont(CancellationToken.None);
                return "字体检查完成";
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing during a download pauses it, so the partial stays for a later resume.
            if (download != null) download.Dispose();
            base.OnFormClosing(e);
        }

        // --- actions ------------------------------------------------------

        private void ChooseFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择 LOST ARK 游戏目录";
                // Cancelling the dialog leaves the folder and the status as they were.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string message;
                // Called directly on the UI thread, so discovery runs here rather than on a
                // worker.
                bool accepted = jobs.ChooseClient(dialog.SelectedPath, out message);
                SetStatus(message, accepted ? Theme.Sage : Theme.Rose);
                // A newly accepted folder has no font check (ChooseClient cleared it), so one is
                // started at once.
                if (accepted) CheckFont();
                UpdateView();
            }
        }

        private void SelectFont(string componentId)
        {
            fontComponent = componentId;
            // Exactly one of the two language buttons is marked, then both are repainted.
            simplified.MidnightSelected = componentId == ManagerJobs.SimplifiedFont;
            traditional.MidnightSelected = componentId == ManagerJobs.TraditionalFont;
            simplified.Invalidate();
            traditional.Invalidate();
            // With a font check present, a no-op work item goes through Run so the font line for
            // the new language is recomputed off the UI thread.
            if (jobs.FontCheck != null) Run(ManagerViewState.CheckingFont, ManagerOperationKind.None, delegate { return "已选择" + (simplified.MidnightSelected ? simplified.Text : traditional.Text); });
        }

        private void CheckFont()
        {
            Run(ManagerViewState.CheckingFont, ManagerOperationKind.None, delegate
            {
                FontUpdateCheckResult check = jobs.CheckFont(CancellationToken.None);
                return check.State == FontUpdateCheckState.Verified ? "字体更新清单已验证" : "无法获取远端清单，已使用内置清单（" + check.FallbackReason + "）";
            });
        }

        private void ShowHistory(object sender, EventArgs e)
        {
            ContextMenuStrip menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            // Without a font check there is no history, which shows as one disabled entry.
            string[] entries = jobs.FontCheck == null ? new string[0] : jobs.FontCheck.History;
            if (entries.Length == 0) menu.Items.Add(new ToolStripMenuItem("暂无更新历史") { Enabled = false });
            foreach (string entry in entries) menu.Items.Add(entry);
            menu.Show(history, new Point(0, history.Height));
        }

        private void InstallFont(object sender, EventArgs e)
        {
            FontUpdateDownloadSelection selection;
            DownloadSpec spec;
            // Planning runs on the UI thread; any exception it raises is shown as a failure and
            // nothing starts.
            try { spec = jobs.PlanFontDownload(fontComponent, out selection); }
            catch (Exception exception) { Fail(exception.Message); return; }
            // Shared by both paths below, so the install runs the same way whether or not a
            // download came first.
            Action install = delegate
            {
                Run(ManagerViewState.InstallingFont, ManagerOperationKind.FontInstall, delegate { return jobs.InstallFont(selection).Message; });
            };
            // A null spec means the font is already cached; otherwise the install runs only after
            // the download reports Completed.
            if (spec == null) install();
            else StartDownload(new List<DownloadSpec> { spec }, ManagerViewState.DownloadingFont, ManagerOperationKind.FontInstall, delegate (DownloadPlanResult result) { install(); });
        }

        private void RestoreFont(object sender, EventArgs e)
        {
            Run(ManagerViewState.RestoringFont, ManagerOperationKind.FontRestore, delegate { return jobs.RestoreFont().Message; });
        }

        private void CheckVoice()
        {
            // The checkbox is read here on the UI thread and captured for the worker.
            VoiceScanMode mode = verifyScan.Checked ? VoiceScanMode.Verify : VoiceScanMode.Fast;
            Run(ManagerViewState.CheckingVoice, ManagerOperationKind.None, delegate
            {
                jobs.CheckVoice(CancellationToken.None, mode);
                return "语音检查完成";
            });
        }

        /// <summary>
        /// Blocked stops with a failure, Ready goes ahead, and any other status asks the user Yes
        /// or No, showing the reason.
        /// </summary>
        private bool ConfirmVoiceWrites()
        {
            string reason;
            VoiceClientCheckStatus check = jobs.Voice().CheckClient(out reason);
            if (check == VoiceClientCheckStatus.Blocked)
            {
                Fail("现在不能改动语音文件：" + reason);
                return false;
            }
            return check == VoiceClientCheckStatus.Ready
                || MessageBox.Show(this, reason + "，仍要继续吗？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private void UseVoice(object sender, EventArgs e)
        {
            if (!ConfirmVoiceWrites()) return;
            // Planned on the UI thread; with nothing to download the write step runs at once with
            // null downloads.
            List<DownloadSpec> specs = jobs.PlanVoiceDownloads();
            Action<DownloadPlanResult> write = delegate (DownloadPlanResult downloads)
            {
                Run(ManagerViewState.InstallingVoice, ManagerOperationKind.VoiceUse, delegate { return jobs.UseVoice(downloads).Summary(); });
            };
            if (specs.Count == 0) write(null);
            else StartDownload(specs, ManagerViewState.DownloadingVoice, ManagerOperationKind.VoiceUse, write);
        }

        private void RestoreVoice(object sender, EventArgs e)
        {
            if (!ConfirmVoiceWrites()) return;
            Run(ManagerViewState.RestoringVoice, ManagerOperationKind.VoiceRestore, delegate { return jobs.RestoreVoice().Summary(); });
        }

        private void RecoverVoice(object sender, EventArgs e)
        {
            if (!ConfirmVoiceWrites()) return;
            Run(ManagerViewState.RecoveringVoice, ManagerOperationKind.VoiceRecover, delegate { return jobs.RecoverVoice().Summary(); });
        }

        // --- downloads ----------------------------------------------------

        private void StartDownload(List<DownloadSpec> specs, ManagerViewState downloading, ManagerOperationKind kind, Action<DownloadPlanResult> completed)
        {
            // Any downloading state other than DownloadingFont maps to PausedVoice.
            ManagerViewState paused = downloading == ManagerViewState.DownloadingFont ? ManagerViewState.PausedFont : ManagerViewState.PausedVoice;
            DownloadPlanRunner runner = jobs.CreateDownloadRunner();
            downloadPlan = DownloadPlanProjection.Freeze(specs);
            // Set before events are subscribed and before Start, so the handlers' identity checks
            // match this runner.
            download = runner;
            runner.Progress += delegate (DownloadProgressSnapshot snapshot)
            {
                // Progress may arrive off the UI thread, so all handling is posted through OnUi.
                OnUi(delegate
                {
                    // A snapshot from a runner that is no longer current is dropped.
                    if (download != runner) return;
                    // The bar and byte counts change only when the snapshot matches the frozen
                    // plan, while the state changes below still apply.
                    if (downloadPlan.DescribeMismatch(snapshot) == null)
                    {
                        rail.Progress = downloadPlan.Percent(snapshot);
                        progressLabel.Text = DownloadCacheEngine.FormatBytes(downloadPlan.CompletedBytes(snapshot)) + " / " + DownloadCacheEngine.FormatBytes(downloadPlan.TotalBytes) + " · " + snapshot.Message;
                    }
                    // A failed snapshot leaves download set, so UpdateView keeps resume and cancel
                    // enabled in the Failed state.
                    if (snapshot.State == DownloadRunState.Paused) SetState(paused, "下载已暂停");
                    else if (snapshot.State == DownloadRunState.Failed) Fail("下载失败：" + snapshot.Message);
                    else if (state != downloading) SetState(downloading, null);
                });
            };
            runner.Finished += delegate (DownloadPlanResult result)
            {
                OnUi(delegate
                {
                    if (download != runner) return;
                    // Cleared before the completion step, so the following install or write runs
                    // with no live runner.
                    download = null;
                    if (result.State == DownloadRunState.Completed) completed(result);
                    else if (result.State == DownloadRunState.Cancelled) SetState(ManagerViewState.Ready, "下载已取消");
                    else Fail("下载失败：" + result.ErrorMessage);
                });
            };
            // Operation and downloading state are set before Start, so the first progress event
            // already finds the downloading state.
            operation = kind;
            SetState(downloading, "正在下载…");
            runner.Start(specs);
        }

        private void ResumeDownload(object sender, EventArgs e)
        {
            if (download == null) return;
            try
            {
                download.Resume();
                // PausedFont resumes as DownloadingFont; every other state, a failed one included,
                // resumes as DownloadingVoice.
                SetState(state == ManagerViewState.PausedFont ? ManagerViewState.DownloadingFont : ManagerViewState.DownloadingVoice, "正在继续下载…");
            }
            catch (InvalidOperationException exception) { Fail(exception.Message); }
        }

        // --- plumbing -----------------------------------------------------

        private void Run(ManagerViewState busy, ManagerOperationKind kind, Func<string> work)
        {
            // Set on the UI thread before queueing, so UpdateView disables the buttons while the
            // work runs.
            operation = kind;
            SetState(busy, null);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string message;
                bool failed = false;
                try
                {
                    message = work();
                    // The font line hashes the game's font, so it is worked out here, off the UI thread.
                    fontText = jobs.ClientRoot == null ? "需要先选择游戏目录" : jobs.DescribeFont(fontComponent);
                    // With no folder the voice line is cleared rather than describing stale
                    // results.
                    voiceText = jobs.ClientRoot == null ? string.Empty : jobs.DescribeVoice();
                }
                catch (Exception exception)
                {
                    failed = true;
                    // Blocking .Result calls wrap failures in AggregateException; the inner
                    // exception carries the message worth showing.
                    Exception inner = exception is AggregateException && exception.InnerException != null ? exception.InnerException : exception;
                    message = inner.Message;
                }
                OnUi(delegate
                {
                    // Work with no operation kind returns to Ready; a real operation ends in
                    // Completed. Both are idle states.
                    if (failed) Fail(message);
                    else SetState(kind == ManagerOperationKind.None ? ManagerViewState.Ready : ManagerViewState.Completed, message);
                });
            });
        }

        private void Fail(string message)
        {
            SetState(ManagerViewState.Failed, message);
            SetStatus(message, Theme.Rose);
        }

        private void SetState(ManagerViewState value, string message)
        {
            state = value;
            // A null message keeps the current status text; Failed and Attention are shown in
            // rose, the rest in sage.
            if (message != null) SetStatus(message, value == ManagerViewState.Failed || value == ManagerViewState.Attention ? Theme.Rose : Theme.Sage);
            UpdateView();
        }

        private void SetStatus(string message, Color color)
        {
            status.DotColor = color;
            dot.DotColor = color;
            status.Status = message;
            dot.Invalidate();
        }

        private void UpdateView()
        {
            // Classifies the state once; the flags below follow from it and from what ManagerJobs
            // holds.
            bool idle = state == ManagerViewState.Ready || state == ManagerViewState.Completed || state == ManagerViewState.Attention || state == ManagerViewState.Failed;
            bool downloading = state == ManagerViewState.DownloadingFont || state == ManagerViewState.DownloadingVoice;
            bool paused = state == ManagerViewState.PausedFont || state == ManagerViewState.PausedVoice;
            bool folder = jobs.ClientRoot != null;
            folderLabel.Text = folder ? jobs.ClientRoot : "未找到游戏目录";
            fontLabel.Text = fontText;
            voiceLabel.Text = voiceText;
            chooseFolder.Enabled = idle;
            simplified.Enabled = traditional.Enabled = idle;
            checkFont.Enabled = idle && folder;
            history.Enabled = idle && jobs.FontCheck != null;
            installFont.Enabled = restoreFont.Enabled = idle && folder && jobs.FontCheck != null;
            checkVoice.Enabled = recoverVoice.Enabled = idle && folder;
            // Using the voice needs a scan that has a manifest and is not already up to date.
            useVoice.Enabled = idle && folder && jobs.VoiceScan != null && jobs.VoiceScan.ManifestAvailable && !jobs.VoiceScan.IsUpToDate;
            restoreVoice.Enabled = idle && folder && jobs.VoiceCheck != null;
            pause.Enabled = downloading;
            // Resume and cancel stay available after a failed download while its runner is still
            // held.
            resume.Enabled = paused || (state == ManagerViewState.Failed && download != null);
            cancel.Enabled = downloading || paused || (state == ManagerViewState.Failed && download != null);
            // Busy states that are not downloads show an indeterminate bar.
            rail.Indeterminate = !idle && !downloading && !paused;
            // The progress bar and label are cleared only when idle with no download runner held.
            if (idle && download == null) { rail.Progress = 0; progressLabel.Text = string.Empty; }
        }

        private void OnUi(Action action)
        {
            // Callbacks after the window is disposed are dropped; from other threads the action is
            // posted asynchronously with BeginInvoke.
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(action); else action();
        }

        private ActionButton Button(string text, MidnightButtonStyle style, int x, int y, int width, int height, EventHandler click)
        {
            // Every button shares the window font and is added to the window's controls as it is
            // created.
            ActionButton button = new ActionButton { Text = text, Midnight = true, MidnightStyle = style, Bounds = new Rectangle(x, y, width, height), Font = Font };
            button.Click += click;
            Controls.Add(button);
            return button;
        }

        private Label Caption(string text, int x, int y, float size)
        {
            return new Label { Text = text, Font = Typography.Chrome(size), ForeColor = Theme.Text, AutoSize = true, Location = new Point(x, y) };
        }

        private void Place(Label label, int x, int y, int width, int height)
        {
            label.Bounds = new Rectangle(x, y, width, height);
            label.ForeColor = Theme.Soft;
            Controls.Add(label);
        }
    }
}
