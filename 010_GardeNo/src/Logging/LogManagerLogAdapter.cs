using System;
using GardeNo.Utilities;

namespace GardeNo.Logging
{
    /// <summary>
    /// Log-Adapter that puts log-messages to <see cref="DefaultLogManager"/>.
    /// </summary>
    /// <seealso cref="GardeNo.Logging.ILogAdapter" />
    public class LogManagerLogAdapter : ILogAdapter, IDisposable
    {
        /// <summary>
        /// Default-Name for instances of <see cref="LogManagerLogAdapter"/>.
        /// </summary>
        public static readonly string DEFAULT_NAME = typeof(LogManagerLogAdapter).FullName;

        /// <summary>
        /// Name of the Log-Adapter.
        /// </summary>
        private readonly string myName;

        /// <summary>
        /// <see cref="DefaultLogManager"/> to put log-messages to.
        /// </summary>
        private readonly DefaultLogManager myLogManager;

        /// <summary>
        /// The default construcor.
        /// The name will be <see cref="DEFAULT_NAME"/>.
        /// </summary>
        public LogManagerLogAdapter(DefaultLogManager logManager)
            : this(DEFAULT_NAME, logManager)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="LogManagerLogAdapter"/>.
        /// </summary>
        public LogManagerLogAdapter(string name, DefaultLogManager logManager)
        {
            // Both arguments are mandatory, so Name and LogManager are never null after
            // construction.
            ArgumentChecker.CheckNotNull(logManager, "myLogManager");
            ArgumentChecker.CheckNotNull(name, "name");

            myName = name;
            myLogManager = logManager;
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Name of the Log-Adapter.
        /// </summary>
        public string Name
        {
            get { return myName; }
        }

        /// <summary>
        /// Log message.
        /// </summary>
        public void LogMessage(LogMessage logMessage)
        {
            myLogManager.Log(logMessage);
        }

        /// <summary>
        /// Flush log messages.
        /// </summary>
        public void Flush()
        {
            // Flushes the whole shared manager, including entries added through other adapters on
            // the same manager.
            myLogManager.Flush();
        }

        /// <summary>
        /// <see cref="ILogAdapter.LogManager"/>
        /// </summary>
        public DefaultLogManager LogManager
        {
            get { return myLogManager; }
        }
    }
}
