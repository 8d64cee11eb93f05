/*
 * Wraps one log4net logger behind static methods and relays user-facing sync and warning
 * notifications. The Write overloads append element, error code and id to the message, then
 * dispatch by level through a lookup table to the WriteX methods, which tag the calling thread's
 * Source property before logging. Trace and WriteException build messages the same way at Info and
 * Error level. When FilterLog is true those entry points return without logging. Appender and
 * LogPath search the log4net configuration for the notification appender and for the log file's
 * directory.
 */
using GalneLor.Common;
using log4net;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using L4NConfig = log4net.Config;
using L4N = log4net;

namespace GalneLor.Logging
{
    public static class Log
    {
        public delegate void SyncInfoEventHandler(string file);
        public delegate void WarningOccurredEventHandler(Warning warning);

        public static event SyncInfoEventHandler SyncOccurred;
        public static event WarningOccurredEventHandler WarningOccurred;

        /// <summary>
        /// Single logger shared by all writers, obtained once when the class is first used.
        /// </summary>
        private static readonly log4net.Core.ILogger _logger;

        /// <summary>
        /// Maps each level to its writer; Write indexes it directly, so a level inside 0..4 with no
        /// entry here would throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<LogLevel, Action<string, string>> _actions;

        /// <summary>
        /// Only Write, Trace and WriteException consult this; WriteDebug through WriteWarning,
        /// WarnUser and SyncInfoUser called directly ignore it.
        /// </summary>
        public static bool FilterLog { private get; set; }

        private static String SOURCE = "Source";

        static Log()
        {
            _logger = log4net.Core.LoggerManager.GetLogger(Assembly.GetCallingAssembly(), typeof(Log));

            // Loads the log4net section from the application configuration file before any message
            // is written.
            L4NConfig.XmlConfigurator.Configure();

            _actions = new Dictionary<LogLevel, Action<string, string>>
            {                        
                {LogLevel.Debug, WriteDebug},
                {LogLevel.Error, WriteError},
                {LogLevel.Fatal, WriteFatal},
                {LogLevel.Info, WriteInfo},
                {LogLevel.Warning, WriteWarning},
            };

            FilterLog = false;                                  // Log is not filtered in normal case
        }

        /// <summary>
        /// Walks every current logger and its repository's appenders and returns the first
        /// NotifyAppender found, or null if none is configured.
        /// </summary>
        public static NotifyAppender Appender
        {
            get
            {
                var loggers = LogManager.GetCurrentLoggers();
                if (loggers != null && loggers.Count() > 0)
                {
                    foreach (var logger in loggers)
                    {                        
                        foreach (var appender in ((L4N.Core.ILoggerWrapper)logger).Logger.Repository.GetAppenders())
                        {
                            if ((appender) is NotifyAppender)
                            {
                                return (NotifyAppender)(appender);
                            }
                        }
                    }
                }
                return null;
            }
        }

        public static void Write(string name, LogLevel level, string message)
        {
            if (FilterLog == true)
            {
                return;
            }
            // The empty-message check runs before the level check, so an out-of-range level with
            // an empty message returns silently instead of throwing.
            if(string.IsNullOrEmpty(message))
            {
                return;                             // do nothing, we don't want to log empty messages
            }
            if ((int)level > 4 || (int)level < 0) throw new ArgumentOutOfRangeException("level");
            _actions[level](name, message);
        }

        /// <summary>
        /// Appends the id, then the path, e.g. ("Sync", "Uploaded", "/a/b.txt", 42) logs "Uploaded
        /// 42 /a/b.txt" at Info.
        /// </summary>
        public static void Trace(string name, string message, string path = null, long? dowId = null)
        {
            if (FilterLog == true)
            {
                return;
            }
            string completeMessage = message;
            if (dowId != null)
            {
                completeMessage += " " + dowId;
            }

            if (!string.IsNullOrEmpty(path))
            {
                completeMessage += " " + path;
            }
            Write(name, LogLevel.Info, completeMessage);
        }

        /// <summary>
        /// Always names both ids, writing null for a missing one, e.g. "Moved localId: 5 serverId:
        /// null /x".
        /// </summary>
        public static void Trace(string name, string message, long? dowId, long? serverId, string path = null)
        {
            if (FilterLog == true)
            {
                return;
            }
            string msg = message;
            if (dowId == null)
            {
                msg += " localId: null";
            }else
            {
                msg += " localId: " + dowId;
            }
            if (serverId == null)
            {
                msg += " serverId: null";
            }else
            {
                msg += " serverId: " + serverId;
            }
            if (!string.IsNullOrEmpty(path))
            {
                msg += " " + path;
            }
            Write(name, LogLevel.Info, msg);
        }

        /// <summary>
        ///save data, that CC will show a notification to the user
        /// </summary>        
        public static void SyncInfoUser(string file)
        {
            // Only an empty string is filtered; a null file still reaches subscribers.
            if ((string.Empty != file) && (SyncOccurred != null))
            {
                SyncOccurred(file);
            }
        }

        public static void WarnUser(Warning warning)
        {
            if (warning != null && WarningOccurred != null)
            {
                WarningOccurred(warning);
            }
        }

        public static void WarnUser(Exception e, string message, string element, int? errorCode = null, long? dowId = null, bool isShowBalloon = false)
        {
            // GetFromException may return null, in which case no warning is raised.
            Warning warning = Warning.GetFromException(e, message, element, errorCode, dowId);
            if (warning != null)
            {
                warning.ShowBalloon = isShowBalloon;
                WarnUser(warning);
            }
        }

        public static void WriteException(string name, string prefix, Exception ex, string element, long? dowId = null)
        {
            if (FilterLog == true)
            {
                return;
            }
            var message = prefix + " " + ex.ToString();
            // Exact type match: only a plain ServerException contributes its numeric code;
            // subclasses and other exceptions log without one. The message holds the full
            // ToString, including the stack trace.
            if (ex.GetType() == typeof(ServerException))
            {
                var sEx = ex as ServerException;
                Write(name, LogLevel.Error, message, element, sEx.GetNumericCode(), dowId);
            }else
            {
                Write(name, LogLevel.Error, message, element, null, dowId);
            }            
        }

        /// <summary>
        /// Suffixes are added in fixed order, e.g. "Failed; /docs/a.txt; Code 7100; ID 12"; an
        /// empty element and a null code or id are left out.
        /// </summary>
        public static void Write(string name, LogLevel level, string message, string element, int? errorCode = null, long? dowId = null)
        {
            if (FilterLog == true)
            {
                return;
            }
            if (!String.IsNullOrEmpty(element))
            {
                message = message + "; " + element;
            }
            if (errorCode != null)
            {
                message = message + "; Code " + errorCode;
            }
            if (dowId != null)
            {
                message = message + "; ID " + dowId;
            }
            Write(name, level, message);
        }

        /// <summary>
        /// Formats a warning's message, element, code and id the same way as the overload above; a
        /// null warning is ignored.
        /// </summary>
        public static void Write(string name, LogLevel level, Warning warning)
        {
            if (FilterLog == true)
            {
                return;
            }
            if (warning == null)
            {
                return;
            }
            string message = warning.Message;
            if (!String.IsNullOrEmpty(warning.Element))
            {
                message = message + "; " + warning.Element;
            }
            if (warning.ErrorCode != null)
            {
                message = message + "; Code " + warning.ErrorCode;
            }
            if (warning.DowID != null)
            {
                message = message + "; ID " + warning.DowID;
            }
            Write(name, level, message);
        }

        /// <summary>
        /// Each writer first sets the Source property of its own thread, so the layout prints the
        /// caller's source name even while other threads log.
        /// </summary>
        public static void WriteDebug(string source, string message)
        {
            ThreadContext.Properties[SOURCE] = source;

            if (_logger.IsEnabledFor(L4N.Core.Level.Debug))
            {
                // Passing typeof(Log) as the boundary type lets log4net report the caller of Log,
                // not Log itself, as the location.
                _logger.Log(typeof(Log), L4N.Core.Level.Debug, message, null);
            }
        }

        public static void WriteError(string source, string message)
        {
            ThreadContext.Properties[SOURCE] = source;

            if (_logger.IsEnabledFor(L4N.Core.Level.Error))
            {
                _logger.Log(typeof(Log), L4N.Core.Level.Error, message, null);
            }
        }

        public static void WriteFatal(string source, string message)
        {
            ThreadContext.Properties[SOURCE] = source;

            if (_logger.IsEnabledFor(L4N.Core.Level.Fatal))
            {
                _logger.Log(typeof(Log), L4N.Core.Level.Fatal, message, null);
            }
        }

        public static void WriteInfo(string source, string message)
        {
            ThreadContext.Properties[SOURCE] = source;

            if (_logger.IsEnabledFor(L4N.Core.Level.Info))
            {
                _logger.Log(typeof(Log), L4N.Core.Level.Info, message, null);
            }
        }

        public static void WriteWarning(string source, string message)
        {
            ThreadContext.Properties[SOURCE] = source;

            if (_logger.IsEnabledFor(L4N.Core.Level.Warn))
            {
                _logger.Log(typeof(Log), L4N.Core.Level.Warn, message, null);
            }
        }

        public static String LogPath
        {
            get
            {
                // Reads the first FileAppender, including derived rolling appenders, attached to
                // the root logger of the default repository.
                FileAppender appender = ((log4net.Repository.Hierarchy.Hierarchy)L4N.LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
                if (appender == null)
                {
                    // Without a file appender the path is empty rather than null.
                    return String.Empty;
                }
                return System.IO.Path.GetDirectoryName(appender.File);
            }
        }
    }
}
