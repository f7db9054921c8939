using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Data;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class SourceDirectoryDirectoryFilterConverter : IValueConverter {

        public object Convert( object value, Type targetType, object param, CultureInfo culture ) {
            if ( value == null ) return null;
            return FormatDirectoryFilter( ( FileFilterTO )value, targetType, param, Thread.CurrentThread.CurrentCulture );
        }

        protected object FormatDirectoryFilter( FileFilterTO fileFilterTO, Type targetType, object param, CultureInfo culture ) {
            if (fileFilterTO.DirectoryIncludePatterns.Length < 1 && fileFilterTO.DirectoryExcludePatterns.Length < 1) return BackupOverviewPageResources.SourceDirectoryControlDirectoryFilterNo();
            var sb = new StringBuilder();
            sb.Append(fileFilterTO.DirectoryIncludePatterns.ToString( ", ", "+ {0}" ));
            if ( fileFilterTO.DirectoryIncludePatterns.Length > 0 && fileFilterTO.DirectoryExcludePatterns.Length > 0 )
                sb.Append( ", " );
            sb.Append(fileFilterTO.DirectoryExcludePatterns.ToString( ", ", "- {0}" ));
            return sb.ToString();
        }

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object ConvertBack( object value, Type targetType, object param, CultureInfo culture ) {
            throw new NotSupportedException( "ConvertBack is not supported by this Converter." );
        }
    }
}
