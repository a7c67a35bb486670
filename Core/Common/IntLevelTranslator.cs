using System.Text;
using NLog;
using NLog.LayoutRenderers;

namespace Core.Common
{
    /// <summary>
    /// Translation table from NLog's LogLevel.Ordinal property to outdated version 16 database LogLevel numeric value.
    /// </summary>
    /// <see href="http://www.nlog-project.org/config/?tab=layout-renderers">NLog - layout renderer intLevelTranslator</see>
    // Matches https://github.com/NLog/NLog/blob/dev/src/NLog/Config/LogLevel.cs#L78 :
    // Off - 6, Trace - 0, Debug - 1, Info - 2, Warn - 3, Error - 4, Fatal - 5 
    [LayoutRenderer(LayoutName)] // Contains 'intLevelTranslator' as the name by which the layout renderer is registered.
    public class IntLevelTranslator : LayoutRenderer
    {
        // see https://stackoverflow.com/a/46562554
        private static readonly int[] TranslateLevel = { 5, 4, 0, 1, 2, 6, 3 }; // TRACE DEBUG INFO SUCCESS WARNING FATAL ERROR
        /// <summary>
        /// Changing this string breaks any NLog configuration that references the renderer by name.
        /// </summary>
        public const string LayoutName = "intLevelTranslator"; // Layout's name that points to this class by NLog internal (see https://github.com/NLog/NLog/wiki/Register-of-static-methods-and-plug-ins-in-configuration-files)

        /// <summary>Layout for NLog - Appendes TranslatedLevel to logEvent's ordinal.</summary>
        /// <param name="builder">The StringBuilder to append the rendered data to.</param>
        /// <param name="logEvent">Logging event.</param>
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // The index is NLog's ordinal, 0 to 6. For example, Trace (0) writes 5, Info (2)
            // writes 0 and Off (6) writes 3. An ordinal above 6 would throw
            // IndexOutOfRangeException.
            builder.Append(TranslateLevel[logEvent.Level.Ordinal]);
        }
    }
}
