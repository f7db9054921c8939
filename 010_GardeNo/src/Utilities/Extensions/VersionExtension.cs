namespace GardeNo.Utilities.Extensions
{
	using System;

	public static class VersionExtension
	{
		public static string ToMajorMinorRevisionString(this Version version)
		{
			// The third part is Revision, not Build, matching how ParseMajorMinorRevisionString
			// stores it. An unset Revision is written as -1.
			return $"{version.Major}.{version.Minor}.{version.Revision}";
		}

		/// <summary>
		/// Converts a string of up to three dot separated numbers to a version. The third number is stored as revision.
		/// </summary>
		/// <param name="versionString">Version string to parse.</param>
		/// <returns>Parsed version.</returns>
		public static Version ParseMajorMinorRevisionString(string versionString)
		{
			int firstDotPos = versionString.IndexOf('.');
			int secondDotPos;
			int minor = 0;
			int build = 0;
			// A leading dot (firstDotPos 0) is handled as having no dot, so Int32.Parse receives
			// the whole string and throws.
			int major = firstDotPos > 0 ? Int32.Parse(versionString.Substring(0, firstDotPos)) : Int32.Parse(versionString);
			if (firstDotPos > 0)
			{
				secondDotPos = versionString.IndexOf('.', firstDotPos + 1);
				minor = secondDotPos > 0 ? Int32.Parse(versionString.Substring(firstDotPos + 1, secondDotPos - firstDotPos - 1)) :
					Int32.Parse(versionString.Substring(firstDotPos + 1));
				if (secondDotPos > 0)
				{
					int thirdDotPos = versionString.IndexOf('.', secondDotPos + 1);
					build = thirdDotPos > 0 ? Int32.Parse(versionString.Substring(secondDotPos + 1, thirdDotPos - secondDotPos - 1)) :
						Int32.Parse(versionString.Substring(secondDotPos + 1));
				}
			}
			// The third number goes into revision and build is fixed at 0, so "1.2.3" compares as
			// 1.2.0.3.
			return new Version(major, minor, 0, build);
		}

		/// <summary>
		/// Checks semver: 
		/// - Major version must be the same
		/// - Minor version must be greater or equal this applications version 
		/// </summary>
		/// <param name="version">Version which must be all compatible to the given application</param>
		/// <param name="applicationVersion">Version to compare</param>
		/// <returns>
		/// True if compatible,
		/// otherwise false</returns>
		public static bool IsMajorMinorCompatibleWith(this Version version, Version applicationVersion)
		{
			ArgumentChecker.CheckNotNull(version, nameof(version));
			ArgumentChecker.CheckNotNull(applicationVersion, nameof(applicationVersion));
			// Revision and build are ignored. A library version 2.3 is compatible with application
			// version 2.5, but not with 2.1 or 3.3.
			return version.Major == applicationVersion.Major &&
				applicationVersion.Minor >= version.Minor;
		}
	}
}
