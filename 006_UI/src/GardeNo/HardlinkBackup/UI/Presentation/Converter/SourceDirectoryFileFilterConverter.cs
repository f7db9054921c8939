using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Data;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class SourceDirectoryFileFilterConverter : IValueConverter {

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object param, CultureInfo culture ) {
            if ( value == null ) return null;
            return FormatFileFilter( ( FileFilterTO )value, targetType, param, Thread.CurrentThread.CurrentCulture );
        }

        protected object FormatFileFilter( FileFilterTO fileFilterTO, Type targetType, object param, CultureInfo culture ) {
            if ( fileFilterTO.FileIncludeWildcards.Count < 1 && fileFilterTO.FileExcludeWildcards.Count < 1 ) return BackupOverviewPageResources.SourceDirectoryControlFileFilterNo();
            var sb = new StringBuilder();
            sb.Append( fileFilterTO.FileIncludePatterns.ToString( ", ", "+ {0}" ) );
            if ( fileFilterTO.FileIncludeWildcards.Count > 0 && fileFilterTO.FileExcludeWildcards.Count > 0 )
                sb.Append( ", " );
            sb.Append( fileFilterTO.FileExcludePatterns.ToString( ", ", "- {0}" ) );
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

        #endregion
    }
}
