/*
 * Records one error of a backup run: its severity, its time and the exception itself, which is
 * stored as a Base64 string of BinaryFormatter output so that it can travel as XML text and as a
 * data member. The Exception property converts between that string and a live object in both
 * directions and keeps the live object in a non-serialized cache. After an entry is deserialized,
 * the first read of Exception therefore rebuilds the object from the string. Message and
 * StackTrace read through Exception, while Date and Time format TimeOccurred for display.
 */
using GardeNo.Transfer;
using GardeNo.Worker.Error;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using GardeNo.Utilities.Serialization;
using System.Runtime.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    [Serializable]
    [DataContract]
    public class BackupErrorEntryTO : AbstractDeepTO, IEquatable<BackupErrorEntryTO>
    {
        /// <summary>
        /// Not serialized; the Exception getter fills it lazily and the setter assigns it directly.
        /// </summary>
        [NonSerialized]
        private Exception cachedException;

        /// <summary>
        /// Describes <see cref="Severity"/> property.
        /// </summary>
        public static readonly PropertyDefinition SEVERITY_PROPERTY = PropertyDefinition.Register<ErrorSeverity, BackupErrorEntryTO>("Severity");

        /// <summary>
        /// Describes <see cref="TimeOccurred"/> property.
        /// </summary>
        public static readonly PropertyDefinition TIME_OCCURRED_PROPERTY = PropertyDefinition.Register<DateTime, BackupErrorEntryTO>("TimeOccurred");

        /// <summary>
        /// Describes <see cref="ExceptionSerialized"/> property.
        /// </summary>
        public static readonly PropertyDefinition EXCEPTION_SERIALIZED_PROPERTY = PropertyDefinition.Register<string, BackupErrorEntryTO>("ExceptionSerialized");

        public BackupErrorEntryTO() { }

        [DataMember]
        [XmlAttribute("severity")]
        public ErrorSeverity Severity
        {
            get { return GetPropertyValue<ErrorSeverity>(SEVERITY_PROPERTY); }
            set { SetPropertyValue(SEVERITY_PROPERTY, value); }
        }

        [DataMember]
        [XmlAttribute("timestamp")]
        public DateTime TimeOccurred
        {
            get { return GetPropertyValue<DateTime>(TIME_OCCURRED_PROPERTY); }
            set { SetPropertyValue(TIME_OCCURRED_PROPERTY, value); }
        }

        [XmlIgnore]
        public String Date
        {
            get { return TimeOccurred.ToString("yyyy-MM-dd"); }
        }

        [XmlIgnore]
        public String Time
        {
            get { return TimeOccurred.ToString("HH:mm:ss"); }
        }

        [XmlIgnore]
        public String Message
        {
            // The Exception getter never returns null, so no null check is needed here.
            get { return Exception.Message; }
        }

        [XmlIgnore]
        public string StackTrace
        {
            // An exception that was never thrown, such as the placeholder, has a null StackTrace,
            // so an empty string is returned instead.
            get { return Exception.StackTrace ?? String.Empty; }
        }

        /// <summary>
        /// Backing property for <see cref="Exception"/>.
        /// </summary>
        [DataMember]
        [XmlText]
        public string ExceptionSerialized
        {
            get { return GetPropertyValue<string>(EXCEPTION_SERIALIZED_PROPERTY); }
            set { SetPropertyValue(EXCEPTION_SERIALIZED_PROPERTY, value); }
        }

        [XmlIgnore]
        public Exception Exception
        {
            get
            {
                // Only the first read deserializes; after that the cached object is returned even
                // if ExceptionSerialized has been assigned directly since.
                if (cachedException == null)
                {
                    try
                    {
                        MemoryStream stream = new MemoryStream(Convert.FromBase64String(ExceptionSerialized));
                        BinaryFormatter bf = new BinaryFormatter();
                        // Reading uses the same assembly style and binder as the setter, so types
                        // are written and resolved in the same way.
                        bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                        bf.Binder = new ExceptionSerializationBinder();
                        cachedException = (Exception)bf.Deserialize(stream);
                    }
                    catch
                    {
                        // Any failure, including a null or malformed string, stores a placeholder
                        // in the cache, so the getter never returns null and does not retry.
                        cachedException = new Exception("Cannot restore exception information!");
                    }
                }
                return cachedException;
            }
            set
            {
                // Null clears both the cache and the stored string.
                if (value == null)
                {
                    cachedException = null;
                    ExceptionSerialized = null;
                }
                else
                {
                    // Assigning the object that is already cached skips serializing it again.
                    if (cachedException != value)
                    {
                        cachedException = value;
                        try
                        {
                            MemoryStream stream = new MemoryStream();
                            BinaryFormatter bf = new BinaryFormatter();
                            bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                            bf.Binder = new ExceptionSerializationBinder();
                            // Reads back through the getter, which now returns value from the
                            // cache.
                            bf.Serialize(stream, Exception);
                            ExceptionSerialized = Convert.ToBase64String(stream.ToArray());
                        }
                        catch
                        {
                            try
                            {
                                // When the exception itself cannot be serialized, a plain
                                // Exception holding value.ToString() (type, message and stack
                                // trace text) is stored instead.
                                MemoryStream fallbackStream = new MemoryStream();
                                BinaryFormatter fallbackBf = new BinaryFormatter();
                                fallbackBf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                                fallbackBf.Binder = new ExceptionSerializationBinder();
                                fallbackBf.Serialize(fallbackStream, new Exception(value.ToString()));
                                ExceptionSerialized = Convert.ToBase64String(fallbackStream.ToArray());
                            }
                            catch
                            {
                                // If even that fails nothing is stored, though the cache still
                                // holds value for this instance.
                                ExceptionSerialized = null;
                            }
                        }
                    }
                }
            }
        }

        public bool Equals(BackupErrorEntryTO other)
        {
            return base.Equals(other);
        }
    }
}
