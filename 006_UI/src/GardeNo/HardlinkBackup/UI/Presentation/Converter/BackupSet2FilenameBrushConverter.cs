/*
 * Chooses the brush for a backup set's filename text from its marking and managing mode.
 */
using System;
using System.Globalization;
using System.Windows.Media;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public sealed class BackupSet2FilenameBrushConverter : AbstractBackupSetConverter
	{
		private static readonly SolidColorBrush COLOR_NORMAL = new SolidColorBrush(Colors.White);

		private static readonly SolidColorBrush COLOR_COLORED = new SolidColorBrush(Colors.DimGray);

		protected override object ConvertBackupSet(BackupSetTO value, Type targetType, object parameter, CultureInfo culture)
		{
			// This check comes first, so a set that is both marked for deletion and marked keeps
			// white text.
			if (value.IsMarkedForDeletion)
			{
				return COLOR_NORMAL;
			}

			// Marked sets and manually managed sets share dim grey text.
			if (value.IsMarked)
			{
				return COLOR_COLORED;
			}

			if (value.ManagingMode == BackupSetManagingMode.Manual)
			{
				return COLOR_COLORED;
			}

			return COLOR_NORMAL;
		}
	}
}
