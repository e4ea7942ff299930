/*
 * Configures log4net in code so that it writes one file per day, and deletes log files whose last
 * write is more than 30 days old.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using System;
using System.IO;

namespace mc7webpush
{
    /// <summary>
    /// Sets up log4net: one log file a day in the log folder beside the program.
    /// </summary>
    static class LogWriter
    {
        const int KEEP_LOG_DAYS = 30;
        /// <summary>
        /// Based on the program's base directory, not the current directory, so the folder stays
        /// the same however the program was started.
        /// </summary>
        public static readonly string LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");

        public static void Initialize()
        {
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            layout.ActivateOptions();
            // Together, File and DatePattern give each day's file a name of mc7webpush, an
            // underscore, the eight-digit date and .log. MinimalLock holds the file only while a
            // write is in progress.
            RollingFileAppender appender = new RollingFileAppender
            {
                File = Path.Combine(LogFolder, "mc7webpush"),
                DatePattern = "'_'yyyyMMdd'.log'",
                StaticLogFileName = false,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            // Resetting first means a second Initialize replaces the appender instead of adding
            // another that writes every line twice.
            LogManager.GetRepository(typeof(LogWriter).Assembly).ResetConfiguration();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(LogWriter).Assembly), appender);
        }

        public static void RemoveOldLogFiles()
        {
            // Directory.GetFiles throws when the log folder does not exist. Any .log file in the
            // folder is checked, not only this service's files.
            foreach (string file in Directory.GetFiles(LogFolder, "*.log"))
            {
                // Age is taken from the last write time, not from the date in the name. A file
                // written 40 days ago goes, and one written today stays.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-KEEP_LOG_DAYS))
                    File.Delete(file);
            }
        }
    }
}
