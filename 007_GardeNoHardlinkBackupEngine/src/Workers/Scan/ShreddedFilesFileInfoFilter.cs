/*
 * Filters file listings so that shredded files show up as the file they stand for. Applies picks
 * directories ending in the shreds-directory extension and files ending in the shredded-file
 * extension. For a file, DoFilter reads the shredded file through the given file access and
 * returns the info built from it. It falls back to the unchanged info when reading is turned off
 * or the read gives null. For directories it returns null.
 */
using System.Text;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.IO;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.IO.FileInfoFilter;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers.Scan
{
	public class ShreddedFilesFileInfoFilter : AbstractFileInfoFilter
	{
		private readonly IFileAccessBasicRead _fileAccess;
		private readonly bool _readShreddedFiles;

		/// <summary>
		/// The base gets a null name. Passing false for readShreddedFiles makes DoFilter return
		/// file infos unchanged.
		/// </summary>
		public ShreddedFilesFileInfoFilter(IFileAccessBasicRead fileAccess, bool readShreddedFiles = true) : base(null)
		{
			ArgumentChecker.CheckNotNull(fileAccess, nameof(fileAccess));
			_fileAccess = fileAccess;
			_readShreddedFiles = readShreddedFiles;
		}

		/// <summary>
		/// This constructor sets _readShreddedFiles to true, so DoFilter reads the pieces.
		/// </summary>
		public ShreddedFilesFileInfoFilter(string name, IFileAccessBasicRead fileAccess) : base(name)
		{
			ArgumentChecker.CheckNotNull(fileAccess, nameof(fileAccess));
			_fileAccess = fileAccess;
			_readShreddedFiles = true;
		}

		public IFileAccessBasicRead FileAccess => _fileAccess;

		public override bool Applies(IFileInfo fileInfo, string fullName = null)
		{
			if (fileInfo.FileType.IsDirectory())
			{
				return fileInfo.FileName.EndsWith(ShreddedFile.SHREDS_DIRECTORY_EXTENSION);
			}

			return fileInfo.FileName.EndsWith(ShreddedFile.SHREDDED_FILE_EXTENSION);
		}

		protected override IFileInfo DoFilter(IFileInfo fileInfo, string fullName, FileInfoFilterHitlist hitlist = null)
		{
			if (fileInfo.FileType.IsFile())
			{
				// ShreddedFile.Read is skipped entirely when reading is disabled, so the read's
				// null result and a disabled read both end in the original info.
				ShreddedFile shreddedFile = _readShreddedFiles ? ShreddedFile.Read(fileInfo.FilePath, _fileAccess) : null;
				if (shreddedFile != null)
				{
					return shreddedFile.CreateShreddedFileInfo();
				}
				return fileInfo;
			}

			// A non-file entry, such as a matched shreds directory, yields null rather than its
			// own info.
			return null;
		}

		/// <summary>
		/// With asPart true the builder stays empty. Otherwise the result is "{filter=", then
		/// "Name:" when a name is set, then "}". For example, the name x gives "{filter=x:}" and no
		/// name gives "{filter=}".
		/// </summary>
		public override string GetFilterString(bool asPart = false)
		{
			StringBuilder builder = new StringBuilder();
			if (!asPart)
			{
				builder.Append("{filter=");
				if (!string.IsNullOrEmpty(Name))
				{
					builder.Append(Name);
					builder.Append(':');
				}
			}
			if (!asPart)
			{
				builder.Append('}');
			}
			return builder.ToString();
		}
	}
}
