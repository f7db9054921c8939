namespace GardeNo.Utilities
{
    using System;
    using System.Runtime.Serialization;


    /// <summary>
    /// Exception for signalling illegal state of an object, for example
    /// after invocation of certain lock operations.
    /// </summary>
    [Serializable]
    public class IllegalStateException : Exception
    {
        /// <summary> 
        /// Erstellt eine IllegalStateException
        /// </summary> 
        public IllegalStateException(string message) : base(message) { }

        /// <summary>
        /// Needed for serialization and generic construction without a message.
        /// </summary>
        public IllegalStateException() { }

        /// <summary>
        /// With cause left at null this overload competes with the one-argument constructor; a call
        /// with only a message binds to the one-argument overload.
        /// </summary>
        public IllegalStateException(string message, Exception cause = null) : base(message, cause) { }

        /// <summary> 
        /// Erstellt eine IllegalStateException
        /// </summary> 
        protected IllegalStateException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        /// <summary>
        /// Adds no fields; the override only passes through to the base serialization.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context); 
        }
    }
}
