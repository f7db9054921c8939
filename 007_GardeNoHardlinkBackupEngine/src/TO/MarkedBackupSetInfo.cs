/*
 * Pairs one backup set with the directory of the backup target it belongs to, and flags whether it
 * is the first or the last marked set of that target. Only the four-argument constructor sets
 * these values, and it requires a non-null directory and set.
 */
using GardeNo.Utilities;
using System;

namespace GardeNo.HardlinkBackup.Engine.TO
{
	public class MarkedBackupSetInfo
	{
		private string _backupTargetDirectory;
		private BackupSetTO _backupSet;
		private bool _isFirstMarkedBackupSetOfTarget, _isLastMarkedBackupSetOfTarget;


		/// <summary>
		/// Leaves the directory and the set null and both flags false.
		/// </summary>
		public MarkedBackupSetInfo()
		{
		}

		public MarkedBackupSetInfo(string backupTargetDirectory, BackupSetTO backupSet, bool isFirst, bool isLast)
		{
			ArgumentChecker.CheckNotNull(backupTargetDirectory, "backupTargetDirectory");
			ArgumentChecker.CheckNotNull(backupSet, "backupSet");

			BackupTargetDirectory = backupTargetDirectory;
			BackupSet = backupSet;
			IsFirstMarkedBackupSetOfTarget = isFirst;
			IsLastMarkedBackupSetOfTarget = isLast;
		}

		public String BackupTargetDirectory
		{
			get { return this._backupTargetDirectory; }
			private set { this._backupTargetDirectory = value; }
		}

		public String RelativeBackupSetName
		{
			// Worked out again on each read from the target directory and the set's own directory.
			// It needs a non-null BackupSet, which only the four-argument constructor ensures.
			get { return Utilities.PathUtilities.GetRelativePath(this.BackupTargetDirectory, this.BackupSet.TargetDirectory); }
		}

		public BackupSetTO BackupSet
		{
			get { return this._backupSet; }
			private set { this._backupSet = value; }
		}

		public Boolean IsLastMarkedBackupSetOfTarget
		{
			get { return this._isLastMarkedBackupSetOfTarget; }
			private set { this._isLastMarkedBackupSetOfTarget = value; }
		}

		public Boolean IsFirstMarkedBackupSetOfTarget
		{
			get { return this._isFirstMarkedBackupSetOfTarget; }
			private set { this._isFirstMarkedBackupSetOfTarget = value; }
		}

	}
}
