using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using GardeNo.IO.FileAccess;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Utilities.Serialization;


namespace GardeNo.IO.FileInfoFilter
{

  /// <summary>
  /// Implements an interface to manager fileinfo filters in an underlying store.
  /// </summary>
  /// <remarks>
  /// Filers are stored in XML files with a ".ff" extension into a given directory.
  /// </remarks>
  public class FileInfoFilterManager:
    IFileInfoFilterManager
  {

    #region Constructors, Init and Termination

    /// <summary>
    /// Class constructor to initialize known filter types.
    /// </summary>
    static FileInfoFilterManager()
    {
      // Forcing each filter's static constructor makes it register its XML root name with
      // AddXmlKnowType before any stored file is read, so IsXmlKnownType can resolve the "type"
      // attribute even if no instance of that filter was ever touched.
      foreach (Type type in knownFilterTypes)
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);

    } // Static Constructor

    /// <summary>
    /// Creates a filter store instance.
    /// </summary>
    /// <param name="storePath">The store directory path.</param>
    /// <param name="fileAccess">The file access for store access.</param>
    /// <param name="parent">A optional parent filter store.</param>
    /// <exception cref="ArgumentNullException">One of the arguments is null.</exception>
    public FileInfoFilterManager(string storePath, IFileAccessBasic fileAccess, IFileInfoFilterManager parent = null)
    {

      // expectations...
      ArgumentChecker.CheckNotNull(storePath, "storePath");
      // A null parent is allowed and means lookups stop at this store.
      ArgumentChecker.CheckNotNull(fileAccess, "fileAccess");
      // remember content...
      this.parent = parent;
      this.fileAccess = fileAccess;
      // storePath need not exist yet; StoreFileFilter creates it on first write.
      this.storePath = storePath;

    } // Constructor

    #endregion


    #region Properties

    /// <summary>
    /// The parent filter store or null.
    /// </summary>
    public IFileInfoFilterManager Parent
    {
      get { return parent; }
    } // Parent

    /// <summary>
    /// The store path.
    /// </summary>
    public string StorePath
    {
      get { return storePath; }
    } // StorePath

    /// <summary>
    /// The file access.
    /// </summary>
    public IFileAccessBasic FileAccess
    {
      get { return fileAccess; }
    } // FileAccess

    #endregion


    #region Public Methods

    /// <summary>
    /// Index operator to get or to store a fileinfo filter.
    /// </summary>
    /// <exception cref="ArgumentNullException">A the given array is null.</exception>
    public IFileInfoFilter this[string filterName]
    {
      get
      {
        int version;
        // A filter in this store hides one of the same name in the parent; the parent is only
        // asked when the local read yields null, which includes unreadable or unknown-type files.
        IFileInfoFilter result = ReadFileFilter(filterName, out version);
        if (result == null && parent != null)
          result = parent[filterName];
        return result;
      }
      set
      {
        // Assigning null deletes the stored file instead of storing an empty filter.
        if (value != null)
          StoreFileFilter(filterName, value);
        else
          RemoveFileFilter(filterName);
      }
    } // this[...]

    /// <see cref="IFileInfoFilterManager.FileFilterNames"/>
    public string[] FileFilterNames
    {
      get
      {
        // Names are cached for ten minutes; every read, store and remove resets filterNamesTime to
        // MinValue so the next call here always relists the folder.
        if (DateTime.Now.Subtract(filterNamesTime).CompareTo(refreshInterval) >= 0)
          RefreshFilterNames();
        if (parent != null)
          return filterNames.Concat(parent.FileFilterNames).ToArray();
        else
          return filterNames.ToArray();
      }
    } // FileFilterNames

    /// <summary>
    /// Returns true if the filter store contains the given fitler.
    /// </summary>
    public bool ContainsFileFilter(string filterName)
    {
      return ContainsFileFilter(filterName, true);
    } // ContainsFileFilter

    /// <summary>
    /// Returns true if the filter store contains the given fitler.
    /// </summary>
    public bool ContainsFileFilter(string filterName, bool allowParent)
    {

      // expectations...
      ArgumentChecker.CheckNotNull(filterName, "filterName");
      // The name is reduced to valid file name characters before the lookup, so "a:b" and "ab"
      // refer to the same filter; a name made only of invalid characters or blanks throws
      // ArgumentException.
      String name = filterName.FilterOut(new string(System.IO.Path.GetInvalidFileNameChars())).TrimEnd();
      ArgumentChecker.CheckTrue(!String.IsNullOrEmpty(name), "filterName");
      // check...
      if (DateTime.Now.Subtract(filterNamesTime).CompareTo(refreshInterval) >= 0)
        RefreshFilterNames();
      if (filterNames.Contains(name))
        return true;
      // The original filterName is passed on, since the parent applies the same cleanup itself.
      return allowParent && parent != null && parent.ContainsFileFilter(filterName);

    } // ContainsFileFilter

    /// <summary>
    /// Reads the given filter and its optional store version.
    /// </summary>
    /// <exception cref="ArgumentNullException">A the given array is null.</exception>
    /// <exception cref="ArgumentException">The filter name ist invalid.</exception>
    public IFileInfoFilter ReadFileFilter(string filterName, out int version)
    {
      return ReadFileFilter(filterName, out version, true);
    } // ReadFileFilter

    /// <summary>
    /// Reads the given filter and its optional store version.
    /// </summary>
    /// <exception cref="ArgumentNullException">A the given array is null.</exception>
    /// <exception cref="ArgumentException">The filter name ist invalid.</exception>
    IFileInfoFilter ReadFileFilter(string filterName, out int version, bool allowParent)
    {

      // expectations...
      ArgumentChecker.CheckNotNull(filterName, "filterName");
      String name = filterName.FilterOut(new string(System.IO.Path.GetInvalidFileNameChars())).TrimEnd();
      ArgumentChecker.CheckTrue(!String.IsNullOrEmpty(name), "filterName");
      // Delegates to the parent only when this store lacks the name and the parent has it;
      // otherwise the local path is tried and a missing file gives null with version -1.
      if (allowParent && parent != null && !ContainsFileFilter(filterName, false) && parent.ContainsFileFilter(filterName))
        return parent.ReadFileFilter(filterName, out version);
      // build path...
      string path = PathUtilities.CombinePaths(storePath, PathUtilities.CombineFileName(name, FILTER_FILE_EXTENSION));
      try
      {
        // read...
        if (!FileAccess.FileExists(path))
        {
          // Version -1 signals "not found" to callers such as StoreFileFilter.
          version = -1;
          return null;
        } // if...
        using (FileStream stream = fileAccess.OpenRead(path))
        {
          using (TextReader streamReader = new StreamReader(stream, Encoding.UTF8))
          {
            XmlReaderSettings xrs = new XmlReaderSettings();
            using (XmlReader xmlReader = XmlReader.Create(streamReader, xrs))
            {
              xmlReader.EnsureOnStartElement("filterfile");
              // A file without a version attribute reads as version 0.
              version = xmlReader.GetAttributeAsInt("version", 0);
              string filterType = xmlReader.GetAttribute("type");
              Type xmlType;
              // The "type" attribute holds the filter's XML root name; an unknown or missing type
              // gives null rather than an exception.
              if (!String.IsNullOrEmpty(filterType) && AbstractFileInfoFilter.IsXmlKnownType(filterType, out xmlType))
              {
                // Steps past the <filterfile> wrapper so the serializer starts on the filter
                // element itself.
                xmlReader.ReadStartElement();
                var ser = new XmlSerializer(xmlType);
                return (IFileInfoFilter)ser.Deserialize(xmlReader);
              } // if...
              else
              {
                version = -1;
                return null;
              } // else...
            } // using xmlReader...
          } // using streamReader...
        } // using stream...
      } // try...
      catch (Exception exc)
      {
        // All read failures are logged and turned into null, so callers cannot tell a corrupt file
        // from a missing one.
        Logger.Exception(LogLevel.Error, exc, "Unable to read filter '{0}' [{1}]!", filterName, path);
        version = -1;
        return null;
      } // catch...
      finally
      {
        // Each read invalidates the name cache so the next FileFilterNames call relists the
        // folder.
        filterNamesTime = DateTime.MinValue;
      } // final...

    } // ReadFileFilter

    /// <summary>
    /// Stores the given filter.
    /// </summary>
    /// <exception cref="ArgumentNullException">A the given array is null.</exception>
    /// <exception cref="ArgumentException">The filter name ist invalid.</exception>
    public void StoreFileFilter(string filterName, IFileInfoFilter filter)
    {

      // expectations...
      ArgumentChecker.CheckNotNull(filterName, "filterName");
      ArgumentChecker.CheckNotNull(filter, "filter");
      String name = filterName.FilterOut(new string(System.IO.Path.GetInvalidFileNameChars())).TrimEnd();
      ArgumentChecker.CheckTrue(!String.IsNullOrEmpty(name), "filterName");
      // Only IXmlSerializable filters are accepted, because the filter types control their own XML
      // through ReadXml and WriteXml.
      ArgumentChecker.CheckTrue(filter is IXmlSerializable, String.Format("It is requiered to be a {0}!", typeof(IXmlSerializable).Name));
      // build path...
      int version;
      string path = PathUtilities.CombinePaths(storePath, PathUtilities.CombineFileName(name, FILTER_FILE_EXTENSION));
      // manager version up...
      if (ReadFileFilter(name, out version, false) != null)
        ++version;
      else
        version = 1;
      try
      {
        // FileMode.Create truncates any earlier file, and FileShare.None blocks concurrent readers
        // while it is written.
        fileAccess.EnsureDirectoryExists(storePath); // works recursive...
        using (var stream = fileAccess.Open(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
        {
          using (TextWriter streamWriter = new StreamWriter(stream, Encoding.UTF8))
          {
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            xws.IndentChars = "  ";
            xws.NamespaceHandling = NamespaceHandling.OmitDuplicates;
            using (XmlWriter xmlWriter = XmlWriter.Create(streamWriter, xws))
            {
              xmlWriter.WriteStartElement("filterfile");
              // The same wrapper layout ReadFileFilter expects: <filterfile version time type>
              // around the serialized filter.
              xmlWriter.SetAttributeAsInt("version", version, 0);
              xmlWriter.SetAttributeAsDateTime("time", DateTime.Now);
              string xmlRootName = XmlSerializationHelper.GetXmlRootElementName(filter);
              // The root name written as "type" is what IsXmlKnownType maps back to a class on
              // read, so every stored filter class needs an XmlRoot name.
              if (String.IsNullOrEmpty(xmlRootName))
                ArgumentChecker.Fail("Not an XmlRootAttribute!");
              else
                xmlWriter.WriteAttributeString("type", xmlRootName);
              var ser = new XmlSerializer(filter.GetType());
              ser.Serialize(xmlWriter, filter);
              xmlWriter.WriteEndElement();
              xmlWriter.Flush();
            } // using xmlWriter...
          } // using streamWriter...
        } // using stream...
      } // try...
      catch (Exception exc)
      {
        // Store errors are logged and passed on, so the caller learns that the filter was not
        // saved.
        Logger.Exception(LogLevel.Error, exc, "Unable to store filter '{0}' [{1}]!", filterName, path);
        throw;
      } // catch...
      finally
      {
        filterNamesTime = DateTime.MinValue;
      } // final...

    } // StoreFileFilter

    /// <summary>
    /// Deletes the given filter.
    /// </summary>
    /// <exception cref="ArgumentNullException">A the given array is null.</exception>
    /// <exception cref="ArgumentException">The filter name ist invalid.</exception>
    public void RemoveFileFilter(string filterName)
    {

      // expectations...
      ArgumentChecker.CheckNotNull(filterName, "filterName");
      String name = filterName.FilterOut(new string(System.IO.Path.GetInvalidFileNameChars())).TrimEnd();
      ArgumentChecker.CheckTrue(!String.IsNullOrEmpty(name), "filterName");
      // build path...
      string path = PathUtilities.CombinePaths(storePath, PathUtilities.CombineFileName(name, FILTER_FILE_EXTENSION));
      try
      {
        // remove...
        if (fileAccess.DirectoryExists(storePath) && fileAccess.FileExists(path))
          fileAccess.DeleteFile(path, null);
      } // try...
      catch (Exception exc)
      {
        Logger.Exception(LogLevel.Error, exc, "Unable to remove filter '{0}'!", path);
      } // catch...
      finally
      {
        filterNamesTime = DateTime.MinValue;
      } // final...

    } // RemoveFileFilter

    /// <see cref="System.Object.ToString"/>
    public override string ToString()
    {
      // This calls FileFilterNames and so may relist the folder and query the parent.
      return String.Format
      (
        "{0} [path={1}, filters=[{2}], getTime={3}]",
        this.GetType().Name,
        storePath,
        FileFilterNames.ToString(delegate(string value)
          {
            return String.Format("'{0}'", value);
          },
          ", "
        ),
        filterNamesTime.ToString("G")
      ); // return...
    } // ToString

    #endregion


    #region Private Methods

    /// <summary>
    /// Refreshs the filter names buffer.
    /// </summary>
    protected void RefreshFilterNames()
    {

      // prepare...
      filterNames.Clear();
      try
      {
        // check...
        if (fileAccess.DirectoryExists(storePath))
          foreach (string entry in fileAccess.ListEntries(storePath, false, true, false, String.Format("*.{0}", FILTER_FILE_EXTENSION)))
            filterNames.Add(PathUtilities.GetFileName(entry, false));
        filterNamesTime = DateTime.Now;
      } // try...
      catch (Exception ex)
      {
        Logger.Exception(LogLevel.Error, ex, "RefreshFilterNames - Unable to list filter names!\npath[{0}]\n", storePath);
      } // catch...

    } // RefreshFilterNames

    #endregion


    #region Data

    /// <summary>
    /// All known filter types.
    /// </summary>
    private static readonly Type[] knownFilterTypes =
    {
      typeof(GroupFileInfoFilter),
      typeof(IncludeExcludeFileInfoFilter),
      typeof(FileNameFileInfoFilter),
      typeof(FilePathFileInfoFilter),
      typeof(FullNamePatternFileInfoFilter),
      typeof(FileAgeFileInfoFilter),
      typeof(FileSizeFileInfoFilter),
    };

    /// <summary>
    /// Store right file extension.
    /// </summary>
    public const string FILTER_FILE_EXTENSION = "ff";
    /// <summary>
    /// Time after which the buffered filter names are refreshed.
    /// </summary>
    private static readonly TimeSpan refreshInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The parent filter manager.
    /// </summary>
    private readonly IFileInfoFilterManager parent;
    /// <summary>
    /// The store path.
    /// </summary>
    private readonly string storePath;
    /// <summary>
    /// The file access.
    /// </summary>
    private readonly IFileAccessBasic fileAccess;
    /// <summary>
    /// Time the filter names were buffered.
    /// </summary>
    private DateTime filterNamesTime = DateTime.MinValue;
    /// <summary>
    /// The buffered filter names.
    /// </summary>
    private readonly IList<string> filterNames = new List<string>();

    #endregion


  } // FileInfoFilterManager

} // GardeNo.IO.FileInfoFilter...
