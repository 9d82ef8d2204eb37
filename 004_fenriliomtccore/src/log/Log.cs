/*
 * Diagnostic log of the MTC core on log4net. A line (with the exception, if any) is appended to a
 * file under Utils.ConfigurationPath only when that file already exists, so logging is switched on
 * by creating fenrilio.mtc.core.log (or debug.log for the stand-up monitor). It keeps its own
 * log4net repository, apart from any root logger, and it never throws, since catch blocks call it.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;

namespace fenrilio.mtc.core.log
{
    public static class Log
    {
        private const string RepositoryName = "fenrilio.mtc.core";

        private const string LogDefaultFile = "fenrilio.mtc.core.log";

        private static readonly object sync = new object();

        private static Hierarchy repository;

        public static void WriteIfExists(string message)
        {
            Write(LogDefaultFile, message, null);
        }

        public static void WriteIfExists(string message, Exception ex)
        {
            Write(LogDefaultFile, message, ex);
        }

        public static void WriteIfExists(string message, string fileName)
        {
            Write(fileName, message, null);
        }

        private static void Write(string fileName, string message, Exception ex)
        {
            try
            {
                string path = Path.Combine(Utils.ConfigurationPath, fileName);
                if (!File.Exists(path))
                    return;

                ILog log;
                lock (sync)
                {
                    log = GetLogger(path);
                }
                if (ex == null)
                    log.Info(message);
                else
                    log.Error(message, ex);
            }
            catch { }
        }

        /// <summary>
        /// One logger per file, named after its path, with a file appender of its own.
        /// </summary>
        private static ILog GetLogger(string path)
        {
            if (repository == null)
            {
                repository = (Hierarchy)LogManager.CreateRepository(RepositoryName);
                repository.Root.Level = log4net.Core.Level.All;
                repository.Configured = true;
            }

            var logger = (Logger)repository.GetLogger(path);
            if (logger.Appenders.Count == 0)
            {
                PatternLayout layout = new PatternLayout
                {
                    ConversionPattern = "%date %level - %message%newline%exception"
                };
                layout.ActivateOptions();

                FileAppender appender = new FileAppender()
                {
                    File = path,
                    AppendToFile = true,
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = layout
                };
                appender.ActivateOptions();
                logger.AddAppender(appender);
                logger.Additivity = false;
            }
            return LogManager.GetLogger(RepositoryName, path);
        }
    }
}
