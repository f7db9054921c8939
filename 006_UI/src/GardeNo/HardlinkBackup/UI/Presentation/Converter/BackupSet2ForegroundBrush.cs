/*
 * Picks a text brush for a backup set tile from the set's state and from the converter parameter,
 * which names the background the text sits on. Sets that are compatible, unmarked, not marked for
 * deletion, not pinned and in Complete or UNVERIFIED status get the black or dim gray brush; every
 * other set gets the white or white smoke brush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter {
    public sealed class BackupSet2ForegroundBrush : AbstractBackupSetConverter {
        private static readonly SolidColorBrush RED_BRUSH = new SolidColorBrush( Colors.White );
        private static readonly SolidColorBrush GREEN_BRUSH = new SolidColorBrush( Colors.WhiteSmoke );
        private static readonly SolidColorBrush YELLOW_BRUSH = new SolidColorBrush( Colors.Black );
        private static readonly SolidColorBrush YELLOWGREEN_BRUSH = new SolidColorBrush( Colors.DimGray );

        protected override object ConvertBackupSet( BackupSetTO backupSetTO, Type targetType, object param, CultureInfo culture ) {
			// The parameter must be supplied, because a null param throws on ToString.
			string chosenBrush = param.ToString();
			if (backupSetTO.IsCompatible && !backupSetTO.IsMarked && !backupSetTO.IsMarkedForDeletion && (backupSetTO.BackupStatus == BackupStatus.Complete || backupSetTO.BackupStatus == BackupStatus.UNVERIFIED) && (backupSetTO.ManagingMode != BackupSetManagingMode.Pinned)) {
				switch (chosenBrush) {
					case "WhiteSmoke":
						return YELLOWGREEN_BRUSH;
					default:
						return YELLOW_BRUSH;
				}
			}
			else {
				switch (chosenBrush) {
					case "WhiteSmoke":
						return GREEN_BRUSH;
					default:
						return RED_BRUSH;
				}
			}
        }
    }
}
