/*
 * Package data carrying three extra terminal settings that RalvirixTcpProvider fills in.
 */
using Core.Core;
using Core.Network.Model;

namespace Ralvirix.Core
{
    public class RalvirixPackageInfo : PackageInfo
    {
		public string AppList { get; set; }

		public bool RejectUnauthorizedJobs { get; set; }

		public JobAccounting JobAccounting { get; set; }
	}
}
