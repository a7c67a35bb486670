/*
 * NLog filter that drops any event whose message contains "api/v2/log" in any letter case, stops
 * later rules from seeing it, and logs everything else.
 */
using NLog;
using NLog.Filters;

namespace Core.Common
{
    internal class ControllerMessageFilter : Filter
    {
        protected override FilterResult Check(LogEventInfo logEvent)
        {
            if(logEvent.Message.IndexOf("api/v2/log", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return FilterResult.IgnoreFinal;
            
            return FilterResult.Log;
        }
    }
}
