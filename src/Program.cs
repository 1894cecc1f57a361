using System;
using System.Windows.Forms;
using Bribetro.LostArkManager.Startup;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager
{
    internal static class Program
    {
        /// <summary>
        /// With --apply-update this process is the self-update helper: no window, and the exit
        /// code is 0 for a confirmed update, else 1 + the outcome's number. Otherwise a leftover
        /// ticket is settled first, then the splash runs the startup stages.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            SelfUpdatePaths paths = SelfUpdatePaths.CreateProduction();
            SelfUpdateSystemHost host = new SelfUpdateSystemHost();
            if (args != null && args.Length == 1 && string.Equals(args[0], SelfUpdateApplier.Switch, StringComparison.Ordinal))
            {
                SelfUpdateApplyResult applied = SelfUpdateApplier.Run(paths, host, null);
                return applied.Outcome == SelfUpdateApplyOutcome.Succeeded || applied.Outcome == SelfUpdateApplyOutcome.SucceededTicketVanished
                    ? 0 : 1 + (int)applied.Outcome;
            }
            SelfUpdateStartupResult startup = SelfUpdateStartup.OnStartup(paths, host);
            if (startup.MainWindowSuppressed) return 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new StartupContext(StartupSequence.CreateProduction(paths, host, !startup.BlocksNewUpdate)));
            return 0;
        }
    }
}
