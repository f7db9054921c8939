/*
 * Base for one-way value converters whose binding source is a BackupSetTO; subclasses implement
 * only ConvertBackupSet.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Data;

using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public abstract class AbstractBackupSetConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
			{
				return null;
			}

			// A null source yields null. Other values are cast, so a source of another type throws
			// InvalidCastException. The thread culture is passed on rather than the culture
			// argument.
			return ConvertBackupSet((BackupSetTO)value, targetType, parameter, Thread.CurrentThread.CurrentCulture);
		}

		protected abstract object ConvertBackupSet(BackupSetTO value, Type targetType, object parameter, CultureInfo culture);

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException("ConvertBack is not supported by this Converter.");
		}
	}
}
