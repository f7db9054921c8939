/*
 * Base for one-way value converters over BackupErrorEntryTO values, with a localizer that every
 * subclass shares.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Windows.Data;

using GardeNo.HardlinkBackup.Engine.Resources;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public abstract class AbstractBackupErrorEntryConverter : IValueConverter
	{
		/// <summary>
		/// Built once per process from the engine's error-message resources and the global strings,
		/// in that order.
		/// </summary>
		protected static readonly ObjectLocalizer Localizer = new ObjectLocalizer(new ResourceManager[] {
			ServiceErrorMessageResources.ResourceManager,
			GlobalStrings.GetResourceManager() });

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
			{
				return null;
			}

			// A null source yields null; otherwise the thread's current culture replaces the
			// binding's culture argument.
			return ConvertBackupErrorEntry((BackupErrorEntryTO)value, targetType, parameter, Thread.CurrentThread.CurrentCulture);
		}

		protected abstract object ConvertBackupErrorEntry(BackupErrorEntryTO value, Type targetType, object parameter, CultureInfo culture);

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException("ConvertBack is not supported by this Converter.");
		}
	}
}
