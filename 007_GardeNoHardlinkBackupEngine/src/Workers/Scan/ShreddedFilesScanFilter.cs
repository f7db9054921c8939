/*
 * Works on names during a scan. It tells whether an entry is a shredded file or a shreds
 * directory, maps a shredded file's name back to a plain name and hides shreds directories by
 * returning null. It turns a shredded file's info into the info read from it through the file
 * system. Unlike the file-info filter, it returns null whenever a shredded file cannot be read.
 */
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO;
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.Workers.Scan
{
	public class ShreddedFilesScanFilter : IFileFilter
	{
		public ShreddedFilesScanFilter()
		{ }

		public bool IsApplying(string root, string name, bool isDirectory)
		{
			if (isDirectory)
			{
				return name.EndsWith(ShreddedFile.SHREDS_DIRECTORY_EXTENSION);
			}

			return name.EndsWith(ShreddedFile.SHREDDED_FILE_EXTENSION);
		}

		public string GetFilteredName(string root, string name, bool isDirectory)
		{
			if (isDirectory)
			{
				if (name.EndsWith(ShreddedFile.SHREDS_DIRECTORY_EXTENSION))
				{
					return null;
				}
			}
			else if (name.EndsWith(ShreddedFile.SHREDDED_FILE_EXTENSION))
			{
				// The last nine characters are removed. For example, a 20-character name becomes
				// its first 11 characters.
				return name.Substring(0, name.Length - 9);
			}
			return name;
		}

		public IFileInfo GetFilteredFileInfo(string root, string name, IFileInfo fileInfo, FileSystem fileSystem)
		{
			// Only files whose names match the shredded-file extension are read. Every other
			// entry, and a read that gives null, results in null.
			if (fileInfo.FileType.IsFile() && IsApplying(root, name, false))
			{
				ShreddedFile shreddedFile = ShreddedFile.Read(fileInfo.FilePath, fileSystem);
				if (shreddedFile != null)
				{
					return shreddedFile.CreateShreddedFileInfo();
				}
				return null;
			}
			return null;
		}

	}
}
