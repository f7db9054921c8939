/*
 * Wraps XmlSerializer to turn objects into XML text or stream content and back. Each call builds a
 * serializer for the generic type argument, so the static type T, not the runtime type, decides
 * the XML layout. The stream methods default to UTF-8 and dispose the reader or writer they wrap
 * around the caller's stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Serialization utility methods.
    /// </summary>
    public static class XmlSerializationHelper
    {
        /// <summary>
        /// Serializes my type to a string.
        /// </summary>
        /// <typeparam name="T">The type that should be serialized.</typeparam>
        /// <param name="serializableObject">The object to serialize.</param>
        /// <returns>The serialized string.</returns>
        public static String SerializeToString<T>(T serializableObject)
        {
            ArgumentChecker.CheckNotNull(serializableObject, "serializableObject");

            // Built for typeof(T): an object whose runtime type derives from T is accepted only if
            // T lists that type with XmlInclude; otherwise Serialize throws
            // InvalidOperationException.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            StringBuilder sb = new StringBuilder();
            // A StringWriter reports UTF-16 as its encoding, so the XML declaration in the
            // returned string names utf-16, whatever encoding the text is later saved in.
            using (TextWriter textWriter = new StringWriter(sb))
            {
                xmlSerializer.Serialize(textWriter, serializableObject);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Deserializes my type from a string.
        /// </summary>
        /// <typeparam name="T">The type that should be serialized.</typeparam>
        /// <param name="xmlString">The string to deserialize from.</param>
        /// <returns>The deserialized object.</returns>
        public static T DeserializeFromString<T>(String xmlString)
        {
            ArgumentChecker.CheckNotNull(xmlString, "xmlString");

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            using (TextReader sr = new StringReader(xmlString))
                return (T)xmlSerializer.Deserialize(sr);
        }

        /// <summary>
        /// Serializes an object to a stream.
        /// </summary>
        /// <typeparam name="T">The type that should be serialized.</typeparam>
        /// <param name="serializableObject">The object to serialize.</param>
        /// <param name="stream">The stream to write to.</param>
        /// <param name="encoding">The encoding to use, default is UTF-8.</param>
        public static void SerializeToStream<T>(T serializableObject, Stream stream, Encoding encoding = null)
        {
            ArgumentChecker.CheckNotNull(serializableObject, "serializableObject");

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            // Disposing the StreamWriter also closes the caller's stream, so that stream cannot be
            // written to or rewound afterwards.
            using (TextWriter textWriter = new StreamWriter(stream, encoding==null ? Encoding.UTF8 : encoding))
            {
                xmlSerializer.Serialize(textWriter, serializableObject);
            }
        }

        /// <summary>
        /// Deserializes an object from a stream.
        /// </summary>
        /// <typeparam name="T">The type that should be serialized.</typeparam>
        /// <param name="stream">The stream to read from.</param>
        /// <param name="encoding">The encoding to use, default is UTF-8.</param>
        /// <returns>The deserialized object.</returns>
        public static T DeserializeFromStream<T>(Stream stream, Encoding encoding = null)
        {
            ArgumentChecker.CheckNotNull(stream, "stream");

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            // The reader detects a byte order mark and prefers it over the given encoding;
            // disposing the reader closes the caller's stream as well.
            using (TextReader sr = new StreamReader(stream, encoding==null ? Encoding.UTF8 : encoding))
                return (T)xmlSerializer.Deserialize(sr);
        }

        /// <summary>
        /// Gets the root element name for an object if any.
        /// </summary>
        /// <param name="obj">The object to get the root element name for.</param>
        /// <returns>The name of the root element or null if none is assigned.</returns>
        public static String GetXmlRootElementName(Object obj)
        {
            // Looks for XmlRootAttribute on the object's runtime type, inherited attributes
            // included, and returns null when there is none.
            return ((XmlRootAttribute)obj.GetType().GetCustomAttributes(typeof(XmlRootAttribute), true).FirstOrDefault())?.ElementName;
        }
    }
}
