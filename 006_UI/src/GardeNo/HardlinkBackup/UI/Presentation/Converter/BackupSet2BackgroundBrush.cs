/*
 * Picks the background brush of a backup set. The checks run in a fixed priority order, and the
 * first match wins.
 */
using System;
using System.Globalization;
using System.Windows.Media;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public sealed class BackupSet2BackgroundBrush : AbstractBackupSetConverter
	{
		private static readonly SolidColorBrush COLOR_CURRENT = new SolidColorBrush(Color.FromRgb(221, 237, 255));

		private static readonly SolidColorBrush COLOR_CURRENT_FROZEN = new SolidColorBrush(Color.FromRgb(217, 183, 0));

		private static readonly SolidColorBrush COLOR_MARKED = new SolidColorBrush(Color.FromRgb(86, 175, 13));

		private static readonly SolidColorBrush COLOR_DEL = new SolidColorBrush(Color.FromRgb(194, 58, 0));

		private static readonly SolidColorBrush COLOR_INCOMPLETE = new SolidColorBrush(Color.FromRgb(107, 46, 27));

		private static readonly SolidColorBrush COLOR_COMPLETE = new SolidColorBrush(Color.FromRgb(45, 98, 147));

		private static readonly SolidColorBrush COLOR_INCOMPATIBLE = new SolidColorBrush(Color.FromRgb(166, 166, 166));

		protected override object ConvertBackupSet(BackupSetTO value, Type targetType, object parameter, CultureInfo culture)
		{
			// Deletion outranks everything else. For example, a set that is both marked for
			// deletion and incompatible gets COLOR_DEL.
			if (value.IsMarkedForDeletion)
			{
				return COLOR_DEL;
			}

			if (!value.IsCompatible)
			{
				return COLOR_INCOMPATIBLE;
			}

			if (value.IsMarked)
			{
				return COLOR_MARKED;
			}

			// A manually managed set gets the frozen colour before its backup status is looked at.
			if (value.ManagingMode == BackupSetManagingMode.Manual)
			{
				return COLOR_CURRENT_FROZEN;
			}

			switch (value.BackupStatus)
			{
				// In-progress and completed sets share one colour, and only Failed gets the
				// incomplete colour.
				case BackupStatus.InProgress:
				case BackupStatus.Completed:
					return COLOR_COMPLETE;

				case BackupStatus.Failed:
					return COLOR_INCOMPLETE;
			}

			// Any other backup status gets the current colour.
			return COLOR_CURRENT;
		}
	}
}
