/*
 * Records, for one file system, which capabilities are known to be supported, known to be
 * unsupported, and were asked about, each as a FileSystemCapability bit set. A capability that is
 * neither supported nor unsupported is undetermined. Join merges two results, and
 * ToStringCapabilitySupport prints each requested capability with a +, - or ? mark.
 */
using System;
using System.Linq;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    [Serializable]
    public class FileSystemCapabilities
    {
        private readonly FileSystemCapability supported;
        private readonly FileSystemCapability unsupported;
        private readonly FileSystemCapability requested;

        /// <summary>
        /// Every capability is requested and none is known yet, so every query on it reports
        /// undetermined.
        /// </summary>
        public static readonly FileSystemCapabilities UNDETERMINED_ALL = new FileSystemCapabilities(FileSystemCapability.None, FileSystemCapability.None, FileSystemCapability.All);

        public FileSystemCapabilities(FileSystemCapability supported, FileSystemCapability unsupported,
            FileSystemCapability requested)
        {
            this.supported = supported;
            // Bits set in both sets count as supported. For example, supported = A and unsupported
            // = A|B store unsupported as B.
            this.unsupported = unsupported & ~supported;
            this.requested = requested;
        }

        public FileSystemCapabilities Join(FileSystemCapabilities capa)
        {
            ArgumentChecker.CheckNotNull(capa, "capa");

            // Each set is OR-ed; the constructor then strips from unsupported anything either side
            // supports, so support always wins.
            return new FileSystemCapabilities(this.supported | capa.supported, this.unsupported | capa.unsupported, this.requested | capa.requested);
        }

        public FileSystemCapability Supported { get { return this.supported; } }
        public FileSystemCapability Unsupported { get { return unsupported; } }
        public FileSystemCapability Requested { get { return requested; } }

        /// <summary>
        /// True only if every bit of capability is supported, whereas IsUnsupported and IsRequested
        /// need just one bit.
        /// </summary>
        public bool IsSupported(FileSystemCapability capability) { return (supported & capability) == capability; }
        public bool IsUnsupported(FileSystemCapability capability) { return (unsupported & capability) != 0; }
        public bool IsUndetermined(FileSystemCapability capability) { return !IsSupported(capability) && !IsUnsupported(capability); }
        public bool IsRequested(FileSystemCapability capability) { return (requested & capability) != 0; }

        public override string ToString()
        {
            var result = new StringBuilder();

            result.Append(GetType().Name);
            result.Append('[');
            result.Append(ToStringCapabilitySupport());
            result.Append(']');

            return result.ToString();
        }

        public string ToStringCapabilitySupport()
        {
            var result = new StringBuilder();

            // The output follows the fixed order of ALL, and capabilities that were not requested
            // are skipped. For example, with PersistentAcls and SupportsHardLinks requested and
            // PersistentAcls supported, it prints "+PersistentAcls,?SupportsHardLinks".
            foreach (var capa in FileSystemCapabilityExtension.ALL)
            {
                if (IsRequested(capa))
                {
                    if (IsSupported(capa)) result.Append('+');
                    else if (IsUnsupported(capa)) result.Append('-');
                    else result.Append('?');

                    result.Append(capa);
                    result.Append(',');
                }

                // else ignored
            }

            // Drops the trailing comma; if nothing was requested, the result is empty.
            if (result.Length > 0) result.Length--;

            return result.ToString();
        }
    }

    public static  class FileSystemCapabilityExtension
    {
        /// <summary>
        /// Fixes which capabilities ToStringCapabilitySupport lists and in what order.
        /// </summary>
        public static readonly FileSystemCapability[] ALL = new FileSystemCapability[]{
            FileSystemCapability.PreserveCaseNames,
            FileSystemCapability.SupportUnicodeNames,
            FileSystemCapability.PersistentAcls,
            FileSystemCapability.SupportCompression,
            FileSystemCapability.SupportsSparseFiles,
            FileSystemCapability.SupportsReparsePoints,
            FileSystemCapability.SupportsEncryption,
            FileSystemCapability.SupportsHardLinks,
            FileSystemCapability.SupportsHardLinkRead,
            FileSystemCapability.SupportsSymLinks ,
            FileSystemCapability.SupportsAlternativeDataStreams,
            FileSystemCapability.ReadOnly,
            FileSystemCapability.WriteAccess,
            FileSystemCapability.WritePermissions,
            };


        public static bool IsIncluded(this FileSystemCapability capability, params FileSystemCapability[] check)
        {
            ArgumentChecker.CheckNotNull(check, nameof (check));
            ArgumentChecker.CheckAllNotNull(check, nameof (check));

            // True if capability holds every bit of at least one of the given values; an empty
            // check array gives false.
            return check.Any(x => (capability & x) == x);
        }
    }
}
