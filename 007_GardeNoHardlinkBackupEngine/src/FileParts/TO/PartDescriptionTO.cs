/*
 * Describes one part of a file as a record of a checksum, a length and an origin, serializable
 * both as a data contract and as an XML "part" element with the values as attributes. No property
 * has its own field: each getter and setter goes through the base class's GetPropertyValue and
 * SetPropertyValue, keyed by one of the static PropertyDefinition entries registered below.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

using GardeNo.Transfer;

namespace GardeNo.HardlinkBackup.Engine.FileParts.TO
{
    [DataContract]
    [XmlRoot(ElementName = "part")]
    public class PartDescriptionTO : AbstractDeepTO, System.IEquatable<PartDescriptionTO>
    {
        /// <summary>
        /// Serialized through the Origin property, and marked Serializable and DataContract so that
        /// both serialization paths can carry it; New is the value registered for ORIGIN_PROPERTY.
        /// </summary>
        [System.Serializable]
        [DataContract]
        public enum PartOrigin
        {
            New,
            Shared,
            Duplicate
        }

        #region properties

        /// <summary>
        /// Each definition is registered under the name of the property that reads it, with a value
        /// of that property's type: null for Checksum, 0L for Length and New for Origin.
        /// </summary>
        public static readonly PropertyDefinition CHECKSUM_PROPERTY =
            PropertyDefinition.
            Register<string, PartDescriptionTO>("Checksum", null);

        public static readonly PropertyDefinition LENGTH_PROPERTY =
            PropertyDefinition.
            Register<long, PartDescriptionTO>("Length", 0L);

        public static readonly PropertyDefinition ORIGIN_PROPERTY =
            PropertyDefinition.
            Register<PartOrigin, PartDescriptionTO>("Origin", PartOrigin.New);

        #endregion properties

        public PartDescriptionTO()
        {
        }


        [XmlAttribute("checksum")]
        [DataMember]
        public string Checksum
        {
            get
            {
                return base.GetPropertyValue<string>(PartDescriptionTO.CHECKSUM_PROPERTY);
            }
            set
            {
                base.SetPropertyValue(PartDescriptionTO.CHECKSUM_PROPERTY, value);
            }
        }

        [XmlAttribute("length")]
        [DataMember]
        public long Length
        {
            get
            {
                return base.GetPropertyValue<long>(PartDescriptionTO.LENGTH_PROPERTY);
            }
            set
            {
                base.SetPropertyValue(PartDescriptionTO.LENGTH_PROPERTY, value);
            }
        }

        /// <summary>
        /// Unlike "checksum" and "length", this XML attribute name is capitalized, so any change to
        /// it changes the XML format that is produced and read.
        /// </summary>
        [DataMember]
        [XmlAttribute("Origin")]
        public PartOrigin Origin
        {
            get
            {
                return base.GetPropertyValue<PartOrigin>(PartDescriptionTO.ORIGIN_PROPERTY);
            }
            set
            {
                base.SetPropertyValue(PartDescriptionTO.ORIGIN_PROPERTY, value);
            }
        }

        #region from IEquatable

        /// <summary>
        /// Equality is decided by the base class; the cast makes the call bind to Equals(object),
        /// so IEquatable comparisons give the same result as object equality.
        /// </summary>
        public bool Equals(PartDescriptionTO other)
        {
            return base.Equals((object)other);
        }

        #endregion from IEquatable

    }
}
