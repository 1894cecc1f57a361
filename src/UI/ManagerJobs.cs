/*
 * Gathers the main window's work behind one object: finding and choosing the game folder,
 * checking, describing, downloading, installing and restoring the font, and checking, scanning,
 * using, restoring and recovering the voice files. Calls block and keep their results in
 * properties (ClientRoot, FontCheck, VoiceCheck, VoiceScan) that later calls read, so order
 * matters: a folder must be known before font or voice work, a font check must exist before
 * PlanFontDownload, and a voice check and scan must exist before PlanVoiceDownloads or UseVoice.
 * Font installs and voice work get a fresh transaction or executor from the injected factories on
 * each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.FontUpdate;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.ClientRoot;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.VoiceInstall;
using Bribetro.LostArkManager.VoiceUpdate;

namespace Bribetro.LostArkManager.UI
{
    /// <summary>
    /// What each button of the main window runs, free of the window itself: the game folder, the
    /// font check, download, install and restore, and the voice check, scan, use, restore and
    /// recovery. Methods block; the window calls them off the UI thread.
    /// </summary>
    internal sealed class ManagerJobs
    {
        /// <summary>
        /// Component ids passed to the font check result to pick which language target is
        /// described, planned or installed.
        /// </summary>
        internal const string SimplifiedFont = "font-zh-cn";
        internal const string TraditionalFont = "font-zh-tw";
        private readonly FontUpdateService fontService;
        private readonly VoiceManifestV2Service voiceService;
        private readonly ClientRootDiscovery discovery;
        /// <summary>
        /// Invoked once per InstallFont or RestoreFont call, so no transaction object is reused
        /// between operations.
        /// </summary>
        private readonly Func<FontInstallTransaction> transactions;
        /// <summary>
        /// Given the current ClientRoot each time Voice() is called, so a changed folder is picked
        /// up without rebuilding the jobs object.
        /// </summary>
        private readonly Func<string, VoiceExecutor> voiceExecutors;

        internal ManagerJobs(FontUpdateService fontServiceValue, VoiceManifestV2Service voiceServiceValue, ClientRootDiscovery discoveryValue,
            Func<FontInstallTransaction> transactionFactory, Func<string, VoiceExecutor> voiceExecutorFactory, string cacheRoot, IDownloadTransport transport)
        {
            fontService = fontServiceValue;
            voiceService = voiceServiceValue;
            discovery = discoveryValue;
            transactions = transactionFactory;
            voiceExecutors = voiceExecutorFactory;
            CacheRoot = cacheRoot;
            Transport = transport;
        }

        /// <summary>
        /// Wires the real services, the default discovery, a client-process guard inside each font
        /// transaction, the default cache folder and an HTTP transport.
        /// </summary>
        internal static ManagerJobs CreateProduction(ManagerResourceBundle bundle)
        {
            return new ManagerJobs(FontUpdateService.CreateProduction(bundle.FontCatalog), VoiceManifestV2Service.CreateProduction(), ClientRootDiscovery.CreateDefault(),
                delegate { return new FontInstallTransaction(new ClientFontInstallMutationGuard(new SystemClientProcessProvider())); },
                VoiceExecutor.CreateProduction, CachePathPolicy.GetDefaultRoot(), new HttpDownloadTransport());
        }

        internal string CacheRoot { get; private set; }
        internal IDownloadTransport Transport { get; private set; }
        internal string ClientRoot { get; private set; }
        internal FontUpdateCheckResult FontCheck { get; private set; }
        internal VoiceManifestV2CheckResult VoiceCheck { get; private set; }
        internal VoiceScanResult VoiceScan { get; private set; }

        // --- game folder --------------------------------------------------

        internal string DiscoverClient()
        {
            // Only the first candidate counts; with none, ClientRoot is reset to null, which the
            // window shows as a missing folder.
            ClientRootCandidate first = discovery.Discover().FirstOrDefault;
            ClientRoot = first == null ? null : first.ClientRoot;
            return ClientRoot;
        }

        /// <summary>
        /// Remembers the chosen folder and accepts it only when discovery then returns it as the
        /// remembered candidate; otherwise the previous folder stays.
        /// </summary>
        internal bool ChooseClient(string folder, out string message)
        {
            string diagnostic;
            // Kept so the earlier folder can be remembered again if the new choice is not
            // accepted.
            string previous = ClientRoot;
            if (!discovery.TryRememberValidatedRoot(folder, out diagnostic))
            {
                message = "无法记住所选文件夹（" + diagnostic + "）";
                return false;
            }
            // Discovery is run again so the choice is accepted only if the just-remembered folder
            // now wins as the first candidate.
            ClientRootCandidate first = discovery.Discover().FirstOrDefault;
            string chosen;
            // Normalized so it can be compared with the path discovery reports; a path that cannot
            // be normalized leaves chosen null, which fails the comparison below.
            try { chosen = ClientRootPathSafety.NormalizeLocalAbsolutePath(folder, false); }
            catch (System.IO.InvalidDataException) { chosen = null; }
            // Three ways to reject: no candidate, a winning candidate that came from somewhere
            // other than the remembered folder, or a different path (compared ordinal, ignoring
            // case).
            if (first == null || first.Source != ClientRootCandidateSource.Remembered || !string.Equals(first.ClientRoot, chosen, StringComparison.OrdinalIgnoreCase))
            {
                // The result of re-remembering the previous folder is not checked; with no
                // previous folder nothing is restored.
                if (previous != null) discovery.TryRememberValidatedRoot(previous, out diagnostic);
                message = "所选文件夹不是 LOST ARK 游戏目录，仍使用之前的文件夹";
                return false;
            }
            ClientRoot = first.ClientRoot;
            // Earlier results described the old folder, so they are dropped and the window has to
            // check again.
            FontCheck = null;
            VoiceCheck = null;
            VoiceScan = null;
            message = "已使用游戏目录：" + ClientRoot;
            return true;
        }

        // --- font ---------------------------------------------------------

        internal FontUpdateCheckResult CheckFont(CancellationToken cancellationToken)
        {
            // Blocks on the task; a failure comes out as an AggregateException, which the window's
            // Run unwraps for its message.
            FontCheck = fontService.CheckAsync(cancellationToken).Result;
            return FontCheck;
        }

        internal string DescribeFont(string componentId)
        {
            if (FontCheck == null) return "尚未检查字体";
            FontUpdateComponentSnapshot target = FontCheck.GetTarget(componentId);
            // Read anew on every call, so the line reflects the game's font as it is now rather
            // than at check time.
            FontLocalTargetState local = FontLocalTarget.Read(ClientRoot);
            string verdict;
            switch (FontCheck.Verdict(componentId, local))
            {
                case FontTargetVerdict.UpToDate: verdict = "已是最新"; break;
                case FontTargetVerdict.UpdateAvailable: verdict = "有可用更新"; break;
                case FontTargetVerdict.TargetAbsent: verdict = "游戏字体不存在"; break;
                default: verdict = "状态未知"; break;
            }
            // Names either the verified remote manifest with its ordinal (and a stale note) or the
            // built-in manifest with the fallback reason.
            string source = FontCheck.State == FontUpdateCheckState.Verified
                ? "已验证远端清单 #" + FontCheck.Ordinal.ToString(CultureInfo.InvariantCulture) + (FontCheck.StaleWarning ? "（清单已过期）" : string.Empty)
                : "内置清单（" + FontCheck.FallbackReason + "）";
            // Only the first 12 characters of the local hash are shown, and only when the local
            // font exists.
            return target.LanguageLabelZhCn + " " + target.Version + " · " + target.ShortSha256 + " · " + verdict
                + (local.Exists ? " · 当前 " + local.Sha256.Substring(0, 12) : string.Empty) + " · " + source;
        }

        /// <summary>The download a font install needs, or null when the cache already holds it.</summary>
        internal DownloadSpec PlanFontDownload(string componentId, out FontUpdateDownloadSelection selection)
        {
            // Needs FontCheck to be set; the window enables the install button only after a font
            // check.
            selection = FontCheck.SelectForDownload(componentId);
            DownloadSpec spec = selection.CreateDownloadSpec();
            // Null when a file with the expected hash and size is already cached, so the caller
            // can install straight away.
            return FontLocalTarget.IsTargetCached(CacheRoot, spec.ExpectedSha256, spec.ExpectedBytes) ? null : spec;
        }

        internal FontInstallResult InstallFont(FontUpdateDownloadSelection selection)
        {
            FontInstallSpec spec = selection.CreateFontInstallSpec(ClientRoot);
            // Points the transaction at the same cache folder the download runner writes into.
            spec.CacheRoot = CacheRoot;
            FontInstallResult result = transactions().Install(spec);
            // The install record is written only for Installed or AlreadyInstalled; failing to
            // save it does not change the outcome, it only appends a note to the message.
            if ((result.Outcome == FontInstallOutcome.Installed || result.Outcome == FontInstallOutcome.AlreadyInstalled) && !fontService.RecordInstalled(selection))
                result.Message += "（安装记录未能保存）";
            return result;
        }

        internal FontInstallResult RestoreFont()
        {
            return transactions().Restore(ClientRoot);
        }

        // --- voice --------------------------------------------------------

        internal VoiceExecutor Voice()
        {
            // A new executor on each call, bound to whatever ClientRoot is at that moment.
            return voiceExecutors(ClientRoot);
        }

        internal VoiceScanResult CheckVoice(CancellationToken cancellationToken, VoiceScanMode mode)
        {
            // The check result is stored even when it carries no manifest, so DescribeVoice can
            // report the reason.
            VoiceCheck = voiceService.Check(cancellationToken);
            return ScanVoice(mode);
        }

        internal VoiceScanResult ScanVoice(VoiceScanMode mode)
        {
            // Without a check the scanner gets a null manifest; scans keep the metadata index and
            // may read and write the scan cache.
            VoiceScan = Voice().CreateScanner().Scan(VoiceCheck == null ? null : VoiceCheck.Manifest,
                new VoiceScanOptions { Mode = mode, MetadataPolicy = VoiceMetadataPolicy.MaintainIndex, CachePolicy = VoiceCachePolicy.ReadWrite });
            return VoiceScan;
        }

        internal string DescribeVoice()
        {
            if (VoiceCheck == null || VoiceScan == null) return "尚未检查语音";
            // A scan with no manifest only reports the check's reason instead of counts.
            if (!VoiceScan.ManifestAvailable) return "语音清单不可用（" + VoiceCheck.Reason + "）";
            VoiceScanResult scan = VoiceScan;
            return "语音 " + scan.ManifestVersion + "（" + VoiceCheck.Source + (scan.ManifestStale ? "，已过期" : string.Empty) + "）："
                + "下载 " + scan.ToDownload.Count.ToString(CultureInfo.InvariantCulture) + " 个 " + DownloadCacheEngine.FormatBytes(scan.DownloadBytes)
                + " · 更新 " + scan.ToUpdate.Count.ToString(CultureInfo.InvariantCulture) + " 个 " + DownloadCacheEngine.FormatBytes(scan.UpdateBytes)
                + " · 退役 " + scan.ToRetire.Count.ToString(CultureInfo.InvariantCulture)
                + " · 冲突 " + scan.Conflicts.Count.ToString(CultureInfo.InvariantCulture)
                + " · 已是最新 " + scan.UpToDate.Count.ToString(CultureInfo.InvariantCulture)
                + (scan.JournalRelativePath != null ? " · 有中断的操作待恢复" : string.Empty)
                + (scan.PendingConvergenceCount > 0 ? " · 待收敛 " + scan.PendingConvergenceCount.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        internal List<DownloadSpec> PlanVoiceDownloads()
        {
            // Uses the last check's manifest and last scan, so both must be present.
            return Voice().PlanDownloads(VoiceCheck.Manifest, VoiceScan);
        }

        internal VoiceOperationReport UseVoice(DownloadPlanResult downloads)
        {
            VoiceOperationReport report = Voice().Use(VoiceCheck.Manifest, VoiceScan, downloads);
            // A fast rescan after writing keeps VoiceScan in line with the files just changed.
            ScanVoice(VoiceScanMode.Fast);
            return report;
        }

        internal VoiceOperationReport RestoreVoice()
        {
            // Restore works from a full verify scan, taken first, and a fast scan afterwards
            // refreshes VoiceScan.
            VoiceOperationReport report = Voice().Restore(ScanVoice(VoiceScanMode.Verify));
            ScanVoice(VoiceScanMode.Fast);
            return report;
        }

        internal VoiceOperationReport RecoverVoice()
        {
            VoiceOperationReport report = Voice().Recover();
            // Rescans only when a manifest check has happened; the scan uses verify mode.
            if (VoiceCheck != null) ScanVoice(VoiceScanMode.Verify);
            return report;
        }

        internal DownloadPlanRunner CreateDownloadRunner()
        {
            // A new runner per download, writing under the current cache root through the shared
            // transport.
            return new DownloadPlanRunner(new CachePathPolicy(CacheRoot), Transport);
        }
    }
}
