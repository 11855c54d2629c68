using System;

namespace XComCPV
{
    /// <summary>
    /// Every request returns the same single LogAdapter, and logger names are ignored. This class
    /// never raises LogEntryWritten, and Flush and Init do nothing.
    /// </summary>
    public class LogManagerAdapter : Obletra.CPV.Core.Log.Interf.ILogManager
    {
        #region Events
        /// <summary>
        ///     This event is raised when a log entry has been processed.
        /// </summary>
        public event EventHandler<Obletra.CPV.Core.Log.Interf.LogCallbackItemEventArgs> LogEntryWritten;
        #endregion Events

        #region Members
        /// <summary>
        ///     Adds a named value.
        /// </summary>
        /// <param name="name">Name of the value.</param>
        /// <param name="value">Value.</param>
        /// <remarks>
        ///     Can be used for e.g. the username or an id specific for the current operation or application.
        /// </remarks>
        public void AddNamedValue(string name, object value)
        {
            // The value is registered in XCore's LogManager, so it applies globally, not just to
            // one logger.
            XCore.Logging.LogManager.AddNamedValue(name, value);
        }

        /// <summary>
        ///     Clones the logger.
        /// </summary>
        /// <param name="logger">The logger to clone.</param>
        /// <returns>
        ///     A clone of <paramref name="logger" />.
        /// </returns>
        /// <remarks>
        ///     Used for using <see cref="ILogger.OneShotValues" />.
        /// </remarks>
        public Obletra.CPV.Core.Log.Interf.ILog CloneLogger(Obletra.CPV.Core.Log.Interf.ILog logger)
        {
            // Returns the shared adapter, not a copy, so OneShotValues set on the result affect
            // every user of the logger.
            return _logger;
        }

        /// <summary>
        ///     Flush all logger.
        /// </summary>
        public void Flush()
        {
        }
        /// <summary>
        ///     Gets a logger with the given name.
        /// </summary>
        /// <param name="name">The name of the logger.</param>
        /// <returns>A logger.</returns>
        /// <remarks>
        ///     Usually you want to call this to retrieve the logger.
        /// </remarks>
        public Obletra.CPV.Core.Log.Interf.ILog GetLogger(string name)
        {
            return _logger;
        }

        /// <summary>
        ///     Initialize this instance of <see cref="LogManager" />.
        /// </summary>
        /// <param name="file">NOT USED!</param>
        public void Init(string file, string appName = null)
        {
        }
        #endregion Members

        #region Fields
        private static readonly LogAdapter _logger = new LogAdapter();
        #endregion Fields
    }
}
