using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities;
using GardeNo.Worker;
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	/// <summary>
	/// Klasse zum Info-Austausch zwischen dem Backup-Worker und einem Fortschrittsmonitor.
	/// </summary>
	[Serializable]
	public class BackupStatusInfo : WorkerStatusInfo, IEquatable<ScanStatusInfo>
	{
		/// <summary>
		/// Initialisiert eine neue Instanz.
		/// </summary>
		public BackupStatusInfo()
		{
			Statistics = new OperationStatisticsTO();
		}

		#region Properties

		/// <summary>
		/// Gibt die aktuelle Backup-Operation zurück oder legt diese fest.
		/// </summary>
		public AbstractFileBackupWorker.BackupOperation CurrentBackupOperation { get; set; }

		/// <summary>
		/// Gibt den aktuellen Quellpfad zurück oder legt diesen fest.
		/// </summary>
		public String CurrentSourcePath { get; set; }

		/// <summary>
		/// Gibt den aktuellen Zielnamen zurück oder legt diesen fest.
		/// </summary>
		public String CurrentTargetName { get; set; }

		/// <summary>
		/// Gibt das aktuelle Zielverzeichnis zurück oder legt dieses fest.
		/// </summary>
		public String TargetDirectory { get; set; }

		/// <summary>
		/// Gibt die aktuellen Statistiken zurück.
		/// </summary>
		public OperationStatisticsTO Statistics { get; private set; }

		/// <summary>
		/// Gibt die aktuelle Dateigrösse zurück oder legt diese fest.
		/// </summary>
		public long CurrentCopyFileProgressSize { get; set; }

		/// <summary>
		/// Gibt die aktuelle Dauer zurück oder legt diese fest.
		/// </summary>
		public TimeSpan CurrentCopyFileDuration { get; set; }

		#endregion

		/// <summary>
		/// Returns the <paramref name="message"/> where variables are resolved by format specifier.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <returns>Formated message.</returns>
		public String FormatMessage( String message )
		{
			if ( String.IsNullOrEmpty( message ) ) { return String.Empty; }

			return message.ReplaceVariables( "{", "}", ReplaceStringVariable, null );
		}

		#region Private Methods

		private String ReplaceStringVariable( StringVariable stringVariable, IStringReplacementController controller )
		{
			switch ( stringVariable.Name )
			{
				case "SourcePath":
				case "FullSourcePath":
				{
					return CurrentSourcePath;
				}
				case "SourceName":
				{
					return PathUtilities.GetFileName( CurrentSourcePath );
				}
				case "SourceDirectory":
				{
					return PathUtilities.GetParentPath( CurrentSourcePath );
				}
				case "SourceRelativePath":
				{
					return PathUtilities.GetRelativePath( TargetDirectory, CurrentSourcePath );
				}
				case "TargetPath":
				case "FullTargetPath":
				{
					return CurrentTargetName;
				}
				case "TargetDirectory":
				{
					return PathUtilities.GetParentPath( CurrentTargetName );
				}
				case "CurrentTargetPath":
				case "CurrentBackupSet":
				{
					return TargetDirectory;
				}
				case "TargetRelativePath":
				{
					if ( CurrentSourcePath.EndsWith( CurrentTargetName ) )
					{
						String sourceDir = CurrentSourcePath.Substring( 0, CurrentSourcePath.Length - CurrentTargetName.Length );
						return PathUtilities.GetRelativePath( TargetDirectory, PathUtilities.GetCleanPathName( sourceDir ) );
					}
					return PathUtilities.GetRelativePath( TargetDirectory, CurrentSourcePath );
				}
				default:
				{
					return stringVariable.ReplaceString;
				}
			}
		}

		#endregion

		#region IEquatable<ScanStatusInfo> Member

		/// <summary>
		/// Indicates whether the current status info is equal to another status info.
		/// </summary>
		/// <param name="other">Status info to compare with this status info.</param>
		/// <returns><code>true</code> if the current status info is equal to the <code>other</code> pararameter; otherwise, <code>false</code>.</returns>
		public bool Equals( ScanStatusInfo other )
		{
			return base.Equals( other );
		}

		#endregion

		/// <summary>
		/// Creates a new object that is a copy of the current instance.
		/// </summary>
		/// <returns>A new object that is a copy of this instance.</returns>
		public override object Clone()
		{
			BackupStatusInfo clone = (BackupStatusInfo)base.Clone();
			clone.Statistics = (OperationStatisticsTO)Statistics.Clone();
			return clone;
		}
	}
}
