/*
 * Writes log lines to standard error, never to standard output (the backup dump goes there). Debug
 * lines, exception details included, appear only when DebugEnabled is set.
 */
using System;

namespace MailMigrator.Core.Logging
{
    public static class Logger
    {
        public static bool DebugEnabled { get; set; }

        public static void Debug(string format, params object[] args)
        {
            if (DebugEnabled)
            {
                Write("Debug", format, args);
            }
        }

        public static void Info(string format, params object[] args)
        {
            Write("Info", format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Write("Warning", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        public static void Exception(Exception ex)
        {
            Debug("{0}", ex);
        }

        /// <summary>
        /// For exceptions the caller recovers from: only their message, at debug level.
        /// </summary>
        public static void IgnoreException(Exception ex)
        {
            Debug("Ignored: {0}", ex.Message);
        }

        private static void Write(string level, string format, object[] args)
        {
            Console.Error.WriteLine(level + ": " + string.Format(format, args));
        }
    }
}
