/*
 * Streams a backup index as an XML document in which directories become nested elements and files
 * become leaf elements carrying name, size, modification time, checksum and target paths. The
 * XmlWriter is created lazily by the first Write through InternalWriter, or explicitly by
 * CreateWriter, and always writes into a temporary file named after the final index or the cache
 * file plus a new-index suffix. Write compares each entry's parent path with the stack of open
 * directory names and closes or opens directory elements to get there, so entries of one directory
 * should arrive together or that directory gets a second element. Close ends every open element
 * and puts the temporary file in place of the final index; any failure goes through
 * CloseAndDelete, which discards only the temporary file.
 */
namespace GardeNo.HardlinkBackup.Engine.Workers.Index
{
    using GardeNo.HardlinkBackup.Engine.FileInfo;
    using GardeNo.HardlinkBackup.Engine.IO;
    using GardeNo.Logging;
    using GardeNo.Progress;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Serialization;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;

    public class FileIndexWriter : FileIndexBase
    {
        #region Fields

        /// <summary>
        /// Prefixed to both the current and the new parent path in Write before GetRelativePath, so
        /// an empty current directory still gives a rooted path to compare.
        /// </summary>
        private static readonly string PATH_SEPARATOR_END = PathUtilities.DIRECTORY_SEPARATOR + PathUtilities.DIRECTORY_SEPARATOR;

        /// <summary>
        /// Temporary file being written; set by CreateWriter, put in place by Close and removed by
        /// CloseAndDelete.
        /// </summary>
        private string _assembledDataFileName;

        /// <summary>
        /// Final index path, the target directory combined with the file name given to the
        /// constructor.
        /// </summary>
        private readonly string _dataFilePathName;

        /// <summary>
        /// Both stay null until CreateWriter runs; the writer sits on top of this stream.
        /// </summary>
        private XmlWriter _writer;

        private FileStream _stream;

        private readonly string _targetDirectory;

        /// <summary>
        /// Target paths that start with this prefix are written relative to _targetDirectory
        /// instead of as they are.
        /// </summary>
        private readonly string _rootDirectory;

        /// <summary>
        /// Names of the open directory elements, innermost on top; only directory elements push
        /// here, so the count matches the open elements below the root.
        /// </summary>
        private readonly Stack<string> _currentDirectories = new Stack<string>();

        private readonly Version _fileVersion = CurrentFileVersion;

        private readonly FileSystem _fileSystem;

        #region Properties

        /// <summary>
        /// When set, the temporary file is written next to this path and Close copies it to the
        /// final index instead of moving it.
        /// </summary>
        private string _cacheFileName;

        private ILogger _logger;

        #endregion Properties

        #endregion Fields

        #region Constructors

        public FileIndexWriter(string targetDirectory, string rootDirectory, FileSystem fileSystem)
            : this(IndexConstants.INDEX_FILE_NAME, targetDirectory, rootDirectory, fileSystem)
        {
        }

        /// <summary>
        /// Only stores paths; no file is touched until the first write, and a null fileSystem falls
        /// back to FileSystem.Instance.
        /// </summary>
        public FileIndexWriter(string fileName, string targetDirectory, string rootDirectory, FileSystem fileSystem)
        {
            ArgumentChecker.CheckNotNull(fileName, "fileName");
            ArgumentChecker.CheckNotNull(targetDirectory, "targetDirectory");
            ArgumentChecker.CheckNotNull(rootDirectory, "rootDirectory");

            if (fileSystem == null)
            {
                _fileSystem = FileSystem.Instance;
            }
            else
            {
                _fileSystem = fileSystem;
            }

            this._dataFilePathName = PathUtilities.CombinePaths(targetDirectory, fileName);
            this._targetDirectory = targetDirectory;
            this._rootDirectory = rootDirectory;

            this._fileVersion = CurrentFileVersion;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Optional; when null, exceptions are rethrown without being logged.
        /// </summary>
        public ILogger Logger { get => _logger; set => _logger = value; }

        /// <summary>
        /// Gets current file version.
        /// </summary>
        public static Version CurrentFileVersion
        {
            // Keeps Major and Minor, forces Build to 0 and takes the low 16 bits of Revision; for
            // example assembly version 3.2.5.70000 gives 3.2.0.4464, since 70000 is 65536 plus
            // 4464.
            get
            {
                Version version = AssemblyHelper.AssemblyVersion;
                return new Version(version.Major, version.Minor, 0, (int)version.MinorRevision);
            }
        }

        /// <summary>
        /// Gets the file name.
        /// </summary>
        public string FileName
        {
            get
            {
                // Returns the full path of the final index, not just its name.
                return this._dataFilePathName;
            }
        }

        public string RootDirectoryPath
        {
            get
            {
                return this._rootDirectory;
            }
        }

        public string CacheFileName { get => _cacheFileName; set => _cacheFileName = value; }

        /// <summary>
        /// Setting a directory always uses the default index file name, even when the constructor
        /// was given another name; setting null clears CacheFileName.
        /// </summary>
        public string CacheDirectory
        {
            get
            {
                return PathUtilities.GetParentPath(CacheFileName, false);
            }

            set
            {
                if (value == null)
                {
                    CacheFileName = null;
                }
                else
                {
                    CacheFileName = PathUtilities.CombinePaths(value, IndexConstants.INDEX_FILE_NAME);
                }
            }
        }

        public virtual string TargetDirectory
        {
            get
            {
                return _targetDirectory;
            }
        }

        private XmlWriter InternalWriter
        {
            get
            {
                // Lazy creation means the first access opens the temporary file and writes the
                // document header and root element.
                if (this._writer == null)
                {
                    CreateWriter();
                }
                return this._writer;
            }
        }

        /// <summary>
        /// Joins the stack from outermost to innermost: stack enumeration starts at the top, so
        /// each name is inserted at the front with a separator before it; after pushes a then b the
        /// builder holds separator a separator b, and the leading separator is cut, giving a,
        /// separator, b. Null or empty names add nothing, and an empty stack gives an empty string.
        /// </summary>
        public string CurrentDirectory
        {
            get
            {
                StringBuilder directory = new StringBuilder();
                foreach (var currentDirectory in _currentDirectories)
                {
                    if (!string.IsNullOrEmpty(currentDirectory))
                    {
                        directory.Insert(0, currentDirectory);
                        directory.Insert(0, PathUtilities.DIRECTORY_SEPARATOR);
                    }
                }

                if (directory.Length > 1)
                {
                    return directory.ToString(1, directory.Length - 1);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        #endregion Properties

        public void CreateWriter()
        {
            try
            {
                // Discards any earlier writer and temporary file first, so calling this again
                // restarts the index from scratch.
                CloseAndDelete();

                // Create the writer
                XmlWriterSettings xmlSettings = new XmlWriterSettings();
                xmlSettings.Indent = true;
                xmlSettings.Encoding = Encoding.UTF8;
                xmlSettings.ConformanceLevel = ConformanceLevel.Auto;
                // Turning off character checks lets file names with characters that XML does not
                // allow be written instead of raising an exception.
                xmlSettings.CheckCharacters = false;

                // set filename for writing
                if (_cacheFileName != null)
                {
                    _assembledDataFileName = _cacheFileName + IndexConstants.NEW_INDEX;
                }
                else
                {
                    _assembledDataFileName = _dataFilePathName + IndexConstants.NEW_INDEX;
                }

                // Ensure that directory exists
                _fileSystem.EnsureDirectoryForFileExists(_assembledDataFileName);
                // FileMode.Create replaces a leftover temporary file, and FileShare.None keeps it
                // exclusive while writing.
                _stream = _fileSystem.Open(_assembledDataFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                _writer = XmlWriter.Create(_stream, xmlSettings);

                //Write the root element
                _writer.WriteStartDocument();
                _writer.WriteDocType(ROOT_TAG, DOC_TYPE_PUBLIC_ID, INDEX_FILE_NAME, null);
                _writer.WriteStartElement(ROOT_TAG);
                // The version attribute is formatted from Major, Minor and Revision; Build, always
                // 0 here, is left out.
                _writer.WriteAttributeString(FILE_VERSION_NAME, string.Format(CURRENT_FILE_VERSION_FORMAT, _fileVersion.Major, _fileVersion.Minor, _fileVersion.Revision));
                _writer.WriteAttributeString(LAST_SCAN_TIME_ATTR, DateTime.Now.ToUniversalTime().ToString(TIME_FORMAT));
            }
            catch
            {
                // Removes a partly written temporary file before the exception goes on to the
                // caller.
                CloseAndDelete();
                throw;
            }
        }

        public void WriteEndDirectory(string dirName)
        {
            try
            {
                // Closes the innermost directory element only when its name equals dirName or
                // dirName is null; a name that does not match is ignored without error.
                if (_currentDirectories.Count > 0)
                {
                    string name = _currentDirectories.Peek();
                    if (name != null)
                    {
                        if (dirName == null || name.Equals(dirName))
                        {
                            _currentDirectories.Pop();
                            // Uses _writer directly; a non-empty stack means a directory element
                            // was written, so the writer already exists.
                            this._writer.WriteEndElement();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.Exception(ex);
                // Any failure discards the whole temporary index before rethrowing.
                CloseAndDelete();
                throw;
            }
        }

        /// <summary>
        /// Opens an element for a directory reached only as part of an entry's path, stamping it
        /// with the current local time rather than a file time.
        /// </summary>
        private void WriteStartDirectory(string dirName)
        {
            InternalWriter.WriteStartElement(DIRECTORY_TAG);
            _currentDirectories.Push(dirName);
            InternalWriter.WriteAttributeString(NAME_TAG, dirName);
            InternalWriter.WriteAttributeString(TIME_TAG, DateTime.Now.ToString(TIME_FORMAT));
        }

        public void Write(string name, IFileInfo fileInfo, bool uncheck = false)
        {
            ArgumentChecker.CheckNotNull(fileInfo, "fileInfo");

            // The name is split into parent path and leaf; only the leaf goes into the NAME
            // attribute, the parent decides the nesting.
            var currentParentDirectory = PathUtilities.GetParentPath(name, false);
            name = PathUtilities.GetFileName(name, true);

            if (!object.Equals(currentParentDirectory, CurrentDirectory))
            {
                // Each ".." segment closes one directory element and each other segment except "."
                // opens one; for example, with current directory a, b and new parent a, c, d,
                // segments .., c, d close b and then open c and d.
                foreach (var segmentToExit in PathUtilities.GetPathSegments(PathUtilities.GetRelativePath(PATH_SEPARATOR_END + CurrentDirectory, PATH_SEPARATOR_END + currentParentDirectory), 0))
                {
                    if ("..".Equals(segmentToExit))
                    {
                        WriteEndDirectory(null);
                    }
                    else if (!".".Equals(segmentToExit))
                    {
                        WriteStartDirectory(segmentToExit);
                    }
                }
            }

            try
            {
                switch (fileInfo.FileType)
                {
                    // Directory kinds push their name and leave the element open so later entries
                    // nest inside it; it is closed by WriteEndDirectory, by a later change of
                    // parent path, or by Close.
                    case FileType.Directory:
                        InternalWriter.WriteStartElement(DIRECTORY_TAG);
                        _currentDirectories.Push(name);
                        InternalWriter.WriteAttributeString(NAME_TAG, name);
                        break;
                    case FileType.DirectoryJunction:
                        InternalWriter.WriteStartElement(DIRECTORY_JUNCTION_TAG);
                        _currentDirectories.Push(name);
                        InternalWriter.WriteAttributeString(NAME_TAG, name);
                        break;
                    case FileType.DirectorySymbolicLink:
                        InternalWriter.WriteStartElement(DIRECTORY_SYMBOLIC_LINK_TAG);
                        _currentDirectories.Push(name);
                        InternalWriter.WriteAttributeString(NAME_TAG, name);
                        break;
                    // File kinds get name and size; a file symbolic link gets no size attribute.
                    case FileType.File:
                        InternalWriter.WriteStartElement(FILE_TAG);
                        InternalWriter.WriteAttributeString(NAME_TAG, name);
                        InternalWriter.WriteAttributeString(SIZE_TAG, fileInfo.Length.ToString());
                        break;
                    case FileType.FileHardlink:
                        InternalWriter.WriteStartElement(FILE_HARDLINK_TAG);
                        InternalWriter.WriteAttributeString(NAME_TAG, name);
                        InternalWriter.WriteAttributeString(SIZE_TAG, fileInfo.Length.ToString());
                        break;
                    case FileType.FileSymbolicLink:
                        InternalWriter.WriteStartElement(FILE_SYMBOLIC_LINK_TAG);
                        InternalWriter.WriteAttributeString(NAME_TAG, name);
                        break;
                    case FileType.ShreddedFile:
                        InternalWriter.WriteStartElement(SHREDDED_FILE_TAG);
                        InternalWriter.WriteAttributeString(NAME_TAG, name);
                        InternalWriter.WriteAttributeString(SIZE_TAG, fileInfo.Length.ToString());
                        break;
                    default:
                        // Caught below, so an unsupported type discards the whole temporary index,
                        // not just this entry.
                        throw new ArgumentException("Unsupported file type found: " + fileInfo.FileType.ToString() + "");
                }

                // Writes through _writer directly; the switch above has already gone through
                // InternalWriter, so it exists.
                this._writer.SetAttributeAsDateTime(TIME_TAG, fileInfo.Attributes.ModificationTime);
                // The attribute text comes from ChecksumAsString, but it is written only when the
                // checksum bytes are present.
                if (fileInfo.Checksum != null)
                {
                    InternalWriter.WriteAttributeString(CHECKSUM_TAG, fileInfo.ChecksumAsString);
                }

                if (uncheck)
                {
                    InternalWriter.WriteAttributeString(IS_CHECKED_TAG, NOT_DEFINED);
                }

                // TargetPaths must not be null; one target becomes an attribute, several become
                // child elements, which for directories land before the directory's own entries.
                if (fileInfo.TargetPaths.Length > 0)
                {
                    if (fileInfo.TargetPaths.Length > 1)
                    {
                        for (int i = 0; i < fileInfo.TargetPaths.Length; i++)
                        {
                            string targetPath = fileInfo.TargetPaths[i];
                            // Paths under the root directory are rewritten relative to the target
                            // directory; other paths are kept as given.
                            if (targetPath.StartsWith(_rootDirectory))
                            {
                                targetPath = PathUtilities.GetRelativePath(_targetDirectory, targetPath, true);
                            }

                            InternalWriter.WriteStartElement(TARGET_PATH_TAG);
                            InternalWriter.WriteAttributeString(PATH_TAG, targetPath);
                            InternalWriter.WriteEndElement();
                        }
                    }
                    else
                    {
                        var targetPath = fileInfo.TargetPaths[0];
                        if (targetPath.StartsWith(_rootDirectory))
                        {
                            targetPath = PathUtilities.GetRelativePath(_targetDirectory, targetPath, true);
                        }

                        InternalWriter.WriteAttributeString(TARGET_PATH_TAG, targetPath);
                    }
                }

                // Only file types are closed here; directory elements stay open for their
                // contents.
                if (FileTypeExtension.IsFile(fileInfo.FileType))
                {
                    InternalWriter.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                Logger?.Exception(ex);
                CloseAndDelete();
                throw;
            }
        }

        public void Close(IProgressMonitor progressMonitor = null)
        {
            try
            {
                // Without a writer nothing was written, so the existing index file is left
                // untouched.
                if (_writer != null)
                {
                    // Closes every still-open directory element innermost first, then the root
                    // element, so the document is well formed whatever the last entry was.
                    while (_currentDirectories.Count > 0)
                    {
                        _currentDirectories.Pop();
                        _writer.WriteEndElement();
                    }

                    _writer.WriteEndElement();
                    _writer.WriteEndDocument();

                    _writer.Close();
                    _stream.Close();

                    // Put in place only when the temporary path differs; the old index is deleted
                    // first so the copy or move finds no file at the target.
                    if (!_assembledDataFileName.Equals(_dataFilePathName))
                    {
                        if (_fileSystem.FileExists(_dataFilePathName))
                        {
                            _fileSystem.DeleteFile(_dataFilePathName, null);
                        }

                        if (_cacheFileName != null)
                        {
                            // In cache mode the temporary file is copied and then removed;
                            // otherwise it is moved.
                            _fileSystem.CopyFile(_assembledDataFileName, _dataFilePathName, IO.Access.CopyFileOptions.None, progressMonitor);
                            _fileSystem.DeleteFile(_assembledDataFileName, null);
                        }
                        else
                        {
                            _fileSystem.MoveFile(_assembledDataFileName, _dataFilePathName, progressMonitor);
                        }
                    }
                }
            }
            catch
            {
                CloseAndDelete();
                throw;
            }
        }

        /// <summary>
        /// Best-effort cleanup that never throws: writer and stream are closed in separate try
        /// blocks so one failure does not stop the other, then the temporary file is deleted if it
        /// exists; the final index is never touched.
        /// </summary>
        public void CloseAndDelete()
        {
            try
            {
                try
                {
                    if (this._writer != null)
                    {
                        this._writer.Close();
                    }
                }
                catch
                {
                }
                try
                {
                    if (this._stream != null)
                    {
                        this._stream.Close();
                    }
                }
                catch
                {
                }
                if (!string.IsNullOrEmpty(this._assembledDataFileName) && _fileSystem.FileExists(_assembledDataFileName))
                {
                    _fileSystem.DeleteFile(this._assembledDataFileName, null);
                }
            }
            catch
            {
            }
        }
    }
}
