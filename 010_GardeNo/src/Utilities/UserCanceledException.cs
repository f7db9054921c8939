/*
 * Exception signalling that a user canceled an operation; it adds no data of its own and supports
 * serialization through the base Exception.
 */
using System;
using System.Runtime.Serialization;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Exception type thrown when an user canceled an operation.
    /// </summary>
    [Serializable]
    public class UserCanceledException : Exception
    {
        /// <summary>
        /// Creates a new instance of the exception type.
        /// </summary>
        /// <param name="message">The message of the exception.</param>
        public UserCanceledException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates a new instance of the exception type.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Serialization context.</param>
        protected UserCanceledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The serialization runtime calls this constructor to rebuild the exception; by this
            // point the base constructor has already read the stored message and other state.
            ArgumentChecker.CheckNotNull(info, "info");
        }

        /// <summary>
        /// Gets the object data for the serialization.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Serialization context.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // No extra fields exist, so Exception writes everything.
            base.GetObjectData(info, context);
        }
    }
}
