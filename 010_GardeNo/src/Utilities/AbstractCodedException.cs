namespace GardeNo.Utilities
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A base class for exceptions with error numbers.
    /// </summary>
    [Serializable]
    public abstract class AbstractCodedException : Exception, ICodedException
    {
        private readonly string _errorCode;

        /// <summary>.
        /// Initialize an instance of the AbstractCodedException type.
        /// </summary>
        /// <param name="errorCode">The error code associated with the exception</param>
        /// <param name="message">The message describing the cause of the exception</param>
        protected AbstractCodedException(string errorCode, string message) : base(message)
        {
            ArgumentChecker.CheckNotNull(errorCode, nameof(errorCode));

            _errorCode = errorCode;
        }

        /// <summary>.
        /// Initialize an instance of the AbstractCodedException type.
        /// </summary>
        /// <param name="errorCode">The error code associated with the exception</param>
        /// <param name="message">The message describing the cause of the exception</param>
        /// <param name="innerException">The exception causing this exception</param>
        protected AbstractCodedException(string errorCode, string message, Exception innerException) : base(message, innerException)
        {
            ArgumentChecker.CheckNotNull(errorCode, nameof(errorCode));

            _errorCode = errorCode;
        }

        /// <summary>.
        /// Initialize an instance of the AbstractCodedException type.
        /// </summary>
        /// <param name="info">The serialization info</param>
        /// <param name="context">The serialization context</param>
        protected AbstractCodedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ArgumentChecker.CheckNotNull(info, nameof(info));

            _errorCode = info.GetString("ErrorCode");
        }

        /// <summary>
        /// Represents a set of methods for serializing and deserializing objects.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"></see> object that holds the serialized object data.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"></see> structure that contains the source and destination of the serialized stream associated with the object.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("ErrorCode", ErrorCode);
        }

        /// <summary>
        /// Gets a unique identifier for the error.
        /// </summary>
        public string Id => GetType().Name + "/" + ErrorCode;

        /// <summary>
        /// Gets the error code associated with the exception.
        /// </summary>
        public string ErrorCode => _errorCode;
    }
}
