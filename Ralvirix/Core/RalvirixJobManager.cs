using Core.Controllers.DTOs;
using Core.Core;
using Core.Database.Model;
using Core.Database;
using System.Collections.Generic;

namespace Ralvirix.Core
{
    public class RalvirixJobManager : JobManager
    {
		public RalvirixJobManager(ITerminalManager terminalManager) : base(terminalManager) { }

        #region Private Methods

        private static string Encode(long value)
        {
            return Base36.LongToBase(value);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Builds the accounting code jobId_userId_projectId, each part in Base36. Example: job
        /// 100, user 5, project 36 give "2S_5_10".
        /// </summary>
        protected override List<string> GetPjlCommands(int jobId, JobStartDto jobStart)
        {
			string encodedJobId = Encode(jobId);
            string encodedUserId = Encode(jobStart.User.Id);
            string encodedProjectId = Encode(jobStart.Job.ProjectId);
			// Base36 digits never contain '_', so the three parts can be split apart again at the
			// underscores.
			string accountingCode = $"{encodedJobId}_{encodedUserId}_{encodedProjectId}";

			List<string> pjlCommands = new List<string>()
			{
				// Billing Code and Authentication username are set to the same value.
				// According to the documentation, the string after Name_ is used for a billing code.
				// In reality, it's sent to IDC Analysis in Authusername part of Accounting.
				$"@PJL SET BILLINGCODE = \"FennoNo_{accountingCode}\"",
				$"@PJL SET AUTHENTICATIONUSERNAME = \"FennoNo_{accountingCode}\"",
				// Override default setting from embedded http server.
				"@PJL SET AUTHENTICATIONENCRYPTSETTING = 0",
			};

			return pjlCommands;
		}

        #endregion
    }
}
