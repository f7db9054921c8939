/*
 * Formats a backup set's date through a localized pattern.
 */
using System;
using System.Globalization;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.UI.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public sealed class BackupSet2DateConverter : AbstractBackupSetConverter
	{
		protected override object ConvertBackupSet(BackupSetTO value, Type targetType, object parameter, CultureInfo culture)
		{
			// The pattern receives the relative day string as argument 0 and the raw BackupDate as
			// argument 1, which the pattern itself formats.
			return String.Format(GlobalStrings.BackupSetDateTimePattern(), value.BackupDate.ToNiceRelativeDayString("d"), value.BackupDate);
		}
	}
}
