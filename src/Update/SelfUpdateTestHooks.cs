using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// Deterministic fault injection for the tests. It exists so a test can act at an exact step instead of
    /// racing it.
    /// </summary>
    internal sealed class SelfUpdateTestHooks
    {
        /// <summary>Overrides reparse-point detection for paths.</summary>
        internal Func<string, bool> TreatAsReparsePoint;
        /// <summary>Overrides the directory writability probe.</summary>
        internal Func<string, bool> DirectoryWritableOverride;
        /// <summary>Called with the <c>.new</c> path before its bytes are verified, for the tamper cases.</summary>
        internal Action<string> AfterStagedFileWritten;
        /// <summary>Called after each applier step with that step, for the early-death tests.</summary>
        internal Action<SelfUpdateStep> OnStepCompleted;
        /// <summary>
        /// Fault injection only: when this returns true for a target of a delete, that target is treated
        /// as if it were still locked. It carries no handle at all, so it cannot outlive the helper process.
        /// </summary>
        internal Func<string, bool> BlockDelete;
    }

    /// <summary>
    /// Thrown by a test hook to end the helper at an exact step the way a forced process kill would: the
    /// step before it is durable and the step after it never runs.
    /// </summary>
    internal sealed class SelfUpdateSimulatedKillException : Exception
    {
        internal readonly SelfUpdateStep Step;
        internal SelfUpdateSimulatedKillException(SelfUpdateStep step)
            : base("模拟在第 " + ((int)step).ToString(CultureInfo.InvariantCulture) + " 步之后被强杀")
        {
            Step = step;
        }
    }

    /// <summary>
    /// The host used for the helper role. It never kills a process: process existence here only ever
    /// picks "wait" or "give up and leave everything untouched", both of which are safe directions.
    /// </summary>
    internal sealed class SelfUpdateSystemHost : ISelfUpdateHost
    {
        private readonly string selfPath;
        private readonly string selfVersion;

        /// <summary>
        /// The entry assembly is the launched exe. The executing assembly is the fallback for hosts
        /// where there is no entry assembly, such as test runners.
        /// </summary>
        internal SelfUpdateSystemHost()
        {
            System.Reflection.Assembly entry = System.Reflection.Assembly.GetEntryAssembly()
                ?? System.Reflection.Assembly.GetExecutingAssembly();
            selfPath = Path.GetFullPath(entry.Location);
            Version version = entry.GetName().Version;
            // A missing version reads as 0.0.0. Only major, minor and build are used, so the
            // revision never appears in the ticket.
            selfVersion = version == null ? "0.0.0"
                : version.Major.ToString(CultureInfo.InvariantCulture) + "."
                  + version.Minor.ToString(CultureInfo.InvariantCulture) + "."
                  + version.Build.ToString(CultureInfo.InvariantCulture);
        }

        public string SelfExecutablePath { get { return selfPath; } }
        public string SelfVersion { get { return selfVersion; } }
        public int CurrentProcessId { get { return System.Diagnostics.Process.GetCurrentProcess().Id; } }
        public DateTimeOffset UtcNow { get { return DateTimeOffset.UtcNow; } }

        public bool IsProcessAlive(int processId)
        {
            // Non-positive pids include the -1 "unclaimed" marker and are reported dead without
            // asking the system.
            if (processId <= 0)
            {
                return false;
            }
            try
            {
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId))
                {
                    // GetProcessById throws ArgumentException for a pid that is not running, which
                    // is treated as dead. A reused pid of an unrelated process still counts as
                    // alive, which only ever causes waiting.
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public int StartProcess(string executablePath, string arguments)
        {
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(
                executablePath, arguments ?? string.Empty);
            info.UseShellExecute = false;
            // The working directory is the exe's folder, so the restarted Manager does not inherit
            // the helper's directory from under the pending area.
            info.WorkingDirectory = Path.GetDirectoryName(executablePath);
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
            {
                // Disposing only releases the handle. The started process keeps running.
                return process == null ? -1 : process.Id;
            }
        }

        public void Sleep(TimeSpan duration)
        {
            if (duration > TimeSpan.Zero)
            {
                Thread.Sleep(duration);
            }
        }
    }
}
