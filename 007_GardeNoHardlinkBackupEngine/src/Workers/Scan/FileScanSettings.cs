using System.IO;
using GardeNo.HardlinkBackup.Engine.FileVariant;

namespace GardeNo.HardlinkBackup.Engine.Workers.Scan
{
	/// <summary>
	/// Class to specify settings for a directory scan.
	/// </summary>
	public class FileScanSettings
	{
		#region private member vars

		private bool readHardLinksOfBackupSets = false;
		private bool alwaysCheckExistenceOfScannedFiles = false;
		private bool skipDeleted = true;
		private bool useFileIndex = true;
		/// <summary>
		/// The default is the user's temp folder, read once when each settings object is built.
		/// </summary>
		private string cachedIndexDirectory = Path.GetTempPath();
		/// <summary>
		/// Both inner and outer links are spliced by default.
		/// </summary>
		private LinkTraversalBehaviour innerLinkBehaviour = LinkTraversalBehaviour.Splice;
		private LinkTraversalBehaviour outerLinkBehaviour = LinkTraversalBehaviour.Splice;
		private bool detectPartedFiles = true;

		#endregion

		#region Constructors

		/// <summary>
		/// constructor
		/// </summary>
		public FileScanSettings()
			: base()
		{
		}

		#endregion

		#region properties

        /// <summary>
        /// Gets or sets whether deleted will be ignored during the scan routine (<c>true</c>, default), or will be returned as <see cref="WorkItemState.Deleted"/> respectively logged as <see cref="Backup.BackupOperation.FileDelete"/> (<c>false</c>).
        /// </summary>
        public bool SkipDeleted
        {
            get { return skipDeleted; }
            set { skipDeleted = value; }
        }

		/// <summary>
		/// gets or sets whether to use a file index while scanning a directory or not.
		/// </summary>
		public bool UseFileIndex
		{
			get { return useFileIndex; }
			set { useFileIndex = value; }
		}

		/// <summary>
		/// Gets or sets the directory used for (guid-named) cached indices, or index cosmos.
		/// </summary>
		public string CachedIndexDirectory
		{
			get { return cachedIndexDirectory; }
			set { cachedIndexDirectory = value; }
		}

		/// <summary>
		/// Gets or sets the way to tread inner links while iterating a directory.
		/// </summary>
		public LinkTraversalBehaviour InnerLinkBehaviour
		{
			get { return innerLinkBehaviour; }
			set { innerLinkBehaviour = value; }
		}

		/// <summary>
		/// Gets or sets the way to tread outer links while iterating a directory.
		/// </summary>
		public LinkTraversalBehaviour OuterLinkBehaviour
		{
			get { return outerLinkBehaviour; }
			set { outerLinkBehaviour = value; }
		}

		/// <summary>
		/// Gets or sets a boolean value whether to always check the existence of a file or not. This property is for extra security, if you suspect race conditions with other processes (default is <b>false</b>).
		/// </summary>
		/// <remarks>Whether setting this flag or not, you will get an exception when the file stream iterator tries to read a file that has been disappeared meanwhile</remarks>
		public bool AlwaysCheckExistenceOfScannedFiles
		{
			get { return alwaysCheckExistenceOfScannedFiles; }
			set { alwaysCheckExistenceOfScannedFiles = value; }
		}

		/// <summary>
		/// Gets or sets a boolean value whether to detect locked/ in progress files on source files (Defaults to <b>true</b>) or not.
		/// </summary>
		public bool DetectPartedFiles
		{
			get { return detectPartedFiles; }
			set { detectPartedFiles = value; }
		}

		/// <summary>
		/// Gets or sets a boolean value whether to read the hard-link count of files inside of backup sets or not. This property is <b>false</b> by default.
		/// </summary>
		public bool ReadHardLinksOfBackupSets
		{
			get
			{
				return readHardLinksOfBackupSets;
			}
			set
			{
				readHardLinksOfBackupSets = value;
			}
		}
		#endregion
	}
}
