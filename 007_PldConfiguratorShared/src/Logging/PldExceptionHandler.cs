/*
 * Configures NLog once so that every logger writes to a log file through an asynchronous queue,
 * and offers static helpers that format plain messages or exception details and log them at a
 * level mapped from the nested Level enum. CreateLoggingConfiguration should run before logging,
 * because until then messages go to whatever NLog configuration is already active. The shared
 * state is a single class logger plus an _isConfigured flag that is guarded by _lock.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace PldConfigurator.Shared.Logging
{
    public static class PldExceptionHandler
    {
        private static readonly Logger _logger;
        /// <summary>
        /// This is the minimum level of the rule built in CreateLoggingConfiguration, so Trace
        /// messages are filtered out by that rule.
        /// </summary>
        private static readonly LogLevel _logLevel;
        private static readonly object _lock;
        /// <summary>
        /// This flag is read and set only inside the lock, so later calls leave the first
        /// configuration in place.
        /// </summary>
        private static bool _isConfigured;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static PldExceptionHandler()
        {
            _logger = LogManager.GetCurrentClassLogger();
            _logLevel = LogLevel.Debug;
            _lock = new object();
        }

        #region Configuration

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateLoggingConfiguration()
        {
            // The lock makes concurrent first calls build and assign the configuration only once.
            lock (_lock)
            {
                if (_isConfigured)
                {
                    return;
                }
                LoggingConfiguration config = new LoggingConfiguration();
                FileTarget fileTarget = new FileTarget();
                fileTarget.Name = "file";
                // In NLog, ${basedir} resolves to the application's base directory.
                fileTarget.FileName = "${basedir}/Logs/log.txt";
                fileTarget.Layout = "${longdate} ${level:uppercase=true} ${message}";
                fileTarget.ArchiveFileName = "${basedir}/Logs/Archive/log.{#}.txt";
                // Together, these settings archive the file daily with rolling numbers and keep at
                // most three archives, so older archives are removed.
                fileTarget.ArchiveEvery = FileArchivePeriod.Day;
                fileTarget.ArchiveNumbering = ArchiveNumberingMode.Rolling;
                fileTarget.MaxArchiveFiles = 3;
                fileTarget.Encoding = Encoding.UTF8;
                AsyncTargetWrapper asyncWrapper = new AsyncTargetWrapper();
                asyncWrapper.WrappedTarget = fileTarget;
                // Up to 5000 events can wait in the queue. When it is full, new events are
                // discarded instead of blocking the caller.
                asyncWrapper.QueueLimit = 5000;
                asyncWrapper.OverflowAction = AsyncTargetWrapperOverflowAction.Discard;
                config.AddTarget("asyncFile", asyncWrapper);
                // The "*" pattern matches every logger name, so all loggers send Debug and higher
                // to the async file target.
                LoggingRule rule = new LoggingRule("*", _logLevel, asyncWrapper);
                config.LoggingRules.Add(rule);
                LogManager.Configuration = config;
                _isConfigured = true;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Determines whether the exception is critical
        /// </summary>
        /// <param name="ex">Exception to be checked</param>
        /// <returns>True if exception is critical, otherwise - false</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCritical(Exception ex)
        {
            // The is checks also match subclasses of these five exception types.
            if (ex is AppDomainUnloadedException || ex is BadImageFormatException || ex is CannotUnloadAppDomainException || ex is InvalidProgramException || ex is OutOfMemoryException)
            {
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMessage(string message, Level level, string label = "")
        {
            LogLevel logLevel = GetLogLevel(level);
            if (!String.IsNullOrEmpty(label))
            {
                // For example, label "Init" with message "ok" gives "Label: Init \r\n  Message:
                // ok".
                message = String.Format("Label: {0} \r\n  Message: {1}", label, message);
            }
            _logger.Log(logLevel, message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogException(Exception ex, Level level, string label = "")
        {
            string message = null;
            string innerMessage = "";
            LogLevel logLevel = GetLogLevel(level);
            // An Environment.NewLine followed by "\r\n" leaves a blank line before the stack trace
            // on Windows. A null TargetSite or StackTrace adds nothing to the text.
            string exceptionMessage = String.Concat("Target site: ", ex.TargetSite, Environment.NewLine, "Message: ", ex.Message, Environment.NewLine, "\r\n", ex.StackTrace, Environment.NewLine);
            if (ex.InnerException != null)
            {
                // Only the first inner exception is included. Deeper nested exceptions are not
                // walked.
                innerMessage = String.Concat("Inner exception: ", ex.InnerException.Message, Environment.NewLine, "\r\n", ex.InnerException.StackTrace);
            }
            if (String.IsNullOrEmpty(label))
            {
                message = String.Format("{0}{1}", exceptionMessage, innerMessage);
            }
            else
            {
                // The label is followed by a blank line, then the exception text and any inner
                // exception text.
                message = String.Format("Label: {0}\r\n\r\n{1}{2}", label, exceptionMessage, innerMessage);
            }
            _logger.Log(logLevel, message);
        }
        #endregion
        #region Private Common Methods
        /// <summary>
        /// Gets log level based on event type level
        /// </summary>
        /// <param name="e">Event type level</param>
        /// <returns>Log level</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static LogLevel GetLogLevel(Level e)
        {
            LogLevel logLevel;
            switch (e)
            {
                case Level.Trace:
                    logLevel = LogLevel.Trace;
                    break;
                case Level.Debug:
                    logLevel = LogLevel.Debug;
                    break;
                case Level.Info:
                    logLevel = LogLevel.Info;
                    break;
                case Level.Warn:
                    logLevel = LogLevel.Warn;
                    break;
                case Level.Error:
                    logLevel = LogLevel.Error;
                    break;
                // Level.Fatal maps here, and so does any integer cast to Level that is not a
                // defined member.
                default:
                    logLevel = LogLevel.Fatal;
                    break;
            }
            return logLevel;
        }
        #endregion
        
        #region Exception level enum

        /// <summary>
        /// Exception log level
        /// </summary>
        public enum Level
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }

        #endregion
    }

}
