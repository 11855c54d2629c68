using System;
using System.Collections.Generic;

namespace XComCPV
{
    /// <summary>
    ///     Adapter to map XComLogging to <see cref="ILog" />
    /// </summary>
    public class LogAdapter : Obletra.CPV.Core.Log.Interf.ILog
    {

        #region Properties
        /// <summary>
        ///     The name of the logger.
        /// </summary>
        public string Name
        {
            get { return _logger.Name; }
        }

        /// <summary>
        ///     Whether logging at <see cref="Level.Trace" /> is enabled.
        /// </summary>
        public bool IsTraceEnabled
        {
            get { return _logger.IsTraceEnabled; }
        }

        /// <summary>
        ///     Whether logging at <see cref="Level.Debug" /> is enabled.
        /// </summary>
        public bool IsDebugEnabled
        {
            get { return _logger.IsDebugEnabled; }
        }

        /// <summary>
        ///     Whether logging at <see cref="Level.Info" /> is enabled.
        /// </summary>
        public bool IsInfoEnabled
        {
            get { return _logger.IsInfoEnabled; }
        }

        /// <summary>
        ///     Whether logging at <see cref="Level.Warn" /> is enabled.
        /// </summary>
        public bool IsWarnEnabled
        {
            get { return _logger.IsWarnEnabled; }
        }

        /// <summary>
        ///     Whether logging at <see cref="Level.Error" /> is enabled.
        /// </summary>
        public bool IsErrorEnabled
        {
            get { return _logger.IsErrorEnabled; }
        }

        /// <summary>
        ///     Whether logging at <see cref="Level.Fatal" /> is enabled.
        /// </summary>
        public bool IsFatalEnabled
        {
            get { return _logger.IsFatalEnabled; }
        }

        /// <summary>
        ///     Some optional key for this logger.
        /// </summary>
        /// <remarks>
        ///     This allows filtering by key, e.g. with the <see cref="LogViewer" />.
        /// </remarks>
        /// <remarks>
        ///     If the key is <c>null</c> then filtering is disabled for this logger.
        /// </remarks>
        public string Key
        {
            get { return _logger.Key; }
            // The wrapped logger is static and shared, so a Key set through any LogAdapter applies
            // to all of them.
            set { _logger.Key = value; }
        }

        /// <summary>
        ///     Named values that are attached to every log entry.
        /// </summary>
        public IDictionary<object, object> NamedValues
        {
            get { return _logger.NamedValues; }
        }

        /// <summary>
        ///     Shortcut to <see cref="NamedValues" />.
        /// </summary>
        public IDictionary<object, object> OneShotValues
        {
            get { return _logger.OneShotValues; }
        }
        #endregion Properties

        #region Members
        /// <summary>
        ///     Logs a log entry.
        /// </summary>
        /// <param name="entry">The entry to log.</param>
        public void Log(Obletra.CPV.Core.Log.Interf.LogEntry entry)
        {
            // Level is mapped by enum member name, not by numeric value. A level name missing from
            // XCore.Logging.Level makes Enum.Parse throw. MessageParams must be an object[] or
            // null, or the cast throws.
            _logger.Log(new XCore.Logging.LogEntry()
            {
                Exception = entry.Exception,
                Level = (XCore.Logging.Level)Enum.Parse(typeof(XCore.Logging.Level), entry.Level.ToString()),
                Message = entry.Message,
                MessageParams = (object[])entry.MessageParams
            });
        }
        #endregion Members

        #region Fields
        /// <summary>
        /// One XCore logger named "XComCPV" backs every LogAdapter instance.
        /// </summary>
        private static readonly XCore.Logging.ILog _logger = XCore.Logging.LogManager.GetLogger("XComCPV");
        #endregion Fields
    }
}
