// Stand-in for the vendor framework's logger (Torritix.Asimov.Logger and its Appender, Filter and
// Layout parts). It hands everything on to log4net.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using log4net.Repository;
using Torritix.Asimov.Logger.Appender;

namespace Torritix.Asimov.Logger
{
    public interface ILog : log4net.ILog
    {
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public class LoggingEvent
    {
        internal LoggingEvent(log4net.Core.LoggingEvent loggingEvent)
        {
            Timestamp = loggingEvent.TimeStamp;
            LoggerName = loggingEvent.LoggerName;
            Message = loggingEvent.RenderedMessage;
            Level = LogLevels.From(loggingEvent.Level);
            ExceptionObject = loggingEvent.ExceptionObject;
        }

        public DateTime Timestamp { get; }
        public string LoggerName { get; }
        public string Message { get; }
        public LogLevel Level { get; }
        public Exception ExceptionObject { get; }
    }

    public static class LogManager
    {
        /// <summary>
        /// Logs through the log4net repository of the type's own assembly.
        /// </summary>
        public static ILog GetLogger(Type type)
        {
            return new Log(log4net.LogManager.GetLogger(type.Assembly, type).Logger);
        }

        /// <summary>
        /// Sets up the assembly's log4net repository anew, with this one appender.
        /// </summary>
        public static void Configure(Assembly assembly, RollingFileAppender appender)
        {
            ILoggerRepository repository = log4net.LogManager.GetRepository(assembly);
            repository.ResetConfiguration();
            appender.ActivateOptions();
            BasicConfigurator.Configure(repository, appender);
        }

        private class Log : LogImpl, ILog
        {
            public Log(ILogger logger) : base(logger)
            {
            }
        }
    }

    internal static class LogLevels
    {
        private static readonly Level[] _Levels = { Level.Debug, Level.Info, Level.Warn, Level.Error, Level.Fatal };

        internal static Level To(LogLevel logLevel)
        {
            return _Levels[(int)logLevel];
        }

        internal static LogLevel From(Level level)
        {
            return (LogLevel)Math.Max(0, Array.FindLastIndex(_Levels, l => level >= l));
        }
    }
}

namespace Torritix.Asimov.Logger.Appender
{
    public class FileAppender : log4net.Appender.FileAppender
    {
    }

    /// <summary>
    /// Rolls the file over by size, keeping MaxFileCount numbered backups.
    /// </summary>
    public class RollingFileAppender : log4net.Appender.RollingFileAppender
    {
        public RollingFileAppender()
        {
            RollingStyle = RollingMode.Size;
        }

        public int MaxFileCount
        {
            get { return MaxSizeRollBackups; }
            set { MaxSizeRollBackups = value; }
        }

        public List<IFilter> FilterList { get; } = new List<IFilter>();

        public override void ActivateOptions()
        {
            ClearFilters();
            FilterList.ForEach(AddFilter);
            base.ActivateOptions();
        }
    }
}

namespace Torritix.Asimov.Logger.Layout
{
    /// <summary>
    /// Writes each event as the pattern function formats it, one event a line.
    /// </summary>
    public class PatternLayout : LayoutSkeleton
    {
        private readonly Func<LoggingEvent, string> _Pattern;

        public PatternLayout(Func<LoggingEvent, string> pattern)
        {
            _Pattern = pattern;
        }

        public override void ActivateOptions()
        {
        }

        public override void Format(TextWriter writer, log4net.Core.LoggingEvent loggingEvent)
        {
            writer.WriteLine(_Pattern(new LoggingEvent(loggingEvent)));
        }
    }
}

namespace Torritix.Asimov.Logger.Filter
{
    /// <summary>
    /// Passes the events from LogLevelMin through LogLevelMax.
    /// </summary>
    public class LevelRangeFilter : log4net.Filter.LevelRangeFilter
    {
        public LogLevel LogLevelMin
        {
            set { LevelMin = LogLevels.To(value); }
        }

        public LogLevel LogLevelMax
        {
            set { LevelMax = LogLevels.To(value); }
        }
    }
}
