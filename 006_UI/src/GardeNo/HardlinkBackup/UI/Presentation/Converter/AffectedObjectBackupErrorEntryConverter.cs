/*
 * Produces the text naming where a backup error happened, taken from a BackupErrorEntryTO.
 */
using System;
using System.Globalization;

using GardeNo.HardlinkBackup.Engine.Resources;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers;

namespace GardeNo.HardlinkBackup.UI.Presentation.Converter
{
	public sealed class AffectedObjectBackupErrorEntryConverter : AbstractBackupErrorEntryConverter
	{
		protected override object ConvertBackupErrorEntry(BackupErrorEntryTO value, Type targetType, object parameter, CultureInfo culture)
		{
			// A BackupException carries its own Location. Any other exception goes through the
			// shared localizer with the "_Location" key suffix and UnknownError as the last
			// argument. An entry without an exception gets UnknownErrorNoException.
			if (value.Exception is BackupException)
			{
				return ((BackupException)value.Exception).Location;
			}

			else
				if (value.Exception != null)
				{
					return Localizer.LocalizeObject(value.Exception, "_Location", ServiceErrorMessageResources.UnknownError);
				}

				else
				{
					return ServiceErrorMessageResources.UnknownErrorNoException;
				}
		}
	}
}
