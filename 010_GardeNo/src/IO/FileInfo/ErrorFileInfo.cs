/*
 * Stands in for an entry that could not be read: it keeps the type, the path and the required
 * exception, reports HasError, returns one shared default FileAttributes object and a length of
 * -1, and ignores any checksum. Copies keep the same exception but carry no target paths or
 * streams.
 */
using System;
using GardeNo.IO.FileAccess;
using GardeNo.Utilities;


namespace GardeNo.IO.FileInfo
{
	[Serializable]
	internal sealed class ErrorFileInfo : AbstractFileInfo
	{
		public ErrorFileInfo(FileType fileType, string filePath, Exception error)
			: base(fileType, filePath)
		{
			ArgumentChecker.CheckNotNull(error, nameof(error));

			this.error = error;
		}

		private static readonly IFileAttributes defaultAttributes = new FileAttributes();
		public override IFileAttributes Attributes => defaultAttributes;
		public override bool HasError => true;

		private readonly Exception error;

		public override Exception Error => error;

		/// <summary>
		/// A length of -1 keeps the Length flag out of FillLevel.
		/// </summary>
		public override long Length => -1;

		public override byte[] Checksum
		{
			get { return null; }
			set { }
		}

		public override IFileInfo CopyTo(string path)
		{
			return new ErrorFileInfo(FileType, path, error);
		}

		public override IFileInfo CopyTo(FileType fileType, string path, params string[] targetPaths)
		{
			return new ErrorFileInfo(fileType, path, error);
		}

		public override IFileInfo CopyToWithStreams(FileType fileType, string path, params string[] streamNames)
		{
			return new ErrorFileInfo(fileType, path, error);
		}

		public override void CopySecurityFrom(IFileInfo source)
		{}
	}
}
