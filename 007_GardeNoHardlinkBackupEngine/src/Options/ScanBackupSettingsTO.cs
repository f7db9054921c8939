/*
 * Keeps the tuning values for scanning backups as XML-serialisable properties with registered
 * defaults: a cache size, a pair of scale factors bounding it, and two rubber band condition
 * configurations. One shared instance is exposed through Instance and can be replaced.
 * CacheSizeState turns the cache size and the scale factors into a clamped mutable state. The
 * cache size setter drags along any rubber band condition whose MaxDistance matched the previous
 * size. ToString and FromString convert the settings to and from XML.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using GardeNo.States;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Options
{

    [Serializable, DataContract, XmlRoot(ElementName = "scanBackupSettings")]
    public class ScanBackupSettingsTO : AbstractDeepTO, IEquatable<EMailOptionsTO>
    {
        /// <summary>
        /// Created lazily by CacheSizeState and never rebuilt, so later changes to CacheSize or the
        /// scale factors do not alter its bounds.
        /// </summary>
        private MutableStateULong cacheSizeState;

        // -------------------------------------------------------------------
        // The global instance of the scan settings.

        private static ScanBackupSettingsTO GLOBAL_INSTANCE = new ScanBackupSettingsTO();

        // -------------------------------------------------------------------

        public static readonly PropertyDefinition CACHE_SIZE_PROPERTY =
            PropertyDefinition.Register<ulong, ScanBackupSettingsTO>("cacheSize", () => { return 100000ul; });

        public static readonly PropertyDefinition MIN_SCALE_FACTOR_PROPERTY =
            PropertyDefinition.Register<float, ScanBackupSettingsTO>("minScaleFactor", () => { return 0.001f; });

        public static readonly PropertyDefinition MAX_SCALE_FACTOR_PROPERTY =
            PropertyDefinition.Register<float, ScanBackupSettingsTO>("maxScaleFactor", () => { return 3f; });

        public static readonly PropertyDefinition MAIN_RUBBER_BAND_CONDITION_PROPERTY =
            PropertyDefinition.Register<RubberBandConditionConfiguration, ScanBackupSettingsTO>("mainRubberBandCondition", () => { return new RubberBandConditionConfiguration(200000, 0.5F, 0.75F, 0.01F); });

        public static readonly PropertyDefinition SECONDARY_RUBBER_BAND_CONDITION_PROPERTY =
            PropertyDefinition.Register<RubberBandConditionConfiguration, ScanBackupSettingsTO>("secondaryRubberBandCondition", () => { return new RubberBandConditionConfiguration(200000, 0.75F, 0.01F, 0.0001F); });

        public MutableState<ulong> CacheSizeState
        {
            get
            {
                if (cacheSizeState == null)
                {
                    // With the defaults the state starts at 100000 and is bounded by
                    // GetScaled(100000, 0.001) = 100 and GetScaled(100000, 3) = 300000.
                    cacheSizeState = new MutableStateULong(CacheSize, GetScaled(CacheSize, MinScaleFactor), GetScaled(CacheSize, MaxScaleFactor));
                }

                return cacheSizeState;
            }
        }

        // -------------------------------------------------------------------

        public static ScanBackupSettingsTO Instance
        {
            get
            {
                // Every read serialises the whole global instance to XML and prints it to standard
                // output before returning it.
                string s = GLOBAL_INSTANCE.ToString();
                Console.Out.WriteLine(s);

                return GLOBAL_INSTANCE;
            }

            set
            {
                ArgumentChecker.CheckNotNull(value, "value");
                GLOBAL_INSTANCE = value;
            }
        }

        [DataMember, XmlAttribute("size")]
        public ulong CacheSize
        {
            get { return GetPropertyValue<ulong>(CACHE_SIZE_PROPERTY); }
            set
            {
                ulong oldValue = GetPropertyValue<ulong>(CACHE_SIZE_PROPERTY);
                SetPropertyValue(CACHE_SIZE_PROPERTY, value);

                // The comparison runs after the new size is stored, so a condition stored with
                // MaxDistance 0 already reads as the new size. One that equals the old size, e.g.
                // 100000 when changing to 50000, is set to 50000, and any other value is left
                // alone.
                if (MainRubberBandCondition.MaxDistance == oldValue) MainRubberBandCondition.MaxDistance = value;
                if (SecondaryRubberBandCondition.MaxDistance == oldValue) SecondaryRubberBandCondition.MaxDistance = value;
            }
        }

        [DataMember, XmlAttribute("min")]
        public float MinScaleFactor
        {
            get { return GetPropertyValue<float>(MIN_SCALE_FACTOR_PROPERTY); }
            set { SetPropertyValue(MIN_SCALE_FACTOR_PROPERTY, value); }
        }

        [DataMember, XmlAttribute("max")]
        public float MaxScaleFactor
        {
            get { return GetPropertyValue<float>(MAX_SCALE_FACTOR_PROPERTY); }
            set { SetPropertyValue(MAX_SCALE_FACTOR_PROPERTY, value); }
        }

        public ulong GetScaled(ulong value, float scale)
        {
            // The factor is first clamped into [MinScaleFactor, MaxScaleFactor], so with the
            // defaults GetScaled(100000, 5) uses 3 and yields 300000. Math.Round then rounds
            // halves to even.
            if (scale < MinScaleFactor) scale = MinScaleFactor;
            else if (scale > MaxScaleFactor) scale = MaxScaleFactor;

            return (ulong) Math.Round((double) scale * value);
        }
        
        // -------------------------------------------------------------------

        [DataMember, XmlElement("main")]
        public RubberBandConditionConfiguration MainRubberBandCondition
        {
            get
            {
                RubberBandConditionConfiguration condition = GetPropertyValue<RubberBandConditionConfiguration>(MAIN_RUBBER_BAND_CONDITION_PROPERTY);
                // A MaxDistance of 0 falls back to the current cache size, and that value is
                // written onto the returned condition.
                if (condition.MaxDistance == 0) condition.MaxDistance = CacheSize;
                return condition;
            }
            set { SetPropertyValue(MAIN_RUBBER_BAND_CONDITION_PROPERTY, value); }
        }

        [DataMember, XmlElement("secondary")]
        public RubberBandConditionConfiguration SecondaryRubberBandCondition
        {
            get
            {
                RubberBandConditionConfiguration condition = GetPropertyValue<RubberBandConditionConfiguration>(SECONDARY_RUBBER_BAND_CONDITION_PROPERTY);
                if (condition.MaxDistance == 0) condition.MaxDistance = CacheSize;
                return condition;
            }
            set { SetPropertyValue(SECONDARY_RUBBER_BAND_CONDITION_PROPERTY, value); }
        }

        public bool Equals(EMailOptionsTO other)
        {
            // Delegates to the base class equality.
            return base.Equals(other);
        }

        // -------------------------------------------------------------------

        public override string ToString()
        {
            var sb = new StringBuilder();
            using (TextWriter oWriter = new StringWriter(sb))
            {
                XmlSerializer oSerializer = new XmlSerializer(typeof(ScanBackupSettingsTO));
                oSerializer.Serialize(oWriter, this);
                oWriter.Close();
            }
            return sb.ToString();
        }

        public static ScanBackupSettingsTO FromString(string str)
        {
            // Expects XML in the shape ToString produces, and a null argument is rejected.
            ArgumentChecker.CheckNotNull(str, "string");
            using (TextReader oReader = new StringReader(str))
            {
                XmlSerializer oDeserializer = new XmlSerializer(typeof(ScanBackupSettingsTO));
                return (ScanBackupSettingsTO) oDeserializer.Deserialize(oReader);
            }
        }

        /// <summary>
        /// Keeps its ulong value within fixed bounds: the constructor rejects a minimum above the
        /// maximum or a start value outside the range, and SetValue clamps instead of rejecting.
        /// </summary>
        private sealed class MutableStateULong : MutableState<ulong>
        {
            private readonly ulong minValue;
            private readonly ulong maxValue;

            // -------------------------------------------------------

            public MutableStateULong(ulong value, ulong minValue, ulong maxValue) : base(value)
            {
                ArgumentChecker.CheckTrue(minValue <= maxValue, "Minimum {0} is greater than maximum {1}.", minValue, maxValue);
                ArgumentChecker.CheckRangeInclusive(value, minValue, maxValue, "value");

                this.minValue = minValue;
                this.maxValue = maxValue;
            }

            public override void SetValue(ulong value)
            {
                // Out-of-range values are replaced by the nearest bound, e.g. with bounds
                // 100..300000 a request for 50 stores 100.
                if (value < minValue) value = minValue;
                else if (value > maxValue) value = maxValue;
                base.SetValue(value);
            }
        }
    }
}
