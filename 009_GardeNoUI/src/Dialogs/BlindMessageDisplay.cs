using GardeNo.Logging;

namespace GardeNo.UI.Dialogs
{
    /// <summary>
    /// Represents an <see cref="IMessageDisplay"/> that logs or discards incoming messages.
    /// </summary>
    public class BlindMessageDisplay : IMessageDisplay
    {
        #region Private fields

        private bool _log;

        #endregion

        #region Constructors and fields

        /// <summary>
        /// Only the two shared instances exist, since the constructor is private.
        /// </summary>
        private BlindMessageDisplay(bool log)
        {
            this.Log = log;
        }

        /// <summary>
        /// Represents an instance that discards all messages.
        /// </summary>
        public static readonly BlindMessageDisplay DO_NOTHING = new BlindMessageDisplay(false);

        /// <summary>
        /// Represents an instance that logs all messages by using <see cref="Logger"/>.
        /// </summary>
        public static readonly BlindMessageDisplay LOG = new BlindMessageDisplay(true);

        #endregion

        #region Properties
                
        /// <summary>
        /// Gets whether messages shall be logged or not.
        /// The value is controlled via a private setter.
        /// </summary>
        public bool Log
        {
            get { return _log; }
            private set { _log = value; }
        }

        #endregion

        #region IMessageDisplay implementation

        /// <inheritdoc />
        public void ShowMessage(string message, double progress)
        {
            // Progress is ignored; only the text is logged, at Info level.
            if (Log)
                Logger.Info(message);
        }

        /// <inheritdoc />
        public void ShowProgress(double progress)
        {
            // Nothing to do!
        }

        /// <inheritdoc />
        public void ClearMessage()
        {
            // Nothing to do!
        }

        #endregion
    }
}
