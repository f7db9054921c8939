/*
 * Saves one settings object to an XML file and loads it back; the file path is the properties
 * directory, an optional namespace folder, and Name plus ".cfg". Save and Load both build an
 * XmlSerializer from the runtime type of the object currently held, so Load needs an instance to
 * be set first. The generic subclass sets one by creating a new TP in its constructors. The
 * properties directory is static and shared by every container, and by default it is the folder of
 * the per-user roaming configuration file. Failures while writing or reading are caught and
 * reported as false.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace GardeNo.Utilities.Serialization
{
	/// <summary>
	/// Persistent properties container. This is a "wrapper-model" for properties stored in XML format in files.<br/>
	/// <strong>Directory structure:</strong><br/>
	/// <c>&lt;Properties Directory&gt;[\&lt;Namespace&gt;]\&lt;Name&gt;.cfg</c>
	/// </summary>
	public class PersistentPropertiesContainer : INamed
	{
		/// <summary>
		/// Shared by all containers; while it is null, the default directory is computed on every
		/// read of PropertiesDirectory.
		/// </summary>
		private static string propertiesDirectory = null;
		private readonly string name;
		private string namespaceValue = null;
		private object properties = null;

		/// <summary>
		/// Initializes a new instance of the <see cref="PersistentPropertiesContainer"/> class.
		/// </summary>
		/// <param name="element">Element is named.</param>
		public PersistentPropertiesContainer(INamed element) : this((element == null ? null : element.Name)) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="PersistentPropertiesContainer"/> class.
		/// </summary>
		/// <param name="name">Element's name. Must not be null.</param>
		public PersistentPropertiesContainer(string name) {
			// A null name is rejected, including the null that the INamed constructor passes on
			// when the element is null.
			ArgumentChecker.CheckNotNull(name, "name");
			this.name = name;
		}

		/// <summary>
		/// Gets or sets the directory where the properties files are stored.<br/>
		/// If not set, the default properties directory is used.
		/// </summary>
		/// <value>The properties directory.</value>
		public static string PropertiesDirectory {
			get { 
				// The field is read into a local once, so a concurrent set cannot change it
				// between the null test and the return.
				var currentPropertiesDirectory = propertiesDirectory;
				return currentPropertiesDirectory == null ? DefaultPropertiesDirectory : currentPropertiesDirectory; 
			}
			set { 
				ArgumentChecker.CheckNotNull(value, "value");
				propertiesDirectory = value; 
			}
		}

		/// <summary>
		/// Gets the default properties directory. This is the path of the user's application configuration.
		/// </summary>
		/// <value>The default properties directory.</value>
		public static string DefaultPropertiesDirectory {
			get {
				// Uses the path of the running executable's per-user roaming configuration, of
				// which only the folder part is returned.
				var filePath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming).FilePath;
				return PathUtilities.GetParentPath(filePath, false);
			}
		}

		/// <summary>
		/// Element's name.
		/// </summary>
		/// <value>The element's name.</value>
		public string Name {
			get { 
				return name; 
			}
		}

		/// <summary>
		/// Gets or sets the namespace where the file is located (relative to the properties directory).
		/// </summary>
		/// <value>The namespace of the properties container.<br/>The value can be <code>null</code>.</value>
		/// <remarks>If separators must be specified in a namespace, use the host namespace's parts separator.</remarks>
		public string Namespace {
			get { 
				return namespaceValue; 
			}
			set { 
				if (value != null) {
					// A namespace that contains a path separator is refused, so it adds exactly
					// one folder level below the properties directory.
					ArgumentChecker.CheckTrue(value.IndexOfAny(PathUtilities.HostSeparatorChars) < 0, "The namespace cannot contain separator chars \"{0}\".", PathUtilities.HostSeparatorChars);
				}
				namespaceValue = value; 
			}
		}

		/// <summary>
		/// Gets the file name of the file where the properties are stored.
		/// </summary>
		/// <value>The file name.</value>
		public string FileName {
			get {
				string result = PropertiesDirectory;
				if (namespaceValue != null) {
					result = PathUtilities.CombinePaths(result, namespaceValue);
				}
				// With Namespace "Editor" and Name "Layout" the result is the properties directory
				// combined with Editor and Layout.cfg; without a namespace, the file sits directly
				// in the properties directory.
				return PathUtilities.CombinePaths(result, String.Format("{0}.cfg", Name));
			}
		}

		/// <summary>
		/// Gets or sets the properties.
		/// </summary>
		/// <value>The properties object.<br/>The value can be <code>null</code>.</value>
		/// <remarks>
		/// The property <code>Properties</code> should denote an object to be serialized in in an XML file.
		/// The class of properties must supply a default constructor, either explicitly, or implicit, in order to instantiation can take place on deserialization.
		/// </remarks>
		public object Properties {
			get { return properties; }
			set { properties = value; }
		}

		/// <summary>
		/// Gets the properties as a specified type.
		/// </summary>
		/// <returns>Properties object with the specified type.</returns>
		/// <typeparam name="TP">Type of the properties object.</typeparam>
		public TP GetProperties<TP>() {
			// A plain cast: if the held object is of another type, it throws InvalidCastException.
			return (TP)Properties;
		}

		/// <summary>
		/// Saves the properties container. After calling this method, check the content of <code>Properties</code> property.<br/>
		/// Note that after successful save to items retains the original property object instance.
		/// </summary>
		/// <returns><c>True</c>, if the save succeeded, <c>false</c> otherwise.</returns>
		public bool Save() {
			// A blank directory is an error, while a missing settings object only returns false,
			// since there is nothing to write.
			if (String.IsNullOrWhiteSpace(PropertiesDirectory)) {
				throw new IllegalStateException(String.Format("Properties directory not specified for {0}.", GetType().FullName));
			}
			if (properties == null) {
				return false;
			}
			var folder = PathUtilities.GetParentPath(FileName, false);
			if (!Directory.Exists(folder)) {
				// A file with the folder's name would make CreateDirectory fail, so that case is
				// reported with its own message.
				if (File.Exists(folder)) {
					throw new ArgumentException(String.Format("Failed to save properties containter, because the folder {0} is a file.", folder));
				}
				try {
					Directory.CreateDirectory(folder);
				} catch {
					// A failed create is tolerated if the folder exists afterwards, for example
					// when another process created it in the meantime.
					if (!Directory.Exists(folder)) {
						throw new ArgumentException(String.Format("Failed to create folder to save properties file {0}.", folder));
					}
				}
			}
			try {
				// FileMode.Create overwrites an existing file, and FileShare.None keeps others
				// from opening it while it is written; Encoding.UTF8 writes a byte order mark.
				using (var writer = new StreamWriter (File.Open (FileName, FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8)) {
					// The serializer follows the runtime type, so a subclass instance is written
					// with its own members.
					var serializer = new XmlSerializer(properties.GetType());
					serializer.Serialize(writer, Properties);
				}
				return true;
			} catch (Exception) { }
			return false;
		}

		/// <summary>
		/// Loads the property collection from disk.
		/// </summary>
		/// <returns><c>true</c> if the properties container was successfully loaded, <c>false</c> otherwise.</returns>
		/// <remarks>
		/// The method returns <c>false</c> if there is no serialization file to open (the properties container has not yet been saved).
		/// </remarks>
		public bool Load() {
			// A file that was never saved is a normal case and gives false, not an error.
			if (!File.Exists(FileName)) {
				return false;
			}
			// The held instance is needed only for its runtime type, which picks the serializer;
			// the generic subclass sets one in its constructors.
			if (properties == null) {
				return false;
			}
			try {
				using (var reader = new StreamReader (File.Open (FileName, FileMode.Open, FileAccess.Read, FileShare.Read))) {
					var serializer = new XmlSerializer(properties.GetType());
					// The deserialized object replaces the held instance, so references taken
					// before Load keep the old values; if Deserialize throws, properties is left
					// as it was.
					properties = serializer.Deserialize(reader);
				}
				return true;
			} catch (Exception) { }
			return false;
		}
	}

	/// <summary>
	/// Container of persistable properties.
	/// </summary>
	/// <typeparam name="TP">Type of the properties object.</typeparam>
	public class PersistentPropertiesContainer<TP> : PersistentPropertiesContainer where TP : new()  {

		/// <summary>
		/// Initializes a new instance of the <see cref="GardeNo.Utilities.Serialization.PersistentPropertiesContainer`1"/> class.
		/// </summary>
		/// <param name="element">Element is named.</param>
		public PersistentPropertiesContainer(INamed element) : base (element) {
			// A fresh TP gives Load a type to deserialize into, and gives Save something to write
			// before any file exists.
			Properties = new TP();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="GardeNo.Utilities.Serialization.PersistentPropertiesContainer`1"/> class.
		/// </summary>
		/// <param name="name">Element's name.</param>
		public PersistentPropertiesContainer(string name) : base (name) {
			Properties = new TP();
		}

		/// <summary>
		/// Gets or sets the element's properties.<br/>
		/// In order to store or restore the properties of an element, after setting the <code>Properties</code> property, call the <code>Save</code> or <code>Load</code> method respectively.
		/// </summary>
		/// <value>The element's properties.</value>
		public new TP Properties {
			// Hides the base property with a typed one; both read and write the same field, so the
			// base class works on the same object.
			get { 
				return GetProperties<TP>(); 
			}
			set { 
				base.Properties = value; 
			}
		}
	}
}
