using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace GardeNo.Transfer
{
    /// <summary>Ancestor for all business Exceptions</summary>
    [Serializable]
    public abstract class AbstractBusinessException : Exception
    {
        /// <summary>Default Ctor</summary>
        protected AbstractBusinessException()
        {
        }

        /// <summary>Ctor with a message</summary>
        protected AbstractBusinessException(string message) : base(message)
        {
        }

        /// <summary>Ctor with a message and inner exception</summary>
        protected AbstractBusinessException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>Protected ctor from <see cref="ISerializable">ISerializable</see></summary>
        protected AbstractBusinessException(SerializationInfo info, StreamingContext context): base(info, context)
        {
        }

        /// <summary>Data attached to exception</summary>
        [IgnoreDataMember, XmlIgnore]
        public override IDictionary Data
        {
            get
            {
                return base.Data;
            }
        }
    }
}
