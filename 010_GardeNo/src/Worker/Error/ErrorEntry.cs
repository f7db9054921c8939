/*
 * Records one worker error: its severity, the time it was created, an owner protocol and the
 * exception. The exception is also kept as BinaryFormatter bytes, its full type name and its
 * ToString text. The exception and owner fields are marked NonSerialized, so a serialized and
 * restored entry arrives without them. The Exception getter then rebuilds the exception from the
 * stored bytes. If that fails, or no bytes exist, it builds a ServerException from the type name
 * and text.
 */
namespace GardeNo.Worker.Error
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using GardeNo.Net;
    using GardeNo.Utilities;

    /// <summary>
    /// Stores information about a worker error.
    /// </summary>
    /// <seealso cref="ErrorProtocol"/>
    [Serializable]
    public class ErrorEntry
    {
        private readonly ErrorSeverity severity;

        /// <summary>
        /// Left out when the entry is serialized. After restoring it is null until the Exception
        /// getter first rebuilds it.
        /// </summary>
        [NonSerialized]
        private Exception exception;

        private readonly string exceptionTypeName;

        /// <summary>
        /// Stays null when the constructor could not serialize the exception, so the getter uses
        /// the ServerException fallback.
        /// </summary>
        private byte[] exceptionSerialized;

        private readonly string exceptionToString;

        private readonly DateTime timeOccurred;

        /// <summary>
        /// Not serialized, so a restored entry reports a null Owner until SetOwner is called again.
        /// </summary>
        [NonSerialized]
        private IErrorProtocol owner;

        /// <summary>
        /// Constructs and initializes an object instance
        /// </summary>
        internal ErrorEntry(ErrorSeverity severity, Exception exception, IErrorProtocol owner)
        {
            ArgumentChecker.CheckNotNull(exception, L10N.k1());

            this.exception = exception;
            this.severity = severity;
            this.timeOccurred = DateTime.Now;
            this.SetOwner(owner);
            this.exceptionTypeName = exception.GetType().FullName;
            this.exceptionToString = exception.ToString();

            // Any serialization error is swallowed, so entries can still be made for exceptions
            // that are not serializable; only the bytes are missing.
            try
            {
                MemoryStream m = new MemoryStream();
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(m, exception);
                this.exceptionSerialized = m.ToArray();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs only while exception is null. Once a value is assigned, from the bytes or as a
        /// fallback, later reads return that same object.
        /// </summary>
        private void deserializeException()
        {
            if (exception == null && exceptionSerialized != null)
            {
                try
                {
                    MemoryStream m = new MemoryStream(exceptionSerialized);
                    BinaryFormatter bf = new BinaryFormatter();
                    exception = (Exception)bf.Deserialize(m);
                }
                catch (Exception)
                {
                    // A ServerException built from the saved type name and ToString text replaces
                    // an exception that cannot be deserialized.
                    exception = new ServerException(exceptionTypeName, exceptionToString);
                    exceptionSerialized = null;
                }
            }
            else if (exception == null)
            {
                exception = new ServerException(exceptionTypeName, exceptionToString);
            }
        }

        /// <summary>
        /// The time of occurance.
        /// </summary>
        public DateTime TimeOccurred
        {
            get { return this.timeOccurred; }
        }

        /// <summary>
        /// The actual exception object.
        /// </summary>
        public Exception Exception
        {
            get
            {
                if (exception == null)
                {
                    deserializeException();
                }
                return exception;
            }
        }

        /// <summary>
        /// The <code>ToString()</code>-value of the error's exception.
        /// </summary>
        public string ExceptionAsString
        {
            get { return exceptionToString; }
        }

        /// <summary>
        /// The severity of the error.
        /// </summary>
        public ErrorSeverity Severity
        {
            get { return this.severity; }
        }

        /// <summary>
        /// The parent that has created the error.
        /// </summary>
        public IErrorProtocol Owner
        {
            get { return owner; }
        }

        /// <summary>
        /// Kept separate from the constructor because the owner field is not serialized and may
        /// need setting again.
        /// </summary>
        internal void SetOwner(IErrorProtocol owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Obtains a string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            return string.Format(L10N.k2(), this.GetType().Name, TimeOccurred,
                this.Severity == ErrorSeverity.Error ? L10N.k3() : this.Severity == ErrorSeverity.Fatal ? L10N.k4() : L10N.k5(),
                exceptionToString);
        }
    }
}
