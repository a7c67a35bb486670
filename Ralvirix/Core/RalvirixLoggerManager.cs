/*
 * Adds the Ralvirix.* pattern after the base logger-name patterns, so loggers named under Ralvirix
 * are matched too.
 */
using Core.Common;
using NLog;
using System.Collections.Generic;

namespace Ralvirix.Core
{
    public class RalvirixLoggerManager : LoggerManager
    {
        #region Protected Methods

        protected override List<string> GetLoggerNamePatterns()
        {
            var patterns = base.GetLoggerNamePatterns();
            patterns.Add("Ralvirix.*");
            return patterns;
        }

        #endregion
    }
}
