/*
 * Names the XML attributes for the attribute flags and the creation, modification and access
 * times, and the element that holds the security descriptor.
 */
namespace GardeNo.IO.FileInfo
{
    /// <summary>XML names of <see cref="FileAttributes" />.</summary>
    public partial class FileAttributes
    {
        private const string ATTR_ATTRIBUTES = "attributes";
        private const string ATTR_CREATIONTIME = "creationTime";
        private const string ATTR_MODIFICATIONTIME = "modificationTime";
        private const string ATTR_ACCESSTIME = "accessTime";
        private const string ELEM_SECURITYDESCRIPTOR = "securityDescriptor";
    }
}
