/*
 * Records a file system's capabilities as three flag sets: supported, unsupported and requested.
 * Supported wins any overlap, both in the constructor and in Join. From these sets each capability
 * is judged supported, unsupported or undetermined. ToStringCapabilitySupport renders the
 * requested capabilities in the fixed order of FileSystemCapabilityExtension.ALL, marking each
 * with +, - or ?.
 */
using System;
using System.Linq;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.IO.FileAccess
{
    /// <summary>
    /// Fields are set once in the constructor and never change, so Join always returns a new
    /// instance.
    /// </summary>
    [Serializable]
    public class FileSystemCapabilities
    {
        #region Members

        private readonly FileSystemCapability supported;
        private readonly FileSystemCapability unsupported;
        private readonly FileSystemCapability requested;

        #endregion

        #region Constructors

        public FileSystemCapabilities(FileSystemCapability supported, FileSystemCapability unsupported, FileSystemCapability requested)
        {
            this.supported = supported;
            // Supported bits are removed from unsupported, e.g. supported A with unsupported A|B
            // keeps only B as unsupported.
            this.unsupported = unsupported & ~supported; // ensures exclusivness to supported
            this.requested = requested;
        }

        /// <summary>
        /// Nothing is known and every capability is requested, so every ALL entry prints with a ?
        /// prefix.
        /// </summary>
        public static readonly FileSystemCapabilities UNDETERMINED_ALL = new FileSystemCapabilities(FileSystemCapability.None, FileSystemCapability.None, FileSystemCapability.All);

        #endregion

        #region Methods

        public FileSystemCapabilities Join(FileSystemCapabilities capa)
        {
            ArgumentChecker.CheckNotNull(capa, "capa");
            // A capability supported on either side stays supported in the join, because the
            // constructor strips it from the merged unsupported set.
            return new FileSystemCapabilities(supported | capa.supported, unsupported | capa.unsupported, requested | capa.requested);
        }

        #region Properties

        public FileSystemCapability Supported
        {
            get { return supported; }
        }

        public FileSystemCapability Unsupported
        {
            get { return unsupported; }
        }

        public FileSystemCapability Requested
        {
            get { return requested; }
        }

        #endregion

        #region Support Evaluation

        public bool IsSupported(FileSystemCapability capability)
        {
            // Every bit of a combined value must be supported, whereas IsUnsupported below needs
            // only one unsupported bit.
            return (supported & capability) == capability;
        }

        public bool IsUnsupported(FileSystemCapability capability)
        {
            return (unsupported & capability) != 0;
        }

        public bool IsUndetermined(FileSystemCapability capability)
        {
            // A combined value with some bits supported and the rest unknown counts as
            // undetermined, e.g. A|B with A supported and B in neither set.
            return !IsSupported(capability) && !IsUnsupported(capability);
        }

        public bool IsRequested(FileSystemCapability capability)
        {
            return (requested & capability) != 0;
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(GetType().Name);
            sb.Append('[');
            // Produces e.g. FileSystemCapabilities[+PreserveCaseNames,-SupportsSymLinks], or
            // FileSystemCapabilities[] when nothing is requested; a subclass shows its own type
            // name.
            sb.Append(ToStringCapabilitySupport());
            sb.Append(']');
            return sb.ToString();
        }

        public string ToStringCapabilitySupport()
        {
            var sb = new StringBuilder();
            // Only the capabilities listed in ALL are printed, in that order, and only those that
            // are requested.
            foreach (var capa in FileSystemCapabilityExtension.ALL)
            {
                if (IsRequested(capa))
                {
                    if (IsSupported(capa))
                    {
                        sb.Append('+');
                    }
                    else if (IsUnsupported(capa))
                    {
                        sb.Append('-');
                    }
                    else
                    {
                        sb.Append('?');
                    }
                    sb.Append(capa);
                    sb.Append(',');
                }
            }
            if (sb.Length > 0)
            {
                // Drops the trailing comma left after the last entry; an empty builder is left as
                // is.
                sb.Length = sb.Length - 1;
            }
            return sb.ToString();
        }

        #endregion

        #endregion
    }

    public static class FileSystemCapabilityExtension
    {
        public static readonly FileSystemCapability[] ALL = new[]
            {
                FileSystemCapability.PreserveCaseNames, FileSystemCapability.CaseSensitiveSearch, FileSystemCapability.SupportUnicodeNames,
                FileSystemCapability.PersistentAcls, FileSystemCapability.SupportCompression, FileSystemCapability.SupportsSparseFiles,
                FileSystemCapability.SupportsReparsePoints, FileSystemCapability.SupportsEncryption, FileSystemCapability.SupportsHardLinks,
                FileSystemCapability.SupportsHardLinkRead, FileSystemCapability.SupportsSymLinks, FileSystemCapability.SupportsAlternativeDataStreams,
                FileSystemCapability.ReadOnly, FileSystemCapability.WriteAccess, FileSystemCapability.WritePermissions
            };

        /// <summary>
        /// True when the capability holds every bit of at least one value in check; an empty check
        /// array gives false.
        /// </summary>
        public static bool IsIncluded(this FileSystemCapability capability, params FileSystemCapability[] check)
        {
            ArgumentChecker.CheckNotNull(check, "check");
            ArgumentChecker.CheckAllNotNull(check, "check");

            return check.Any(c => (capability & c) == c);
        }
    }
}
