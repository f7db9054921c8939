using System;
using System.Runtime.Serialization;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	/// <summary>
	/// An error of a backup step. The message doubles as the error code; location names the entry
	/// or step it happened at, path and path2 the files involved. The argument carries a detail
	/// (a return code, file type, options...); a bool argument true marks a default warning.
	/// </summary>
	[Serializable]
	public class BackupException : AbstractCodedException
	{
		public BackupException(string message, string location, string path = null, string path2 = null, object argument = null, Exception innerException = null)
			: base(message ?? string.Empty, message, innerException)
		{
			Location = location;
			Path = path;
			Path2 = path2;
			Argument = argument;
		}

		public BackupException(string message, string location, string path, string path2, Exception innerException)
			: this(message, location, path, path2, null, innerException)
		{
		}

		protected BackupException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			Location = info.GetString(nameof(Location));
			Path = info.GetString(nameof(Path));
			Path2 = info.GetString(nameof(Path2));
			Argument = info.GetBoolean(nameof(IsDefaultWarning));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(Location), Location);
			info.AddValue(nameof(Path), Path);
			info.AddValue(nameof(Path2), Path2);
			info.AddValue(nameof(IsDefaultWarning), IsDefaultWarning);
		}

		public string Location { get; }

		public string Path { get; }

		public string Path2 { get; }

		public object Argument { get; }

		public bool IsDefaultWarning => Argument is bool isWarning && isWarning;

		/// <summary>The Win32 error code of the inner exception (e.g. 112 for a full disk), 0 without one.</summary>
		public int InnerExceptionErrorCode => InnerException == null ? 0 : InnerException.HResult & 0xFFFF;

		public static BackupException Create(object code, string location, string path = null, string path2 = null, object argument = null, Exception innerException = null)
		{
			return new BackupException(code?.ToString(), location, path, path2, argument, innerException);
		}

		public static BackupException Create(object code, string location, string path, string path2, Exception innerException)
		{
			return new BackupException(code?.ToString(), location, path, path2, null, innerException);
		}

		/// <summary>Creates the exception by throwing it, so it carries a stack trace.</summary>
		public static BackupException CreateThrowed(string code, string location, Exception innerException, string path = null)
		{
			try
			{
				throw new BackupException(code, location, path, null, null, innerException);
			}
			catch (BackupException e)
			{
				return e;
			}
		}
	}

	/// <summary>Error codes of the data store steps.</summary>
	public static class BackupExceptionCodes
	{
		public const string PathNotFound = nameof(PathNotFound);
		public const string HardlinkCreationFailed = nameof(HardlinkCreationFailed);
		public const string JunctionCreationFailed = nameof(JunctionCreationFailed);
		public const string SymlinkCreationFailed = nameof(SymlinkCreationFailed);
		public const string SoftlinkCreationFailed = nameof(SoftlinkCreationFailed);
		public const string VariantHardlinkCreationFailed = nameof(VariantHardlinkCreationFailed);
		public const string ShredFileReadFailed = nameof(ShredFileReadFailed);
		public const string CopyFileFailed = nameof(CopyFileFailed);
		public const string LinkFileVersionFailed = nameof(LinkFileVersionFailed);
	}
}
