/*
 * Carries a server-side exception across a WCF fault as its type name, its ToString text and, when
 * possible, a binary-serialized copy. On the receiving side, reading Exception lazily deserializes
 * that copy under a binder limited to exception types. If that fails, it falls back to a
 * ServerException built from the name and text. ServerException and ThrowServerException always
 * use the text form.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using GardeNo.Utilities;

namespace GardeNo.Net
{
    [DataContract]
    public class ExceptionFault : IExtensibleDataObject
    {
        /// <summary>
        /// Holds members unknown to this contract so they survive a data-contract round trip.
        /// </summary>
        private ExtensionDataObject extensionDataObjectValue = null;

        [DataMember]
        private string exceptionTypeName = null;

        [DataMember]
        private string exceptionToString = null;

        /// <summary>
        /// This field is not a data member, so it is null after deserialization, and the
        /// constructor leaves it null too; Exception therefore rebuilds from the stored bytes even
        /// on the sending side.
        /// </summary>
        private Exception exception = null;

        [DataMember]
        private byte[] exceptionSerialized = null;

        public ExceptionFault(Exception exception)
        {
            ArgumentChecker.CheckNotNull(exception, "exception");
            this.exceptionTypeName = exception.GetType().FullName;
            this.exceptionToString = exception.ToString();
            // An exception that cannot be binary-serialized leaves only the name and text, which
            // RebuildException then uses.
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(memoryStream, exception);
                this.exceptionSerialized = memoryStream.ToArray();
            }
            catch (Exception)
            {
                this.exceptionSerialized = null;
            }
        }

        private sealed class ExceptionTypeBinder : SerializationBinder
        {
            /// <summary>
            /// Accepts only types assignable to Exception and the two named runtime types that
            /// appear inside serialized exception graphs. Any other type, or a name that cannot be
            /// resolved, throws, and RebuildException turns that into the text fallback.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null && (typeof(Exception).IsAssignableFrom(type)
                    || type.FullName == "System.Collections.ListDictionaryInternal"
                    || type.FullName == "System.Runtime.Serialization.SafeSerializationManager"))
                {
                    return type;
                }
                throw new SerializationException("Type not permitted: " + typeName);
            }
        }

        private void RebuildException()
        {
            if (exception == null && exceptionSerialized != null)
            {
                try
                {
                    MemoryStream memoryStream = new MemoryStream(exceptionSerialized);
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    binaryFormatter.Binder = new ExceptionTypeBinder();
                    exception = (Exception)binaryFormatter.Deserialize(memoryStream);
                }
                catch (Exception)
                {
                    exception = new ServerException(exceptionTypeName, exceptionToString);
                    exceptionSerialized = null;
                }
            }
            else if (exception == null)
            {
                // The exception could not be serialized when the fault was built, so only its text is left.
                exception = new ServerException(exceptionTypeName, exceptionToString);
            }
        }

        public ExtensionDataObject ExtensionData
        {
            set { this.extensionDataObjectValue = value; }
            get { return this.extensionDataObjectValue; }
        }



        public Exception Exception
        {
            get
            {
                if (this.exception == null)
                {
                    RebuildException();
                }
                return exception;
            }
        }

        public ServerException ServerException
        {
            // Builds a new ServerException on each read, whether or not the binary copy could be
            // restored.
            get { return new ServerException(exceptionTypeName, exceptionToString); }
        }

        public void Rethrow()
        {
            throw this.Exception;
        }

        public void ThrowServerException()
        {
            throw this.ServerException;
        }
    }
}
