// Stand-in for the host program's log library XCore.Logging. It writes one formatted line per
// entry at or above Threshold to Writer (standard error unless the host sets another), with the
// named values; the one-shot values are cleared after each entry.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace XCore.Logging
{
    public enum Level
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public class LogEntry
    {
        public Exception Exception { get; set; }
        public Level Level { get; set; }
        public string Message { get; set; }
        public object[] MessageParams { get; set; }
    }

    public interface ILog
    {
        string Name { get; }
        bool IsTraceEnabled { get; }
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }
        string Key { get; set; }
        IDictionary<object, object> NamedValues { get; }
        IDictionary<object, object> OneShotValues { get; }
        void Log(LogEntry entry);
    }

    public static class LogManager
    {
        #region Properties
        /// <summary>
        ///     Lowest level that is written.
        /// </summary>
        public static Level Threshold { get; set; } = Level.Info;

        /// <summary>
        ///     Where the lines go.
        /// </summary>
        public static TextWriter Writer { get; set; } = Console.Error;
        #endregion Properties

        #region Members
        public static ILog GetLogger(string name)
        {
            return _loggers.GetOrAdd(name, n => new Logger(n));
        }

        /// <summary>
        ///     Adds a value that is written with every entry of every logger.
        /// </summary>
        public static void AddNamedValue(string name, object value)
        {
            _namedValues[name] = value;
        }
        #endregion Members

        #region Fields
        private static readonly ConcurrentDictionary<string, ILog> _loggers = new ConcurrentDictionary<string, ILog>();
        private static readonly ConcurrentDictionary<object, object> _namedValues = new ConcurrentDictionary<object, object>();
        #endregion Fields

        #region Inner class - Logger
        private class Logger : ILog
        {
            public Logger(string name)
            {
                Name = name;
            }

            public string Name { get; }
            public bool IsTraceEnabled => Threshold <= Level.Trace;
            public bool IsDebugEnabled => Threshold <= Level.Debug;
            public bool IsInfoEnabled => Threshold <= Level.Info;
            public bool IsWarnEnabled => Threshold <= Level.Warn;
            public bool IsErrorEnabled => Threshold <= Level.Error;
            public bool IsFatalEnabled => Threshold <= Level.Fatal;
            public string Key { get; set; }
            public IDictionary<object, object> NamedValues { get; } = new ConcurrentDictionary<object, object>();
            public IDictionary<object, object> OneShotValues { get; } = new ConcurrentDictionary<object, object>();

            public void Log(LogEntry entry)
            {
                if (entry.Level >= Threshold)
                {
                    string message = entry.MessageParams != null && entry.MessageParams.Length > 0
                        ? string.Format(CultureInfo.InvariantCulture, entry.Message, entry.MessageParams)
                        : entry.Message;
                    IEnumerable<string> values = _namedValues.Concat(NamedValues).Concat(OneShotValues).Select(v => v.Key + "=" + v.Value);
                    string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}{3}] {4}", DateTime.Now, entry.Level.ToString().ToUpperInvariant(), Name, Key == null ? "" : "/" + Key, message);
                    if (values.Any())
                    {
                        line += " {" + string.Join(", ", values) + "}";
                    }
                    if (entry.Exception != null)
                    {
                        line += " | " + entry.Exception.GetType().FullName + ": " + entry.Exception.Message;
                    }

                    TextWriter writer = Writer;
                    lock (writer)
                    {
                        writer.WriteLine(line);
                    }
                }
                OneShotValues.Clear();
            }
        }
        #endregion Inner class - Logger
    }
}
