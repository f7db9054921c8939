/*
 * Holds the settings of a backup store and moves them to and from an XML file named
 * datastore.settings in the store directory. Each value lives in a registered PropertyDefinition
 * and is reached through a typed property whose XmlAttribute gives its XML name. Read deserializes
 * an existing file or returns an instance with the registered defaults, and Write overwrites the
 * file with the current values. Both go through the given IFileAccessBasic, and ToString uses the
 * same XmlSerializer to show the values as XML text.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using GardeNo.IO.FileAccess;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.DS
{
	/// <summary>
	/// Serializes as a root element named datastore, with every setting written as one of its
	/// attributes.
	/// </summary>
	[XmlRoot(ElementName = "datastore")]
	public class DataStoreSettingsTO : AbstractDeepTO, System.IEquatable<DataStoreSettingsTO>, IDataStoreInfo
	{
		public const string DATA_STORE_SETTINGS_FILENAME = "datastore.settings";


		public DataStoreSettingsTO()
		{
		}


		//
		// properties start here
		//
		public static readonly PropertyDefinition VERSION_PROPERTY = PropertyDefinition.Register<System.Version, DataStoreSettingsTO>(
			"Version",
			AssemblyHelper.AssemblyVersion);

		/// <summary>
		/// Each definition pairs a property name and type with the default that is returned until a
		/// value is set; the revision, counters and sizes below all start at 0.
		/// </summary>
		public static readonly PropertyDefinition STORAGE_FORMAT_PROPERTY = PropertyDefinition.Register<StorageFormat, DataStoreSettingsTO>(
			"StorageFormat",
			default(StorageFormat));

		public static readonly PropertyDefinition PASSWORD_HASH_PROPERTY = PropertyDefinition.Register<string, DataStoreSettingsTO>(
			"PasswordHash",
			null);

		public static readonly PropertyDefinition STORE_REVISION_PROPERTY = PropertyDefinition.Register<long, DataStoreSettingsTO>(
			"StoreRevision",
			0L);

		public static readonly PropertyDefinition FILE_COUNT_PROPERTY = PropertyDefinition.Register<long, DataStoreSettingsTO>(
			"FileCount",
			0L);

		public static readonly PropertyDefinition FILE_VERSION_COUNT_PROPERTY = PropertyDefinition.Register<long, DataStoreSettingsTO>(
			"FileVersionCount",
			0L);

		public static readonly PropertyDefinition FILE_ALIAS_COUNT_PROPERTY = PropertyDefinition.Register<long, DataStoreSettingsTO>(
			"FileAliasCount",
			0L);

		public static readonly PropertyDefinition FILE_VERSION_SIZE_PROPERTY = PropertyDefinition.Register<long, DataStoreSettingsTO>(
			"FileVersionSize",
			0L);

		public static readonly PropertyDefinition FILE_ALIAS_SIZE_PROPERTY = PropertyDefinition.Register<long, DataStoreSettingsTO>(
			"FileAliasSize",
			0L);

		/// <summary>
		/// Kept out of the XML because the version is written through VersionAsString instead.
		/// </summary>
		[XmlIgnore]
		public System.Version Version
		{
			get { return GetPropertyValue<System.Version>(VERSION_PROPERTY); }
			set { SetPropertyValue(VERSION_PROPERTY, value); }
		}

		[XmlAttribute("version")]
		public string VersionAsString
		{
			get { return Version.ToString(2); }
			set { Version = System.Version.Parse(value); }
		}

		[XmlAttribute("storageFormat")]
		public StorageFormat StorageFormat
		{
			get { return GetPropertyValue<StorageFormat>(STORAGE_FORMAT_PROPERTY); }
			set { SetPropertyValue(STORAGE_FORMAT_PROPERTY, value); }
		}

		[XmlAttribute("pwd")]
		public string PasswordHash
		{
			get { return GetPropertyValue<string>(PASSWORD_HASH_PROPERTY); }
			set { SetPropertyValue(PASSWORD_HASH_PROPERTY, value); }
		}

		[XmlAttribute("revision")]
		public long StoreRevision
		{
			get { return GetPropertyValue<long>(STORE_REVISION_PROPERTY); }
			set { SetPropertyValue(STORE_REVISION_PROPERTY, value); }
		}

		[XmlAttribute("filecount")]
		public long FileCount
		{
			get { return GetPropertyValue<long>(FILE_COUNT_PROPERTY); }
			set { SetPropertyValue(FILE_COUNT_PROPERTY, value); }
		}

		[XmlAttribute("fileversioncount")]
		public long FileVersionCount
		{
			get { return GetPropertyValue<long>(FILE_VERSION_COUNT_PROPERTY); }
			set { SetPropertyValue(FILE_VERSION_COUNT_PROPERTY, value); }
		}

		[XmlAttribute("filealiascount")]
		public long FileAliasCount
		{
			get { return GetPropertyValue<long>(FILE_ALIAS_COUNT_PROPERTY); }
			set { SetPropertyValue(FILE_ALIAS_COUNT_PROPERTY, value); }
		}

		[XmlAttribute("fileversionsize")]
		public long FileVersionSize
		{
			get { return GetPropertyValue<long>(FILE_VERSION_SIZE_PROPERTY); }
			set { SetPropertyValue(FILE_VERSION_SIZE_PROPERTY, value); }
		}

		[XmlAttribute("filealiassize")]
		public long FileAliasSize
		{
			get { return GetPropertyValue<long>(FILE_ALIAS_SIZE_PROPERTY); }
			set { SetPropertyValue(FILE_ALIAS_SIZE_PROPERTY, value); }
		}


		//
		// now methods
		//
		/// <summary>
		/// Reads the datastore settings from the directly if it exists, else the default one is returned.
		/// </summary>
		/// <param name="directory">the store directory</param>
		/// <param name="fileAccessBasic">the file system reader with write access</param>
		/// <returns>Tthe store settings come always from the native file system (no zip/vfs file access supported)</returns>
		public static DataStoreSettingsTO Read(string directory, IFileAccessBasic fileAccessBasic)
		{
			ArgumentChecker.CheckNotNull(directory, "directory");
			ArgumentChecker.CheckNotNull(fileAccessBasic, "fileAccessBasic");

			string metaFile = PathUtilities.CombinePaths(directory, DATA_STORE_SETTINGS_FILENAME);

            // A missing file is not an error: the caller gets a new instance whose properties all
            // report their registered defaults.
            if (fileAccessBasic.FileExists(metaFile))
            {
                // read settings from existing file

                using (var source = fileAccessBasic.Open(
					metaFile,
					FileMode.Open,
					System.IO.FileAccess.Read,
					FileShare.Read))
				using (TextReader reader = new StreamReader(source))
				{
					XmlSerializer serializer = new XmlSerializer(typeof(DataStoreSettingsTO));
					var metaData = (DataStoreSettingsTO)serializer.Deserialize(reader);

					// Whatever version the file held is replaced by the default registered for
					// VERSION_PROPERTY, so a loaded instance always reports that version rather
					// than the stored one.
					metaData.Version = (System.Version)VERSION_PROPERTY.DefaultValue;

					return metaData;
				}
			}

			return new DataStoreSettingsTO();
		}

		/// <summary>
		/// Writes the datastore settings to the native file system even if the file behind the file system reader would be a vfs or zip archive
		/// </summary>
		/// <param name="directory">the store directory</param>
		/// <param name="fileAccessBasic">the file system reader with write access</param>
		public void Write(string directory, IFileAccessBasic fileAccessBasic)
		{
			ArgumentChecker.CheckNotNull(directory, "directory");
			ArgumentChecker.CheckNotNull(fileAccessBasic, "fileAccessBasic");

			// The directory is created first so that a new store directory does not make the open
			// below fail.
			fileAccessBasic.EnsureDirectoryExists(directory);

			string metaFile = PathUtilities.CombinePaths(directory, DATA_STORE_SETTINGS_FILENAME);

			// FileMode.Create truncates an existing file, and FileShare.None keeps other readers
			// out until the writer is disposed, which also flushes and closes the underlying
			// stream.
			using (TextWriter writer = new StreamWriter(
				fileAccessBasic.Open(
					metaFile,
					FileMode.Create,
					System.IO.FileAccess.Write,
					FileShare.None),
				System.Text.Encoding.UTF8))
			{
				var serializer = new XmlSerializer(typeof(DataStoreSettingsTO));
				serializer.Serialize(writer, this);
			}
		}

		/// <summary>
		/// Equality is left to AbstractDeepTO.Equals; nothing specific to this class is compared
		/// here.
		/// </summary>
		public bool Equals(DataStoreSettingsTO other)
		{
			return base.Equals(other);
		}

		public override string ToString()
		{
			// Serializes into an in-memory StringBuilder and produces the same attributes that
			// Write puts on disk; the XML declaration names UTF-16 because StringWriter reports
			// that encoding.
			var builder = new StringBuilder();
			using (TextWriter writer = new StringWriter(builder))
			{
				var serializer = new XmlSerializer(typeof(DataStoreSettingsTO));
				serializer.Serialize(writer, this);
				writer.Close();
			}

			return builder.ToString();
		}
	}
}
