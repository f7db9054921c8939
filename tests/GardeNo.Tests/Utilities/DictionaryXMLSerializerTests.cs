/*
 * Writes a dictionary with a null value inside a wrapper element, reads it back into an empty
 * dictionary, and checks that the null and the normal value both come back.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GardeNo.Utilities.Serialization;
using Xunit;

namespace GardeNo.Tests.Utilities
{
    /// <summary>A dictionary written as XML and read back.</summary>
    public class DictionaryXMLSerializerTests
    {
        [Fact]
        public void ANullValueIsWrittenAndReadBackAsNull()
        {
            var text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                // The wrapper element gives the reader one root, and MoveToContent below places
                // the reader on it before ReadXml.
                writer.WriteStartElement("map");
                new DictionaryXMLSerializer<string, string>(new Dictionary<string, string> { { "a", null }, { "b", "x" } }).WriteXml(writer);
                writer.WriteEndElement();
            }

            var read = new Dictionary<string, string>();
            using (XmlReader reader = XmlReader.Create(new StringReader(text.ToString())))
            {
                reader.MoveToContent();
                new DictionaryXMLSerializer<string, string>(read).ReadXml(reader);
            }
            // The key "a" is present again, and its value is null rather than an empty string.
            Assert.Null(read["a"]);
            Assert.Equal("x", read["b"]);
        }
    }
}
