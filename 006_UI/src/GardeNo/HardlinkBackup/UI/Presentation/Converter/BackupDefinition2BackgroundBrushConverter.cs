/*
 * Picks the background brush for a backup definition from its run state and status.
 */
using System;
using System.Globalization;
using System.Windows.Media;

using GardeNo.HardlinkBackup.UI.DialogCore;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public sealed class BackupDefinition2BackgroundBrushConverter : AbstractBackupDefinitionModelConverter
	{
		/// <summary>
		/// The brushes are created once and shared by every conversion.
		/// </summary>
		private static readonly SolidColorBrush COLOR_OFFLINE = new SolidColorBrush(Color.FromArgb(255, 166, 166, 166));

		private static readonly SolidColorBrush COLOR_TARGETOFFLINE = new SolidColorBrush(Color.FromArgb(255, 217, 183, 0));

		private static readonly SolidColorBrush COLOR_ONLINE = new SolidColorBrush(Color.FromArgb(255, 86, 175, 13));

		private static readonly SolidColorBrush COLOR_FAILED = new SolidColorBrush(Color.FromRgb(194, 58, 0));

		private static readonly SolidColorBrush COLOR_RUNNING = new SolidColorBrush(Color.FromArgb(255, 45, 98, 147));

		protected override object ConvertBackupDefinition(BackupDefinitionModel value, Type targetType, object parameter, CultureInfo culture)
		{
			// A running definition always gets the running colour, whatever its status or last
			// result.
			if (value.IsExecuting)
			{
				return COLOR_RUNNING;
			}

			else
			{
				switch (value.Status)
				{
					case BackupDefinitionStatus.Offline:
						return COLOR_OFFLINE;

					case BackupDefinitionStatus.TargetOffline:
						return COLOR_TARGETOFFLINE;

					case BackupDefinitionStatus.Online:
						// A failed last backup shows only for an online definition. For example,
						// an Offline definition with IsLastBackupFailed set still gets the grey
						// offline brush.
						return value.IsLastBackupFailed ? COLOR_FAILED : COLOR_ONLINE;
				}

				// Any status not listed above falls back to the online brush.
				return COLOR_ONLINE;
			}
		}
	}
}
