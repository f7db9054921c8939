/*
 * Renders a backup set's text in italics when it is marked for deletion, marked, or not in Auto
 * managing mode, and in normal style otherwise.
 */
using System;
using System.Globalization;
using System.Windows;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public sealed class BackupSet2FontStyleConverter : AbstractBackupSetConverter
	{
		protected override object ConvertBackupSet(BackupSetTO value, Type targetType, object parameter, CultureInfo culture)
		{
			// The test is against Auto, so any managing mode other than Auto turns the text
			// italic, not only Manual.
			if (value.IsMarkedForDeletion || value.IsMarked || value.ManagingMode != BackupSetManagingMode.Auto)
			{
				return FontStyles.Italic;
			}

			return FontStyles.Normal;
		}
	}
}
