/*
 * Shows a backup set by the last segment of its target directory path, as
 * PathUtilities.GetLastPathSegment computes it.
 */
using System;
using System.Globalization;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public sealed class BackupSet2DirectoryNameConverter : AbstractBackupSetConverter
	{
		protected override object ConvertBackupSet(BackupSetTO value, Type targetType, object parameter, CultureInfo culture)
		{
			return PathUtilities.GetLastPathSegment(value.TargetDirectory);
		}
	}
}
