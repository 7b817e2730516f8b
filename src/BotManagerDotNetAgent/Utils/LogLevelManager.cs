/*
 * Applies a textual log level to a TraceSource's switch and to every listener's filter. A console
 * listener is added only if none exists, so repeated calls change the level without duplicating
 * console output.
 */
using System.Diagnostics;
using System.Linq;

namespace BotManagerDotNetAgent.Utils
{
    public static class LogLevelManager
    {
        public static void SetLogLevel(TraceSource logger, string logLevel)
        {
            // DEBUG, INFO and WARN match in any letter case through ToUpper; any other text, ERROR
            // included, selects Error. A null level throws.
            var level = logLevel.ToUpper() switch
            {
                "DEBUG" => SourceLevels.Verbose,
                "INFO" => SourceLevels.Information,
                "WARN" => SourceLevels.Warning,
                _ => SourceLevels.Error
            };

            if (!logger.Listeners.OfType<ConsoleTraceListener>().Any())
            {
                logger.Listeners.Add(new ConsoleTraceListener());
            }

            foreach (var listener in logger.Listeners)
            {
                if (listener is TraceListener traceListener)
                {
                    traceListener.Filter = new EventTypeFilter(level);
                }
            }

            logger.Switch.Level = level;

            // This message passes the new filters only for DEBUG and INFO.
            logger.TraceEvent(TraceEventType.Information,0, $"[LogLevelManager] Log level set to {logLevel.ToUpper()}");
        }
    }
}
