/*
 * Lets XmlSerializer write and read a value whose declared type is abstract, by recording the
 * value's runtime type next to its content. WriteXml puts the assembly-qualified runtime type name
 * into a Type attribute of the wrapper element and serializes the value as a child element with an
 * XmlSerializer for that type. ReadXml resolves the attribute back to a type, checks it against
 * TAbstractType and deserializes the child with a serializer for that type. The implicit
 * conversions allow assignment between TAbstractType and the wrapper in both directions, with null
 * mapped to null.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace GardeNo.Utilities.Serialization
{
    /// <summary>
    /// GardeNo XML object serializer for serializing an object of an abstract type.<br/>
	/// Implicitly converts an abstract type object into an <code>AbstractObjectXMLSerializer</code> instance and back.<br/>
	/// If the abstract type object is <code>null</code>, a <code>null</code> instance of <code>AbstractObjectXMLSerializer</code> is constructed and vice versa.
    /// </summary>
    /// <typeparam name="TAbstractType">The abstract type to serialize, e. g. an interface or a base class.</typeparam>
    public class AbstractObjectXMLSerializer<TAbstractType> : IXmlSerializable
    {
        /// <summary>
        /// Holds the wrapped value; ReadXml replaces it through Data.
        /// </summary>
        private TAbstractType data;

        /// <summary>
        /// The only parameterless constructor; it leaves data at its default until ReadXml sets it.
        /// </summary>
        private AbstractObjectXMLSerializer() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GardeNo.Utilities.Serialization.AbstractObjectXMLSerializer`1"/> class.
        /// </summary>
        /// <param name="data">Data object. Must not be null.</param>
        public AbstractObjectXMLSerializer(TAbstractType data) {
            this.data = data;
        }

        #region Implicit conversion

        /// <summary>
        /// Performs an implicit conversion from <see cref="GardeNo.Utilities.Serialization.AbstractObjectXMLSerializer`1"/> to <see cref="TAbstractType"/>.<br/>
        /// </summary>
        /// <param name="o">The abstract object serializer instance. Can be <code>null</code>.</param>
        /// <returns>The result of the operation.<br/>
		/// If the specified <code>o</code> is <code>null</code>, the result is <code>null</code>.</returns>
        public static implicit operator TAbstractType(AbstractObjectXMLSerializer<TAbstractType> o) {
            return o == null ? default(TAbstractType) : o.Data;
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="TAbstractType"/> to <see cref="GardeNo.Utilities.Serialization.AbstractObjectXMLSerializer`1"/>.<br/>
        /// </summary>
        /// <param name="o">Abstract type object. Can be <code>null</code>.</param>
        /// <returns>The result of the conversion.<br/>
		/// If the specified <code>o</code> is <code>null</code>, the result is <code>null</code>.</returns>
        public static implicit operator AbstractObjectXMLSerializer<TAbstractType>(TAbstractType o) {
            // Null stays null instead of becoming a wrapper around null, which WriteXml could not
            // handle, because it reads the value's runtime type.
            return o == null ? null : new AbstractObjectXMLSerializer<TAbstractType>(o);
        }

        #endregion

        /// <summary>
        /// The XML serializable data object. Never null.
        /// </summary>
        public TAbstractType Data {
            get {
                return data;
            }
            set {
                data = value;
            }
        }

        #region IXmlSerializable implementation

        XmlSchema IXmlSerializable.GetSchema ()  {
            return null;
        }

        void IXmlSerializable.ReadXml (XmlReader reader) { 
            var name = reader.GetAttribute ("Type");
            var abstractType = typeof (TAbstractType);
            if (name == null) {
                throw new ArgumentNullException ("Deserialization of " + abstractType.Name + " failed, because type of serialized data could not be read.");
            }
            // Type.GetType with an assembly-qualified name can load the named assembly; it returns
            // null when the type cannot be found.
            var concreteType = Type.GetType (name);
            if (concreteType == null) {
                throw new InvalidCastException ("Deserialization of " + abstractType.Name + " failed, because type of serialized data does not exist.");
            }
            // The accepted types are TAbstractType itself and types derived from it or implementing it;
            // IsAssignableFrom follows both the base-class chain and the implemented interfaces.
            if (concreteType != abstractType && !abstractType.IsAssignableFrom (concreteType)) {
                throw new InvalidCastException ("Deserialization of " + abstractType.Name + " failed, because deserialized type " +
                    concreteType.Name + " is not of, or is not a subclass of, the expected type.");
            }
            // The wrapper's start tag is consumed first so that the XmlSerializer sees the inner
            // element, and the end tag is consumed afterwards so that the reader is left after
            // this wrapper for the surrounding deserializer.
            reader.ReadStartElement ();
            Data = (TAbstractType)new XmlSerializer (concreteType).Deserialize (reader);
            reader.ReadEndElement ();
        }

        void IXmlSerializable.WriteXml (XmlWriter writer) {
            var valueType = data.GetType ();
            // The attribute must be written before any child content, because XmlWriter accepts
            // attributes only while the start tag is still open.
            writer.WriteAttributeString ("Type", valueType.AssemblyQualifiedName);
            new XmlSerializer (valueType).Serialize (writer, data);
        }

        #endregion
    }
}
