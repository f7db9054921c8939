/*
 * Serializes file attribute types with XmlSerializer and reads them back. The first test places
 * the attributes between a wrapper element and a following sibling. After deserializing, the
 * reader must stand on that sibling, so the attributes element is read to its end even without a
 * security descriptor. The second test round-trips a fully set FileAttributeData and requires
 * equality and equal hash codes.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using GardeNo.HardlinkBackup.Engine.IO;
using Xunit;
using FileAttributes = GardeNo.IO.FileInfo.FileAttributes;

namespace GardeNo.Tests.IO
{
    /// <summary>File attributes written and read back as XML, the way a shredded file record stores them.</summary>
    public class FileAttributesXmlTests
    {
        [Fact]
        public void AttributesWithoutSecurityDescriptorAreReadPast()
        {
            // The cast selects the constructor overload taking a string and passes no security
            // descriptor.
            var attributes = new FileAttributes(System.IO.FileAttributes.Archive, DateTime.Now, DateTime.Now, DateTime.Now, (string)null);
            var text = new StringWriter();
            // Disposing the writer at the end of the block flushes the XML into the StringWriter
            // before it is read.
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                writer.WriteStartElement("record");
                new XmlSerializer(typeof(FileAttributes)).Serialize(writer, attributes);
                writer.WriteElementString("next", "x");
                writer.WriteEndElement();
            }

            using (XmlReader reader = XmlReader.Create(new StringReader(text.ToString())))
            {
                // MoveToContent skips the XML declaration, so ReadStartElement finds the wrapper
                // and leaves the reader at the attributes element.
                reader.MoveToContent();
                reader.ReadStartElement("record");
                var read = (FileAttributes)new XmlSerializer(typeof(FileAttributes)).Deserialize(reader);

                Assert.Equal(System.IO.FileAttributes.Archive, read.Attributes);
                Assert.True(reader.IsStartElement("next"));
            }
        }

        [Fact]
        public void AttributeDataReadBackEqualsTheWrittenOne()
        {
            var time = new DateTime(2024, 5, 1, 12, 0, 0);
            var written = new FileAttributeData { Attributes = System.IO.FileAttributes.Archive, CreationTime = time, ModificationTime = time, AccessTime = time, SecurityDescription = "O:BAG:BAD:(A;;FA;;;BA)" };
            var serializer = new XmlSerializer(typeof(FileAttributeData));
            var text = new StringWriter();
            serializer.Serialize(text, written);

            var read = (FileAttributeData)serializer.Deserialize(new StringReader(text.ToString()));
            Assert.Equal(written, read);
            // Equal objects must hash alike, or lookups in hash-based collections would miss them.
            Assert.Equal(written.GetHashCode(), read.GetHashCode());
        }
    }
}
