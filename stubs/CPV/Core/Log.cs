// Stand-in for the CPV framework's log contract (Obletra.CPV.Core.Log.Interf): the interfaces a
// host implements to receive the framework's log calls.
using System;
using System.Collections.Generic;

namespace Obletra.CPV.Core.Log.Interf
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
        public object MessageParams { get; set; }
    }

    public class LogCallbackItemEventArgs : EventArgs
    {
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

        void Trace(string message)
        {
            Log(new LogEntry { Level = Level.Trace, Message = message });
        }

        void Error(string message)
        {
            Log(new LogEntry { Level = Level.Error, Message = message });
        }

        void Warn(string message, Exception exception)
        {
            Log(new LogEntry { Level = Level.Warn, Message = message, Exception = exception });
        }
    }

    public interface ILogManager
    {
        event EventHandler<LogCallbackItemEventArgs> LogEntryWritten;
        void AddNamedValue(string name, object value);
        ILog CloneLogger(ILog logger);
        void Flush();
        ILog GetLogger(string name);
        void Init(string file, string appName = null);
    }
}
