/*
 * Writes a Dictionary to XML and reads it back through IXmlSerializable, so a dictionary can be
 * part of a class that XmlSerializer handles. Each entry becomes an Item element whose KeyType and
 * valueType attributes hold the assembly-qualified runtime types of the key and the value. These
 * are followed by the key and the value, each serialized with an XmlSerializer for its type.
 * Reading resolves both attributes with ReadType, which accepts only TK or TP and the types
 * derived from or implementing them, and adds each deserialized pair to the wrapped dictionary.
 * The implicit conversions wrap a dictionary and unwrap it again without copying it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace GardeNo.Utilities.Serialization
{
    /// <summary>
    /// A serializer class used for serializing dictionaries to and from XML files.
    /// </summary>
    /// <typeparam name="TK">Type of the dictionary keys. Note: Key objects must be of an exact type, derived types are not supported.</typeparam>
    /// <typeparam name="TP">Type of the dictionary values. Note: Value objects must be of an exact, derived types are not supported.</typeparam>
    public class DictionaryXMLSerializer<TK, TP> : IXmlSerializable
    {
        /// <summary>
        /// This is the instance the caller passed in, not a copy, so the Clear and Add calls in
        /// ReadXml change the caller's dictionary too.
        /// </summary>
        private readonly Dictionary<TK, TP> map;

        /// <summary>
        /// Starts with an empty dictionary of its own, for an instance whose contents come only
        /// from ReadXml.
        /// </summary>
        private DictionaryXMLSerializer()
        {
            map = new Dictionary<TK, TP>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryXMLSerializer{TK, TP}"/> class.
        /// </summary>
        /// <param name="dictionary">
        /// The dictionary instance. Must not be <code>null</code>.
        /// </param>
        public DictionaryXMLSerializer(Dictionary<TK, TP> dictionary)
        {
            ArgumentChecker.CheckNotNull(dictionary, "dictionary");
            this.map = dictionary;
        }


        #region Implicit conversion

        /// <summary>
        /// Performs an implicit conversion from <see cref="GardeNo.Utilities.Serialization.DictionaryXMLSerializer`2"/> to <see cref="Dictionary&lt;TK,TP&gt;"/>.
        /// </summary>
        /// <returns>The result of the conversion.</returns>
        /// <param name="o">The serializer instance.</param>
        public static implicit operator Dictionary<TK, TP>(DictionaryXMLSerializer<TK, TP> o) {
            return o.Data;
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="Dictionary&lt;TK,TP&gt;"/> to <see cref="GardeNo.Utilities.Serialization.DictionaryXMLSerializer`2"/>.<br/>
        /// If the specified object is <code>null</code>, the result is <code>null</code>, too.
        /// </summary>
        /// <returns>The instance of the <code>DictionaryXMLSerializer</code> class.</returns>
        /// <param name="o">The <code>Dictionary[TK,TP]</code> to be converted.</param>
        public static implicit operator DictionaryXMLSerializer<TK, TP>(Dictionary<TK, TP> o) {
            return o == null ? null : new DictionaryXMLSerializer<TK, TP>(o);
        }
        #endregion

		/// <summary>
		/// The data object. Never null.
		/// </summary>
        [XmlIgnore]
        public Dictionary<TK, TP> Data {
            get { return map; }
        }

        #region IXmlSerializable implementation

        /// <summary>
        /// This method is reserved and should not be used.<br/>
        /// When implementing the IXmlSerializable interface, you 
        /// should return null (Nothing in Visual Basic) from this method, 
        /// and instead, if specifying a custom schema is required, apply the 
        /// <see cref="T:System.Xml.Serialization.XmlSchemaProviderAttribute"/> to the class.
        /// </summary>
        /// <returns>Always returns null.</returns>
        public XmlSchema GetSchema() {
            return null;
        }

        /// <summary>
        /// Deserialize a dictionary from its XML representation.
        /// </summary>
        /// <param name="reader">The <see cref="T:System.Xml.XmlReader"/> stream from which the object is deserialized.</param>
        /// <exception cref="InvalidCastException">
        /// One of the items serializer from the XML does not match 
        /// the type of the <typeparamref name="TK"/> where <c><see cref="TK"/>: Type</c> or 
        /// <typeparamref name="TP"/> where <c><see cref="TP"/>: Type</c>.
        /// </exception>
        public void ReadXml(XmlReader reader) {
            // Existing entries are removed first, so the dictionary ends up holding exactly the
            // entries that were read.
            map.Clear();
            // Consumes the wrapper's start tag; after that, every start element is read as an Item
            // until a node that is not a start element, such as the wrapper's end tag, comes next.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty) {
                return;
            }
            while (reader.IsStartElement()) {
                KeyValuePair<TK, TP> entry = ReadKeyValue(reader);
                // Dictionary.Add throws ArgumentException when the XML contains the same key
                // twice.
                map.Add(entry.Key, entry.Value);
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Serialize the contents of the specified dictionary to 
        /// a xml stream which can be used elsewhere to recreate the 
        /// contents of the same dictionary.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <exception cref="InvalidCastException">
        /// The keys of this dictionary are not of type <typeparamref name="TK"/> where <c><see cref="TK"/>: Type</c> or 
        /// the values are not of type <typeparamref name="TP"/> where <c><see cref="TP"/>: Type</c>.
        /// </exception>
        public void WriteXml(XmlWriter writer)  {
            // Entries are written in the dictionary's enumeration order; the outer element itself
            // is written by the calling serializer.
            foreach (var entry in map) {
                WriteKeyValue(entry.Key, entry.Value, writer);
            }
        }
        #endregion

		/// <summary>
		/// Writes key and value as XML to the specified writer.
		/// </summary>
		/// <param name="key">The key to write.</param>
		/// <param name="value">The value to write.</param>
		/// <param name="writer">The XML writer.</param>
		private void WriteKeyValue(TK key, TP value, XmlWriter writer) {
			writer.WriteStartElement ("Item");
			// The attribute names KeyType and valueType differ in case and must stay exactly as
			// they are, because ReadKeyValue reads them back by these names.
			writer.WriteAttributeString ("KeyType", key.GetType().AssemblyQualifiedName);
			Type valueType = value == null ? typeof(TP) : value.GetType();
			writer.WriteAttributeString ("valueType", valueType.AssemblyQualifiedName);
			// The runtime types are used, so a value of a class derived from TP is written with
			// its own members; the attributes above let the reader pick the same types. A null
			// value is written as a nil element of TP, which reads back as null.
			new XmlSerializer(key.GetType()).Serialize(writer, key);
			new XmlSerializer(valueType).Serialize(writer, value);
			writer.WriteEndElement ();
		}

		/// <summary>
		/// Reads an item as a key value pair from the specified XML reader.
		/// </summary>
		/// <returns>The key/value.</returns>
		/// <param name="reader">The XML docment to read.</param>
		private KeyValuePair<TK, TP> ReadKeyValue(XmlReader reader) {
			// The attributes are read while the reader is still on the Item start tag, before
			// ReadStartElement moves past it.
			var keyType = ReadType(reader, "KeyType", typeof(TK));
			var valueType = ReadType(reader, "valueType", typeof(TP));
			reader.ReadStartElement ();
			// The key element comes first and the value element second, in the same order as in
			// WriteKeyValue.
			TK key = (TK)new XmlSerializer(keyType).Deserialize(reader);
			TP value = (TP)new XmlSerializer(valueType).Deserialize(reader);
			reader.ReadEndElement ();
			return new KeyValuePair<TK, TP>(key, value);
		}		
		
		private Type ReadType (XmlReader reader, string propertyName, Type abstractType) {
			var name = reader.GetAttribute (propertyName);
			if (name == null) {
				throw new ArgumentNullException("Deserialization of " + abstractType.Name + " failed, because type of serialized data could not be read.");
			}
			var type = Type.GetType (name);
			if (type == null) {
				throw new InvalidCastException("Deserialization of " + abstractType.Name + " failed, because type of serialized data does not exist.");
			}
			// A type must be the expected type or one derived from or implementing it; an Item
			// whose valueType names an unrelated class fails with InvalidCastException before
			// anything is deserialized.
			if (!abstractType.IsAssignableFrom (type)) {
				throw new InvalidCastException("Deserialization of " + abstractType.Name + " failed, because deserialized type " +
					type.Name + " is not of, or is not a subclass of, the expected type.");
			}
			return type;
		}
    }
}
