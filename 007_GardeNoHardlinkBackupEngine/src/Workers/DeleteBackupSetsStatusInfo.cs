using GardeNo.Utilities;
using GardeNo.Worker;
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	/// <summary>
	/// Klasse zum Info-Austausch zwischen dem DeleteBackupSetsWorker und einem Fortschrittsmonitor.
	/// </summary>
	[Serializable]
	public class DeleteBackupSetsStatusInfo : WorkerStatusInfo, IEquatable<DeleteBackupSetsStatusInfo>
	{
		#region Properties

		private String[] currentDeletingBackupSets = new String[ 0 ];

		/// <summary>
		/// Gibt die aktuell zu löschenden Backup-Sets zurück.
		/// </summary>
		public String[] CurrentDeletingBackupSets
		{
			get
			{
				lock ( this )
				{
					return currentDeletingBackupSets;
				}
			}
		}

		/// <summary>
		/// Fügt ein zu löschendes Backup-Set hinzu.
		/// </summary>
		/// <param name="directory">Verzeichnis, welches gelöscht werden soll.</param>
		public void AddDeletingBackupSet( String directory )
		{
			ArgumentChecker.CheckNotNull( directory, "directory" );

			lock ( this )
			{
				if ( !currentDeletingBackupSets.Contains( directory ) )
				{
					currentDeletingBackupSets = currentDeletingBackupSets.Add( directory );
				}
			}
		}

		/// <summary>
		/// Löscht ein zu löschendes Backup-Set.
		/// </summary>
		/// <param name="directory">Verzeichnis, welches gelöscht wurde.</param>
		public void RemoveDeletingBackupSet( String directory )
		{
			ArgumentChecker.CheckNotNull( directory, "directory" );

			lock ( this )
			{
				currentDeletingBackupSets = currentDeletingBackupSets.Remove( directory );
			}
		}

		#endregion

		#region IEquatable<DeleteBackupSetsStatusInfo> Member

		/// <summary>
		/// Indicates whether the current status info is equal to another status info.
		/// </summary>
		/// <param name="other">Status info to compare with this status info.</param>
		/// <returns><code>true</code> if the current status info is equal to the <code>other</code> pararameter; otherwise, <code>false</code>.</returns>
		public bool Equals( DeleteBackupSetsStatusInfo other )
		{
			return base.Equals( other );
		}

		#endregion
	}
}
