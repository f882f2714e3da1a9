/*
 * Static logger whose four methods forward a level, a message and an optional exception to a
 * replaceable LogAction delegate.
 */
using System;

namespace Fleck
{
    public class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;

        /// <summary>
        /// The default action prints the timestamp, level, message and exception to the console,
        /// but only when the level is at or above Level.
        /// </summary>
        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) =>
        {
            if (level >= Level)
                Console.WriteLine("{0} [{1}] {2} {3}", DateTime.Now, level, message, ex);

        };

        public static void Warn(string message, Exception ex = null)
        {
            LogAction(LogLevel.Warn, message, ex);
        }

        public static void Error(string message, Exception ex = null)
        {
            LogAction(LogLevel.Error, message, ex);
        }

        public static void Debug(string message, Exception ex = null)
        {
            LogAction(LogLevel.Debug, message, ex);
        }

        public static void Info(string message, Exception ex = null)
        {
            LogAction(LogLevel.Info, message, ex);
        }
    }
}
