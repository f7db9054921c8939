using System;
using System.Globalization;
using System.Windows.Data;
using GardeNo.UI.Utilities;

namespace GardeNo.UI.Converter
{
    /// <summary>
    /// This converter converts an <see cref="Enum">enumeration</see> value
    /// into a <see cref="String"/> by using localized resources.
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public class EnumToStringConverter : IValueConverter
    {
        #region IValueConverter implementation

        /// <inheritdoc />
        public object Convert(object value, Type targetType, object param, CultureInfo culture)
        {
            // The parameter names the resource set. Without it, the enum's own type name is used.
            if (value == null)
                return null;

            string resourceName = param == null ? null : param.ToString();
            return ToString(value, null, resourceName);
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Static functions

        /// <summary>
        /// Converts the specified value to a localized string.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="culture">The culture to use when localizing (optional).</param>
        /// <param name="resourceName">The resource to look up (optional).</param>
        /// <returns>A localized <see cref="string"/> representation of the enum value if the passed object is an <see cref="Enum"/>;
        /// otherwise <c>null</c>.</returns>
        public static string ToString(object value, CultureInfo culture = null, string resourceName = null)
        {
            if (value == null)
                return null;

            CultureInfo resCulture = culture ?? CultureInfo.CurrentUICulture;
            Type type = value.GetType();

            if (resourceName == null)
                resourceName = type.Name;

            if (type.IsEnum)
            {
                // For example, a Color.Red value of an enum named Color looks up the key
                // "Color_Red". A value with no defined name makes GetName return null, giving the
                // key "Color_".
                string resourceKey = type.Name + "_" + Enum.GetName(type, value);
                return LocalizeExtension.GetResourceValue(resourceName, resourceKey, type, resCulture);
            }

            // A non-enum value yields null rather than its ToString text.
            return null;
        }

        #endregion
    }
}
