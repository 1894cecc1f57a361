using System;
using System.IO;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Startup
{
    // ---------------------------------------------------------------------
    // Manager self-update in-product wiring (policy layer).
    //
    // Selects the release a check result offers, builds the download spec for
    // it, checks that the downloaded file matches the verified release, and
    // hands that file to the self-update initiator.
    //
    //   if no strictly newer, comparable release is offered
    //      -> nothing is selected
    //   if a transaction ticket already exists
    //      -> report the blocking outcome; do not prepare/launch
    //   if the download does not match bytes / SHA-256 / pending path
    //      -> not accepted
    //   if the prepare is not Ready
    //      -> no helper launch
    //   if helper launch fails
    //      -> keep the manager; report the failure
    //   only after the initiator says a helper IS RUNNING
    //      -> the manager may begin exiting
    // ---------------------------------------------------------------------

    internal sealed class ManagerSelfUpdateDownloadCheck
    {
        /// <summary>
        /// False unless every check passed; PendingPath stays empty on refusal.
        /// </summary>
        internal bool Accepted;
        internal string PendingPath = string.Empty;
        internal string Message = string.Empty;
    }

    internal sealed class ManagerSelfUpdateWiringResult
    {
        /// <summary>A persisted transaction blocks a new prepare.</summary>
        internal bool TicketBlocked;

        internal bool PrepareAttempted;
        /// <summary>
        /// Starts as a refusing outcome, so a result whose prepare never ran never reads as Ready.
        /// </summary>
        internal SelfUpdatePrepareOutcome PrepareOutcome = SelfUpdatePrepareOutcome.TargetUnsafe;
        internal string PrepareReason = string.Empty;

        /// <summary>0 when the prepare refused; 1 once the single helper launch was attempted.</summary>
        internal int LaunchAttempts;
        internal bool HelperLaunched;
        /// <summary>
        /// Stays -1 unless a helper actually started with a positive pid.
        /// </summary>
        internal int HelperPid = -1;

        /// <summary>True only when the MANAGER is allowed to exit (the initiator reported a running helper).</summary>
        internal bool ExitRequested;

        internal string Message = string.Empty;
    }

    internal static class ManagerSelfUpdateWiring
    {
        internal static ManagerReleaseV1 SelectRetainedRelease(ManagerUpdateCheckResult result)
        {
            // A missing, unavailable or hard-rejected check selects nothing.
            if (result == null || !result.Available || result.HardRejected)
            {
                return null;
            }

            // Only a strictly newer release whose version could be compared is kept; otherwise
            // null.
            if (!result.UpdateAvailable || !result.VersionComparable)
            {
                return null;
            }

            return result.Release;
        }

        internal static string PromptText(ManagerReleaseV1 release)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }
            return "现在更新管理器？\r\n\r\n当前版本：" + ManagerUpdatePresentation.CurrentVersion()
                + "\r\n新版本：" + release.Version
                + "\r\n大小：" + DownloadCacheEngine.FormatBytes(release.Bytes)
                + "\r\n\r\n确认后会先下载并校验，再关闭本程序完成替换；下载期间可以取消。";
        }

        internal static DownloadSpec CreateSpec(ManagerReleaseV1 release)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }
            // Expected size and SHA-256 come from the verified release so the downloader checks
            // the file against the same identity that InspectDownload re-checks.
            return new DownloadSpec
            {
                ComponentId = HttpDownloadTransport.ManagerComponentId,
                Label = "BRIBETRO LOST ARK 管理器 " + release.Version,
                Url = release.Url,
                FileName = release.FileName,
                ExpectedBytes = release.Bytes,
                ExpectedSha256 = release.Sha256
            };
        }

        // Accepts a DownloadPlanResult only when it holds exactly one completed
        // object whose byte count and SHA-256 match the verified release and whose
        // final path lies inside the private pending store.
        internal static ManagerSelfUpdateDownloadCheck InspectDownload(DownloadPlanResult result,
            ManagerReleaseV1 frozenRelease, SelfUpdatePaths paths)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }

            ManagerSelfUpdateDownloadCheck check = new ManagerSelfUpdateDownloadCheck();

            if (frozenRelease == null)
            {
                check.Message = "程序更新完成下载时缺少已验证的版本身份";
                return check;
            }

            // Zero, several, null or unfinished objects are all refused; only one completed object
            // is accepted.
            if (result == null || result.Objects.Count != 1 || result.Objects[0] == null ||
                result.Objects[0].State != DownloadRunState.Completed)
            {
                check.Message = "程序更新下载没有产生唯一的已校验缓存对象";
                return check;
            }

            DownloadObjectResult item = result.Objects[0];
            // Hash comparison is ordinal, so both sides must use the same hex case. A null
            // FinalPath is tested as empty, so it fails the pending check instead of throwing.
            if (item.Bytes != frozenRelease.Bytes ||
                !string.Equals(item.Sha256, frozenRelease.Sha256, StringComparison.Ordinal) ||
                !paths.IsInsidePending(item.FinalPath ?? string.Empty))
            {
                check.Message = "程序更新下载结果与已验证清单的 bytes / SHA-256 / pending 路径不匹配";
                return check;
            }

            check.Accepted = true;
            check.PendingPath = item.FinalPath;
            return check;
        }

        internal static string PendingCacheRoot(SelfUpdatePaths paths)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }
            return paths.PendingRoot;
        }

        // Report — without performing anything — whether a transaction already
        // occupies the ticket.
        internal static bool FindBlockingTicket(SelfUpdatePaths paths, out string message)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }
            message = string.Empty;
            if (!File.Exists(paths.TicketPath))
            {
                return false;
            }
            string readReason;
            SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(paths, out readReason);
            if (ticket == null)
            {
                // An unreadable ticket still blocks, so a damaged file never reads as no pending
                // update.
                message = "本机存在一份无法解析的更新凭据，已停止本次更新，未改动它";
            }
            else
            {
                message = "上一次更新尚未收尾（" + SelfUpdateTicketStore.StateText(ticket.State)
                    + "），已停止本次更新，未改动它。重新启动程序会自动收尾。";
            }
            return true;
        }

        internal static string Describe(SelfUpdatePrepareOutcome outcome, string reason)
        {
            switch (outcome)
            {
                case SelfUpdatePrepareOutcome.Ready:
                    return "更新准备就绪";
                case SelfUpdatePrepareOutcome.TargetDirectoryNotWritable:
                    // Falls back to a fixed text only for this outcome; the others append the
                    // reason even when it is empty.
                    return string.IsNullOrWhiteSpace(reason) ? "程序所在目录不可写，无法更新" : reason;
                case SelfUpdatePrepareOutcome.TargetUnsafe:
                    return "程序自身路径未通过安全检查，已拒绝更新：" + reason;
                case SelfUpdatePrepareOutcome.PendingVerificationFailed:
                    return "下载到的新版本未通过字节校验，已拒绝更新：" + reason;
                case SelfUpdatePrepareOutcome.UpdateAlreadyInProgress:
                    return "已有一次更新正在进行，本次未开始：" + reason;
                case SelfUpdatePrepareOutcome.UnresolvedTransaction:
                    return "上一次更新尚未收尾，本次未开始：" + reason;
                case SelfUpdatePrepareOutcome.TicketWriteFailed:
                    return "无法写入更新凭据，已中止：" + reason;
                default:
                    return "更新未开始：" + reason;
            }
        }

        // Blocks on an existing ticket, prepares through the initiator, and launches
        // the helper at most once, only after the prepare reported Ready.
        internal static ManagerSelfUpdateWiringResult Apply(SelfUpdatePaths paths, ISelfUpdateHost host,
            ManagerReleaseV1 release, string pendingPath)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }

            // Fields keep their refusing defaults (no launch, no exit) on every early return.
            ManagerSelfUpdateWiringResult result = new ManagerSelfUpdateWiringResult();

            // If a ticket is present at all the prepare is refused before it runs.
            // Existence alone is sufficient, so a ticket whose bytes cannot even be
            // parsed cannot be mistaken for "nothing pending".
            bool ticketPresent = File.Exists(paths.TicketPath);
            if (ticketPresent)
            {
                string readReason;
                SelfUpdateTicket ticket = SelfUpdateTicketStore.Read(paths, out readReason);
                result.TicketBlocked = true;
                if (ticket == null)
                {
                    result.Message = "本机存在一份无法解析的更新凭据，已停止本次更新，未改动它";
                }
                else
                {
                    result.Message = "上一次更新尚未收尾（" + SelfUpdateTicketStore.StateText(ticket.State)
                        + "），已停止本次更新，未改动它。重新启动程序会自动收尾。";
                }
                return result;
            }

            // The running executable path comes from the host, so the prepare replaces the file
            // the manager was started from.
            SelfUpdatePrepareResult prepare = SelfUpdateInitiator.Prepare(paths, host, release,
                host.SelfExecutablePath, pendingPath, new SelfUpdatePrepareOptions());
            result.PrepareAttempted = true;
            result.PrepareOutcome = prepare.Outcome;
            result.PrepareReason = prepare.Reason ?? string.Empty;

            if (prepare.Outcome != SelfUpdatePrepareOutcome.Ready)
            {
                // Nothing was launched; the caller must keep the manager.
                result.Message = Describe(prepare.Outcome, result.PrepareReason);
                return result;
            }

            // Set before the call, so a throwing or failed launch still counts as the single
            // attempt; there is no retry.
            result.LaunchAttempts = 1;
            int pid;
            try
            {
                pid = SelfUpdateInitiator.LaunchHelper(host, pendingPath);
            }
            catch (Exception ex)
            {
                result.Message = "未能启动更新程序，本次更新没有开始："
                    + ex.GetType().Name + ": " + ex.Message;
                return result;
            }

            // A non-positive pid is treated as no helper started.
            if (pid <= 0)
            {
                result.Message = "未能启动更新程序，本次更新没有开始";
                return result;
            }

            result.HelperLaunched = true;
            result.HelperPid = pid;
            // Exit is allowed only on this path, after a positive pid was returned.
            result.ExitRequested = true;
            result.Message = "正在关闭程序以完成更新";
            return result;
        }
    }
}
