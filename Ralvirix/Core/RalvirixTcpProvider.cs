/*
 * Supplies the base TCP provider with a RalvirixPackageInfo and fills it from the terminal's
 * settings, covering the shared fields and the three Ralvirix ones.
 */
using Core.Core;
using Core.Database.Model;
using Core.Network;
using Core.Network.Model;
using System.Threading.Tasks;

namespace Ralvirix.Core
{
    public class RalvirixTcpProvider : TcpProvider
    {
        #region Constructors

        public RalvirixTcpProvider(Terminal terminal) : base(terminal) { }

        #endregion

        #region Protected Methods

        protected override PackageInfo CreatePackageInfo()
        {
            return new RalvirixPackageInfo();
        }

        protected override Task ModifyPackageInfoAsync(PackageManager packageManager, PackageInfo packageInfo)
        {
            // Throws InvalidCastException unless Terminal is a RalvirixTerminal. The packageInfo
            // cast below likewise needs the object made by CreatePackageInfo.
            var terminal = (RalvirixTerminal)Terminal;

            packageInfo.AdminPin = terminal.AdminPin;
            packageInfo.CustomOptions = terminal.CustomOptions;
            packageInfo.DiscardJobs = terminal.DiscardJobs;
            packageInfo.ReportProblem = false;
            // Debug logging maps to Debug level; otherwise the level is Informational.
            packageInfo.LogLevel = terminal.LogDebug ? TerminalLogLevel.Debug : TerminalLogLevel.Informational;
			var ralvirixPackageInfo = (RalvirixPackageInfo)packageInfo;
			ralvirixPackageInfo.AppList = terminal.AppList;
			ralvirixPackageInfo.RejectUnauthorizedJobs = terminal.RejectUnauthorizedJobs;
			ralvirixPackageInfo.JobAccounting = terminal.JobAccounting;

			return Task.CompletedTask;
        }

        #endregion
    }
}
