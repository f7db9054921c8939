/*
 * Downloads an application's published version document from a web location, parses it into
 * version bundles, and drives update checks, downloads and launches. A constructor builds the
 * request address, either a file under the base URI or a query built from license registry data.
 * LoadVersionInformation then fetches and parses it through ReadApplicationVersion, and that
 * result sets Available once. NeedsUpdate compares a local version with the parsed current
 * version, and GetCurrentVersionBundle picks the bundle that fits that version, this platform and
 * the current culture. DownloadCurrentVersion and StartCurrentVersionUpdate both work on that
 * bundle, and the latter runs its downloaded start object as a new process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using GardeNo.License;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;

namespace GardeNo.Update
{
	/// <summary>
	/// All parsed state is set while a constructor runs. Later calls only read it, apart from the
	/// download state each VersionBundle keeps.
	/// </summary>
	public class ApplicationVersion
	{
		public const string DEFAULT_APPLICATION_VERSION_NAME = "ApplicationVersion";

		public const string DEFAULT_APPLICATION_XML_NAME = "ApplicationVersion.xml";

		public const string APPLICATION_SCRIPT_PATTERN = "{0}.php?id={1}&i={2}&v={3}&sn={4}";

		/// <summary>
		/// Base address that always ends with the fixed suffix the constructors append. It is
		/// passed to VersionBundle.Download when files are fetched.
		/// </summary>
		private readonly string applicationUri;

		/// <summary>
		/// True only when the document was fetched, parsed, named the expected application and held
		/// a bundle for the current version. NeedsUpdate returns false whenever this is false.
		/// </summary>
		private readonly bool available;

		private string applicationName;

		private Version currentVersion;

		/// <summary>
		/// Holds only bundles whose version parsed and that declared a start object, in document
		/// order.
		/// </summary>
		private readonly List<VersionBundle> versionBundles = new List<VersionBundle>();

		private string customData;

		/// <summary>
		/// Last DTD validation error reported during parsing. Validation problems are recorded here
		/// and not thrown, so a document can load while this is set.
		/// </summary>
		private Exception validationException;

		/// <summary>
		/// Delegates to the three-argument constructor with a fixed default file name.
		/// </summary>
		public ApplicationVersion(string applicationName, string applicationUri) : this(applicationName, applicationUri, Encoding.Unicode.GetString(Convert.FromBase64String("QQBwAHAAbABpAGMAYQB0AGkAbwBuAFYAZQByAHMAaQBvAG4ALgB4AG0AbAA=")))
		{
		}

		public ApplicationVersion(string applicationName, string applicationUri, string versionFilename)
		{
			ArgumentChecker.CheckNotNull(applicationName, Encoding.Unicode.GetString(Convert.FromBase64String("QQBwAHAAbABpAGMAYQB0AGkAbwBuAE4AYQBtAGUA")));
			ArgumentChecker.CheckNotNull(applicationUri, Encoding.Unicode.GetString(Convert.FromBase64String("QQBwAHAAbABpAGMAYQB0AGkAbwBuAFUAcgBpAA==")));
			ArgumentChecker.CheckNotNull(versionFilename, Encoding.Unicode.GetString(Convert.FromBase64String("AFYAZQByAHMAaQBvAG4AQgBhAHMAZQBGAGkAbABlAE4AYQBtAGUA")));
			// Appends a fixed suffix when it is missing, so that concatenating the file name
			// yields an address below the base.
			if (!applicationUri.EndsWith(Encoding.Unicode.GetString(Convert.FromBase64String("LwA="))))
			{
				applicationUri = applicationUri + Encoding.Unicode.GetString(Convert.FromBase64String("LwA="));
			}
			this.applicationUri = applicationUri;
			// Network and parse failures are caught inside LoadVersionInformation, so construction
			// does not throw for them; callers must check Available.
			this.available = this.LoadVersionInformation(applicationName, applicationUri + versionFilename);
		}

		/// <summary>
		/// Requests a server-side query instead of a static file, passing the installation id, the
		/// installation date, the running assembly version and the license number.
		/// </summary>
		public ApplicationVersion(string applicationName, string applicationUri, LicenseRegistry licenseRegistry, string versionBaseFileName = null)
		{
			ArgumentChecker.CheckNotNull(applicationName, Encoding.Unicode.GetString(Convert.FromBase64String("QQBwAHAAbABpAGMAYQB0AGkAbwBuAE4AYQBtAGUA")));
			ArgumentChecker.CheckNotNull(applicationUri, Encoding.Unicode.GetString(Convert.FromBase64String("QQBwAHAAbABpAGMAYQB0AGkAbwBuAFUAcgBpAA==")));
			ArgumentChecker.CheckNotNull(licenseRegistry, Encoding.Unicode.GetString(Convert.FromBase64String("SQBuAHMAdABhAGwAbABhAHQAaQBvAG4ASQBkAA==")));
			if (!applicationUri.EndsWith(Encoding.Unicode.GetString(Convert.FromBase64String("LwA="))))
			{
				applicationUri = applicationUri + Encoding.Unicode.GetString(Convert.FromBase64String("LwA="));
			}
			this.applicationUri = applicationUri;
			// Falls back to a fixed base name when none is given.
			if (versionBaseFileName == null)
			{
				versionBaseFileName = Encoding.Unicode.GetString(Convert.FromBase64String("QQBwAHAAbABpAGMAYQB0AGkAbwBuAFYAZQByAHMAaQBvAG4A"));
			}
			Version assemblyVersion = AssemblyHelper.AssemblyVersion;
			// Formats the running assembly's version parts in the order Major, Minor, Revision,
			// Build.
			string text = string.Format(Encoding.Unicode.GetString(Convert.FromBase64String("KwAoAHsAMAB9AC4AewAxAH0ALgB7ADIAfQAuAHsAMwB9ACkA")), assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Revision, assemblyVersion.Build);
			string text2 = licenseRegistry.LicenseNumber;
			// A missing license number is replaced by a fixed placeholder, so the query always
			// receives a value for that argument.
			text2 = ((text2 == null) ? Encoding.Unicode.GetString(Convert.FromBase64String("2gECAAAA0wECAAAA")) : text2);
			// The format arguments are, in order: the base name, the installation id, the
			// formatted installation date, the version text and the license value. The result is
			// appended to the normalized base address.
			string hyphens = applicationUri + string.Format(Encoding.Unicode.GetString(Convert.FromBase64String("RQB4AHQACWFaZGHQFHLpZPNCHNZqDRUMzGVbMT3KTjX2ME2PHfCfNGAFHXOlEARQuUUvIY4TzhIdAI4KQgG8QM2GjXX/GJcCPAC5ZFRPTTL9SMZSSkI6CXoXSkM4SKEYZTT4AUwMAgX4VKWJrmN4LQ4XimY4OW1S")), versionBaseFileName, licenseRegistry.InstallationId, licenseRegistry.InstallationDate.ToString(Encoding.Unicode.GetString(Convert.FromBase64String("AgECAAAAIwACAAAAPQA9ADUBAQECAAAAYy0CAAAA"))), text, text2);
			this.available = this.LoadVersionInformation(applicationName, hyphens);
		}

		/// <summary>
		/// Returns true only if the document at location downloads, parses with a fitting current
		/// bundle, and names applicationName exactly (ordinal, case-sensitive Equals). Every
		/// exception, including the name mismatch thrown here, becomes false.
		/// </summary>
		private bool LoadVersionInformation(string applicationName, string location)
		{
			try
			{
				// Disposing the response after parsing also closes its stream.
				using (WebResponse response = WebRequest.Create(location).GetResponse())
				{
					this.ReadApplicationVersion(response.GetResponseStream());
				}
				if (!applicationName.Equals(this.ApplicationName))
				{
					throw new ArgumentException(Encoding.Unicode.GetString(Convert.FromBase64String("MgECAAAADgABAAAAU/FAYAEAAAB1APEAJgMQAAYAAAAJ8SXp33UA8RzxPehBAgQPAQHxIwECAQECAgECAAcB8XjxWu54KgBtMfEr8WzxMvEtOQECAQ==")) + location);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public string ApplicationUri
		{
			get
			{
				return this.applicationUri;
			}
		}

		public bool Available
		{
			get
			{
				return this.available;
			}
		}

		public Exception ValidationException
		{
			get
			{
				return this.validationException;
			}
		}

		public string ApplicationName
		{
			get
			{
				return this.applicationName;
			}
		}

		public Version CurrentVersion
		{
			get
			{
				return this.currentVersion;
			}
		}

		public string CurrentVersionString
		{
			get
			{
				// Formats the current version with its build part through a fixed format string.
				// It throws when currentVersion is null, which happens if loading stopped before
				// the root attributes were read.
				return ApplicationVersion.Version2String(this.currentVersion, true, Encoding.Unicode.GetString(Convert.FromBase64String("LgECAAAAOQE=")));
			}
		}

		/// <summary>
		/// Indexes the kept bundles in document order; an out-of-range index throws from List.
		/// </summary>
		public VersionBundle this[int index]
		{
			get
			{
				return this.versionBundles[index];
			}
		}

		public int Count
		{
			get
			{
				return this.versionBundles.Count;
			}
		}

		public string CustomData
		{
			get
			{
				return this.customData;
			}
		}

		public struct ProgressConstants
		{
			public const string Update = "Update";

			public const string Download = "Download";

			public const string DownloadFile = "DownloadFile";

			public const string StartUpdate = "StartUpdate";
		}

		/// <summary>
		/// Parses the version document in this order: the root element's two required attributes,
		/// an optional custom data element, then a run of sibling bundle elements. It throws if the
		/// root attributes are missing or if no bundle fits the current version, platform and
		/// culture; LoadVersionInformation turns either case into Available = false.
		/// </summary>
		private void ReadApplicationVersion(Stream applicationVersionStream)
		{
			XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
			// DTD processing and DTD validation are both enabled, and errors go to OnValidation
			// instead of being thrown.
			xmlReaderSettings.DtdProcessing = DtdProcessing.Parse;
			xmlReaderSettings.ValidationType = ValidationType.DTD;
			xmlReaderSettings.ValidationEventHandler += this.OnValidation;
			// The resolver maps two DTD identifiers to the same local resource, so the DTD is read
			// locally and not fetched.
			LocalRessourceXmlResolver localRessourceXmlResolver = new LocalRessourceXmlResolver();
			localRessourceXmlResolver.SetResourceAlias(Encoding.Unicode.GetString(Convert.FromBase64String("QwBvAG4AdABlAHgAdAAuAGQAdABkAA==")), Encoding.Unicode.GetString(Convert.FromBase64String("ZAB0AGQALwBBAHAAcABsAGkAYwBhAHQAaQBvAG4AVgBlAHIAcwBpAG8AbgAuAGQAdABkAA==")));
			localRessourceXmlResolver.SetResourceAlias(Encoding.Unicode.GetString(Convert.FromBase64String("gAECAAAARGoCAAAADgABAAAAL2UBAQECAAAAICwrAQ==")), Encoding.Unicode.GetString(Convert.FromBase64String("ZAB0AGQALwBBAHAAcABsAGkAYwBhAHQAaQBvAG4AVgBlAHIAcwBpAG8AbgAuAGQAdABkAA==")));
			xmlReaderSettings.XmlResolver = localRessourceXmlResolver;
			XmlReader xmlReader = XmlReader.Create(applicationVersionStream, xmlReaderSettings);
			xmlReader.Read();
			// If the root element is not found, the name and version stay null.
			if (xmlReader.ReadToFollowing(ApplicationVersion.DEFAULT_APPLICATION_VERSION_NAME))
			{
				this.applicationName = xmlReader.GetAttribute(Encoding.Unicode.GetString(Convert.FromBase64String("agECAAAAaD0AAQAAAA==")));
				this.currentVersion = ApplicationVersion.String2Version(xmlReader.GetAttribute(Encoding.Unicode.GetString(Convert.FromBase64String("WAECAAAAYD0wAQIAAAA="))));
				if (this.applicationName == null || this.currentVersion == null)
				{
					throw new Exception(Encoding.Unicode.GetString(Convert.FromBase64String("BgECAAAAWw8BAgEBAgIBAgACHgECAAAAAIsBAQ==")));
				}
			}
			// Moves to the first child start element; its name decides which optional section is
			// read next.
			ApplicationVersion.ReadToNextStartElement(xmlReader);
			if (xmlReader.Name.Equals(Encoding.Unicode.GetString(Convert.FromBase64String("KQBwAHAAbABpAGMAYQB0AGkAbwBuAEMAdQBzAHQAbwBtAEQAYQB0AGEA"))))
			{
				this.customData = xmlReader.ReadElementContentAsString();
				ApplicationVersion.ReadToNextStartElement(xmlReader);
			}
			if (xmlReader.Name.Equals(Encoding.Unicode.GetString(Convert.FromBase64String("agECAAAAcj0wAQIAAAA="))))
			{
				// Each pass handles one bundle element. A bundle whose version does not parse is
				// skipped, but ReadToNextSibling still advances past it.
				do
				{
					Version version = ApplicationVersion.String2Version(xmlReader.GetAttribute(Encoding.Unicode.GetString(Convert.FromBase64String("WAECAAAAYD0wAQIAAAA="))));
					if (version != null)
					{
						VersionBundle versionBundle = new VersionBundle(version, xmlReader.GetAttribute(Encoding.Unicode.GetString(Convert.FromBase64String("ZwECAAAAcj0wAQIAAAA="))), xmlReader.GetAttribute(Encoding.Unicode.GetString(Convert.FromBase64String("SAECAAAAcz0wAQIAAAA="))));
						// Reads the bundle's children. IsStartElement skips whitespace and
						// comments, so the loop stops at the first other content node, normally
						// the bundle's end tag.
						do
						{
							xmlReader.Read();
							if (xmlReader.IsStartElement())
							{
								if (xmlReader.Name.Equals(Encoding.Unicode.GetString(Convert.FromBase64String("TAECAAAAVD0wAQIAAAA="))))
								{
									string text = xmlReader.GetAttribute(Encoding.Unicode.GetString(Convert.FromBase64String("RwECAAAAbT0wAQIAAAA=")));
									if (!string.IsNullOrEmpty(text))
									{
										// This child kind both sets the start object and adds it
										// to the file list; if several appear, the last one
										// becomes the start object.
										versionBundle.StartObject = text;
										versionBundle.AddFile(text);
									}
								}
								else if (xmlReader.Name.Equals(Encoding.Unicode.GetString(Convert.FromBase64String("NwBmAGkAbABlAA=="))))
								{
									string text2 = xmlReader.GetAttribute(Encoding.Unicode.GetString(Convert.FromBase64String("RwECAAAAbT0wAQIAAAA=")));
									if (!string.IsNullOrEmpty(text2))
									{
										versionBundle.AddFile(text2);
									}
								}
							}
						}
						while (xmlReader.IsStartElement());
						// Bundles that never received a start object are discarded.
						if (versionBundle.StartObject != null)
						{
							this.versionBundles.Add(versionBundle);
						}
					}
				}
				while (xmlReader.ReadToNextSibling(Encoding.Unicode.GetString(Convert.FromBase64String("agECAAAAcj0wAQIAAAA="))));
			}
			// The check uses the current platform and culture, so the same document can load on
			// one machine and fail on another.
			if (this.GetCurrentVersionBundle() == null)
			{
				throw new Exception(Encoding.Unicode.GetString(Convert.FromBase64String("1gECAAAA3wECAAAAWwECAAAAAEwAAQAAAAAA")));
			}
		}

		/// <summary>
		/// Reads forward until the reader sits on a start element. It returns false at the end of
		/// input and leaves the reader there.
		/// </summary>
		private static bool ReadToNextStartElement(XmlReader xr)
		{
			while (xr.Read())
			{
				if (xr.IsStartElement())
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Replaces missing (negative) parts with 0; for example "1.2" gives Major 1, Minor 2 and 0
		/// for the other two parts. Null or unparsable input returns null instead of throwing.
		/// </summary>
		public static Version String2Version(string versionString)
		{
			Version result;
			if (versionString == null)
			{
				result = null;
			}
			else
			{
				try
				{
					Version version = new Version(versionString);
					result = new Version(version.Major, version.Minor, (version.Revision >= 0) ? version.Revision : 0, (version.Build >= 0) ? version.Build : 0);
				}
				catch
				{
					result = null;
				}
			}
			return result;
		}

		/// <summary>
		/// Builds Major.Minor, then adds Revision when it is set, then adds Build only when
		/// includeBuild is true and Build is set. A non-null buildFormat is a composite format that
		/// receives the build number; otherwise a dot separator is used. For example, new
		/// Version(1, 2) yields "1.2" because both later parts are -1. A null version throws.
		/// </summary>
		public static string Version2String(Version version, bool includeBuild, string buildFormat)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(version.Major);
			stringBuilder.Append('.');
			stringBuilder.Append(version.Minor);
			if (version.Revision >= 0)
			{
				stringBuilder.Append('.');
				stringBuilder.Append(version.Revision);
			}
			if (includeBuild && version.Build >= 0)
			{
				if (buildFormat != null)
				{
					stringBuilder.Append(string.Format(buildFormat, version.Build));
				}
				else
				{
					stringBuilder.Append('.');
					stringBuilder.Append(version.Build);
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Overwrites any earlier value, so only the most recent error is kept.
		/// </summary>
		private void OnValidation(object sender, ValidationEventArgs args)
		{
			this.validationException = args.Exception;
		}

		public bool NeedsUpdate()
		{
			// Compares against the version of the process's entry assembly.
			return this.NeedsUpdate(Assembly.GetEntryAssembly().GetName().Version);
		}

		public bool NeedsUpdate(Assembly applicationAssembly)
		{
			return this.NeedsUpdate(applicationAssembly.GetName().Version);
		}

		public bool NeedsUpdate(Version appVersion)
		{
			ArgumentChecker.CheckNotNull(appVersion, Encoding.Unicode.GetString(Convert.FromBase64String("TAECAAAAUEoCAAAAaAECAAAA")));
			if (!this.available)
			{
				return false;
			}
			if (appVersion.Major != this.currentVersion.Major)
			{
				return appVersion.Major < this.currentVersion.Major;
			}
			if (appVersion.Minor != this.currentVersion.Minor)
			{
				return appVersion.Minor < this.currentVersion.Minor;
			}
			if (appVersion.Revision != this.currentVersion.Revision)
			{
				return appVersion.Revision < this.currentVersion.Revision;
			}
			return appVersion.Build < this.currentVersion.Build;
		}

		public VersionBundle GetCurrentVersionBundle()
		{
			// Asks for the current version on this machine's platform and in the current culture;
			// the result may be null.
			return this.GetVersionBundle(this.currentVersion, OSUtilities.PlatformString, CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Among bundles whose Fits accepts the version and platform, picks the one with the
		/// smallest non-negative culture distance; a negative distance rejects a bundle. Ties keep
		/// the earlier bundle, and distance 0 returns at once. For example, distances 3, 1, 1
		/// select the second bundle. A null culture is compared as the invariant culture, and null
		/// is returned when nothing matches.
		/// </summary>
		public VersionBundle GetVersionBundle(Version version, string platform, CultureInfo culture = null)
		{
			ArgumentChecker.CheckNotNull(version, Encoding.Unicode.GetString(Convert.FromBase64String("WAECAAAAYD0wAQIAAAA=")));
			if (culture == null)
			{
				culture = CultureInfo.InvariantCulture;
			}
			VersionBundle result = null;
			// Starts at int.MaxValue so that any accepted distance beats it.
			int num = 2147483647;
			foreach (VersionBundle versionBundle in this.versionBundles)
			{
				if (versionBundle.Fits(version, platform))
				{
					int distance = CultureInfoExtension.GetDistance(versionBundle.Language, culture);
					if (distance >= 0 && distance < num)
					{
						result = versionBundle;
						num = distance;
						if (distance == 0)
						{
							return versionBundle;
						}
					}
				}
			}
			return result;
		}

		public string DownloadCurrentVersion()
		{
			return this.DownloadCurrentVersion((IProgressMonitor)null);
		}

		/// <summary>
		/// Returns the bundle's local download path when the download succeeds, otherwise null.
		/// </summary>
		public string DownloadCurrentVersion(IProgressMonitor progressMonitor)
		{
			VersionBundle currentVersionBundle = this.GetCurrentVersionBundle();
			if (currentVersionBundle.Download(this.applicationUri, progressMonitor))
			{
				return currentVersionBundle.LocalDownloadPath;
			}
			return null;
		}

		public bool StartCurrentVersionUpdate()
		{
			return this.StartCurrentVersionUpdate((IProgressMonitor)null);
		}

		/// <summary>
		/// Runs a progress task of two units: one for the download, which is skipped if the bundle
		/// already has a local path, and one for starting the downloaded start object as a process
		/// without a window. It returns false if the download fails or if starting throws; in the
		/// latter case the task is cancelled.
		/// </summary>
		public bool StartCurrentVersionUpdate(IProgressMonitor progressMonitor = null)
		{
			if (progressMonitor == null)
			{
				progressMonitor = new DefaultProgressMonitor();
			}
			IProgressMonitorTask progressMonitorTask = progressMonitor.StartTask(Encoding.Unicode.GetString(Convert.FromBase64String("DwECAAAAVgEBAQ==")), 2L, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
			progressMonitorTask.SubtaskWork = 1L;
			VersionBundle currentVersionBundle = this.GetCurrentVersionBundle();
			// Reuses a bundle already downloaded by DownloadCurrentVersion.
			if (currentVersionBundle.LocalDownloadPath == null && !currentVersionBundle.Download(this.applicationUri, (IProgressMonitor)progressMonitorTask))
			{
				return false;
			}
			try
			{
				progressMonitorTask.SubtaskWork = 1L;
				IProgressMonitorTask startTask = progressMonitorTask.StartTask(Encoding.Unicode.GetString(Convert.FromBase64String("RgECAAAAUSU9ARYBAQ==")), 1L, -1L, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
				// Stores the start object's local and remote names, the download path and the
				// bundle itself as keyed values on the subtask.
				startTask[Encoding.Unicode.GetString(Convert.FromBase64String("AQECAAAAUQDwAQIAAAA="))] = currentVersionBundle.LocalDownloadedStartObject;
				startTask[Encoding.Unicode.GetString(Convert.FromBase64String("KQECAAAAWQDwAQIAAAA="))] = currentVersionBundle.StartObject;
				startTask[Encoding.Unicode.GetString(Convert.FromBase64String("IgECAAAAVRYBAQ=="))] = currentVersionBundle.LocalDownloadPath;
				startTask[Encoding.Unicode.GetString(Convert.FromBase64String("CwECAAAAUvEG8A=="))] = currentVersionBundle;
				// Cancelling is disabled before the process is launched.
				startTask.CancelEnabled = false;
				// The process is started and not waited on; returning true means only that Start
				// did not throw.
				new Process
				{
					StartInfo = 
					{
						FileName = currentVersionBundle.LocalDownloadedStartObject,
						CreateNoWindow = true
					}
				}.Start();
				startTask.Finish();
				progressMonitorTask.Finish();
				return true;
			}
			catch (Exception)
			{
				progressMonitorTask.Cancel();
				return false;
			}
		}
	}
}
