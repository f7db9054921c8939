/*
 * Gives a backup definition white text while it is running or when its last backup failed, and
 * black text otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Media;

using GardeNo.HardlinkBackup.UI.DialogCore;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public sealed class BackupDefinition2ForegroundBrushConverter : AbstractBackupDefinitionModelConverter
	{
		private static readonly SolidColorBrush COLOR_BLACK = new SolidColorBrush(Colors.Black);

		private static readonly SolidColorBrush COLOR_WHITE = new SolidColorBrush(Colors.White);

		protected override object ConvertBackupDefinition(BackupDefinitionModel value, Type targetType, object parameter, CultureInfo culture)
		{
			// This test ignores Status, so an offline definition whose last backup failed still
			// gets white text.
			if (value.IsExecuting || value.IsLastBackupFailed)
			{
				return COLOR_WHITE;
			}

			else
			{
				return COLOR_BLACK;
			}
		}
	}
}
