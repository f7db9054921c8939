/*
 * Writes an XML index of a directory tree, with one element per entry giving its name and
 * modification time, plus its checksum, length and link targets where present. Write takes entries
 * as relative paths in traversal order. It keeps a stack of open directory elements and closes or
 * opens elements so each entry lands under its parent path. The XML first goes into a work file,
 * which is either a system temp file or the final path plus a suffix; the writer is started by
 * CreateWriter or lazily on the first write. Close ends all open elements and moves or copies the
 * work file over the final index, while any failure calls CloseAndDelete, which discards the work
 * file before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
  /**
   * Legt eine Index-Datei an, in dem Pfad, Änderungsdatum und Checksumme für alle Dateien erfasst wird.
   * Die Datei wird im XML-Format angelegt.
   */
  public class FileIndexWriter : FileIndexBase
  {
    #region fields
    /// <summary>
    /// Path of the file actually being written; set by CreateWriter and deleted by CloseAndDelete,
    /// null until the first CreateWriter call.
    /// </summary>
    private String _workFilePath = null;
    private readonly String _finalFilePath;
    /// <summary>
    /// Names of the directory elements currently open, innermost on top; each pop must be matched
    /// by exactly one WriteEndElement, and the contents form CurrentDirectory.
    /// </summary>
    private readonly Stack<String> _openDirs = new Stack<String>();
    private XmlWriter _xmlWriter = null;
    /// <summary>
    /// Underlying stream of the work file; Close closes it after the XML writer so the file can
    /// then be moved or copied.
    /// </summary>
    private FileStream _outputStream = null;
    private String _targetDirectory;
    private readonly String _rootDirectoryPath;
    private readonly Version _fileVersion = CurrentFileVersion;
    private readonly FileSystem _fileSystem;
    /// <summary>
    /// When true, CreateWriter writes to a system temp file and Close copies it to the final path
    /// instead of moving a work file that sits beside it.
    /// </summary>
    private Boolean _cacheIndexLocal = false;
    private ILogger _logger;
    #endregion

    #region constructor
    /**
     * Erzeugt ein neues FileIndexWriter-Objekt
     */
    public FileIndexWriter(String targetDirectory, String rootDirectory, FileSystem fileSystem)
      : this(FILE_NAME, targetDirectory, rootDirectory, fileSystem)
    {
    }

    /**
     * Erzeugt ein neues FileIndexWriter-Objekt
     */
    public FileIndexWriter(String fileName, String targetDirectory, String rootDirectory, FileSystem fileSystem)
    {
      #region pre-conditions
      ArgumentChecker.CheckNotNull(fileName, "fileName");
      ArgumentChecker.CheckNotNull(targetDirectory, "targetDirectory");
      ArgumentChecker.CheckNotNull(rootDirectory, "rootDirectory");
      #endregion

      if (fileSystem == null)
      {
        _fileSystem = FileSystem.Instance;
      }
      else
      {
        _fileSystem = fileSystem;
      }
      // The index always ends up at targetDirectory combined with fileName; the non-cached work
      // file name is derived from this path.
      _finalFilePath = PathUtilities.CombinePaths(targetDirectory, fileName);
      _targetDirectory = targetDirectory;
      _rootDirectoryPath = rootDirectory;
      _fileVersion = CurrentFileVersion;
    }
    #endregion

    #region properties
    public ILogger Logger
    {
      get { return _logger; }
      set { _logger = value; }
    }

    public static Version CurrentFileVersion
    {
      get
      {
        Version assemblyVersion = AssemblyHelper.AssemblyVersion;
        return new Version(assemblyVersion.Major, assemblyVersion.Minor, 0,
                           (Int32) assemblyVersion.MinorRevision);
      }
    }

    public String FileName
    {
      get { return _finalFilePath; }
    }

    public String RootDirectoryPath
    {
      get { return _rootDirectoryPath; }
    }

    public Boolean CacheIndexLocal
    {
      get { return _cacheIndexLocal; }
      set { _cacheIndexLocal = value; }
    }

    public virtual String TargetDirectory
    {
      get { return _targetDirectory; }
      set
      {
        ArgumentChecker.CheckNotNull(_targetDirectory, "targetDirectory");
        _targetDirectory = value;
      }
    }
    #endregion

    #region members

    #region private static String PathSeparator
    /// <summary>
    /// Two separators are prefixed to both paths in Write, so GetRelativePath compares them from
    /// the same root even when CurrentDirectory is empty.
    /// </summary>
    private static readonly String PathSeparator = PathUtilities.DIRECTORY_SEPARATOR + PathUtilities.DIRECTORY_SEPARATOR;
    #endregion

    #region private XmlWriter CreateWriterIfRequired()
    /// <summary>
    /// Lets Write be called without an explicit CreateWriter; once a writer exists it is returned
    /// unchanged.
    /// </summary>
    private XmlWriter CreateWriterIfRequired()
    {
      if (_xmlWriter == null)
      {
        CreateWriter();
      }
      return _xmlWriter;
    }
    #endregion

    #region public String CurrentDirectory
    public String CurrentDirectory
    {
      get
      {
        // Enumerating a Stack yields the innermost name first, so each name is inserted at the
        // front. Example: after pushing "a" then "b", the loop builds "/b", then "/a/b", and
        // dropping the first character returns "a/b"; an empty stack returns an empty string.
        var sb = new StringBuilder();
        foreach (String dir in _openDirs)
        {
          sb.Insert(0, dir);
          sb.Insert(0, PathUtilities.DIRECTORY_SEPARATOR);
        }
        if (sb.Length > 1)
          return sb.ToString(1, sb.Length - 1);
        return String.Empty;
      }
    }
    #endregion

    #region public void CreateWriter()
    public void CreateWriter()
    {
      try
      {
        // Discards any earlier writer and work file, so a repeated CreateWriter restarts the index
        // from scratch.
        CloseAndDelete();

        var settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.Encoding = Encoding.UTF8;
        settings.ConformanceLevel = ConformanceLevel.Auto;
        // With CheckCharacters off, names containing characters that XML does not allow are
        // written instead of raising an exception.
        settings.CheckCharacters = false;
        // Datei im Backup kann nicht komprimiert werden, da ja die Hardlinks verwendet werden.
        // Damit der Index reproduziert werden kann, wird zuerst eine temporäre Datei angelegt.
        if (_cacheIndexLocal)
        {
          _workFilePath = Path.GetTempFileName();
        }
        else
        {
          _workFilePath = _finalFilePath + WORKING_FILE_SUFFIX;
        }
        // FileMode.Create truncates a leftover work file, and FileShare.None keeps other processes
        // from opening it while indexing runs.
        _outputStream = _fileSystem.Open(_workFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        _xmlWriter = XmlWriter.Create(_outputStream, settings);
        _xmlWriter.WriteStartDocument();
        _xmlWriter.WriteDocType(TAG_BACKUP_CONTENT, PUBLIC_ID, SYSTEM_ID, null);
        _xmlWriter.WriteStartElement(TAG_BACKUP_CONTENT);
        // The root element stays open until Close; it carries the version as major, minor and
        // revision, and a creation timestamp in UTC.
        _xmlWriter.WriteAttributeString(ATTR_VERSION, String.Format(FILE_VERSION_PATTERN, _fileVersion.Major,
                                                                    _fileVersion.Minor, _fileVersion.Revision));
        _xmlWriter.WriteAttributeString(ATTR_TIMESTAMP, DateTime.Now.ToUniversalTime().ToString(TIMESTAMP_PATTERN));
      }
      catch
      {
        // A partly created work file is removed before the exception propagates.
        CloseAndDelete();
        throw;
      }
    }
    #endregion

    #region public void WriteEndDirectory(String dirName)
    public void WriteEndDirectory(String dirName)
    {
      try
      {
        // Only the innermost element is closed, and only when dirName is null or equals its name;
        // any other name leaves the stack unchanged. On an empty stack Peek throws, and that is
        // logged, the work file deleted and the exception rethrown like any other error.
        String currDir = _openDirs.Peek();
        if (currDir != null && (dirName == null || currDir.Equals(dirName)))
        {
          _openDirs.Pop();
          _xmlWriter.WriteEndElement();
        }
      }
      catch (Exception ex)
      {
        if (Logger != null)
          Logger.Exception(ex);
        CloseAndDelete();
        throw;
      }
    }
    #endregion

    #region private void WriteStartDirectory()
    /// <summary>
    /// Opens an element for an intermediate path segment; its timestamp is the current local time
    /// rather than a file time, and it stays open until popped.
    /// </summary>
    private void WriteStartDirectory(String dirName)
    {
      CreateWriterIfRequired().WriteStartElement(TAG_ENTRY_DIRECTORY);
      _openDirs.Push(dirName);
      CreateWriterIfRequired().WriteAttributeString(ATTR_NAME, dirName);
      CreateWriterIfRequired().WriteAttributeString(ATTR_TIMESTAMP, DateTime.Now.ToString(TIMESTAMP_PATTERN));
    }
    #endregion

    #region public void Write(String name, IFileChangeInfo fileInfo)
    public void Write(String name, IFileChangeInfo fileInfo)
    {
      ArgumentChecker.CheckNotNull(fileInfo, "fileInfo");
      // name is a path relative to the indexed root; only its last segment goes into the name
      // attribute.
      String parentDir = PathUtilities.GetParentPath(name);
      name = PathUtilities.GetFileName(name, true);
      // Verzeichniswechsel durchführen (falls nötig)
      if (!String.IsNullOrEmpty(parentDir) && !parentDir.Equals(CurrentDirectory))
      {
        // Moves the stack from the current directory to the entry's parent: ".." segments close
        // elements, and every other segment except "." opens one. Example: with CurrentDirectory
        // "a/b" and name "a/c/x", the relative path "../c" ends b and starts c.
        String parentRelPath = PathUtilities.GetRelativePath(PathSeparator + CurrentDirectory,
                                                             PathSeparator + parentDir, false);
        foreach (String navStep in PathUtilities.GetPathSegments(parentRelPath))
        {
          if (PathUtilities.DIRECTORY_PARENT.Equals(navStep))
          {
            WriteEndDirectory(null);
          }
          else if (!PathUtilities.DIRECTORY_CURRENT.Equals(navStep))
          {
            WriteStartDirectory(navStep);
          }
        }
      }

      try
      {
        // Tag mit Element-Type anlegen
        switch (fileInfo.FileType)
        {
          case FileType.Directory:
            // Directory-type entries are pushed and left open, so later entries below that path
            // are written as their children.
            CreateWriterIfRequired().WriteStartElement(TAG_ENTRY_DIRECTORY);
            _openDirs.Push(name);
            break;
          case FileType.DirectoryJunction:
            CreateWriterIfRequired().WriteStartElement(TAG_ENTRY_DIRJUNCTION);
            _openDirs.Push(name);
            break;
          case FileType.DirectorySymbolicLink:
            CreateWriterIfRequired().WriteStartElement(TAG_ENTRY_DIRSYMLINK);
            _openDirs.Push(name);
            break;
          case FileType.File:
            CreateWriterIfRequired().WriteStartElement(TAG_ENTRY_FILE);
            // Only regular files and hardlinks record a length.
            CreateWriterIfRequired().WriteAttributeString(ATTR_LENGTH, fileInfo.Length.ToString());
            break;
          case FileType.FileHardlink:
            CreateWriterIfRequired().WriteStartElement(TAG_ENTRY_LINK);
            CreateWriterIfRequired().WriteAttributeString(ATTR_LENGTH, fileInfo.Length.ToString());
            break;
          case FileType.FileSymbolicLink:
            CreateWriterIfRequired().WriteStartElement(TAG_ENTRY_SYMLINK);
            break;
        }

        // Attribute hinzufügen
        CreateWriterIfRequired().WriteAttributeString(ATTR_NAME, name);

        CreateWriterIfRequired()
          .WriteAttributeString(ATTR_TIMESTAMP, fileInfo.ModificationTime.ToString(TIMESTAMP_PATTERN));

        if (fileInfo.Checksum != null)
        {
          CreateWriterIfRequired()
            .WriteAttributeString(ATTR_HASH, FileChangeInfo.PrintChecksum(fileInfo.Checksum));
        }
        if (fileInfo.TargetPaths.Length > 0)
        {
          // Several link targets become child elements, while a single one becomes an attribute.
          if (fileInfo.TargetPaths.Length > 1)
          {
            for (int i = 0; i < fileInfo.TargetPaths.Length; i++)
            {
              String str = fileInfo.TargetPaths[i];
              // Targets inside the root directory are stored relative to the target directory;
              // other paths are written unchanged.
              if (str.StartsWith(_rootDirectoryPath))
              {
                str = PathUtilities.GetRelativePath(_targetDirectory, str, true);
              }
              CreateWriterIfRequired().WriteStartElement(TAG_LINK_TARGET);
              CreateWriterIfRequired().WriteAttributeString(ATTR_PATH, str);
              CreateWriterIfRequired().WriteEndElement();
            }
          }
          else
          {
            String sourcePath = fileInfo.TargetPaths[0];
            if (sourcePath.StartsWith(_rootDirectoryPath))
            {
              sourcePath = PathUtilities.GetRelativePath(_targetDirectory, sourcePath, true);
            }
            CreateWriterIfRequired().WriteAttributeString(TAG_LINK_TARGET, sourcePath);
          }
        }
        // File-type elements are ended here; directory-type elements stay open for their children.
        switch (fileInfo.FileType)
        {
          case FileType.File:
          case FileType.FileHardlink:
          case FileType.FileSymbolicLink:
            CreateWriterIfRequired().WriteEndElement();
            break;
        }
      }
      catch (Exception ex)
      {
        if (Logger != null)
          Logger.Exception(ex);
        // Logs the error, discards the work file and rethrows.
        CloseAndDelete();
        throw;
      }
    }
    #endregion

    #region public void Close()
    /// <summary>
    /// Ends every open directory element, then the root element and the document, and places the
    /// work file at the final path, replacing any existing index. Without a writer nothing is done.
    /// </summary>
    public void Close(IProgressMonitor progressMonitor = null)
    {
      try
      {
        if (_xmlWriter != null)
        {
          while (_openDirs.Count > 0)
          {
            _openDirs.Pop();
            _xmlWriter.WriteEndElement();
          }
          _xmlWriter.WriteEndElement();
          _xmlWriter.WriteEndDocument();
          _xmlWriter.Close();
          _outputStream.Close();
          if (!_workFilePath.Equals(_finalFilePath))
          {
            if (_fileSystem.FileExists(_finalFilePath))
            {
              _fileSystem.DeleteFile(_finalFilePath);
            }
            // A local temp file is copied with progress reporting and then deleted; a work file
            // beside the final path is moved instead.
            if (_cacheIndexLocal)
            {
              _fileSystem.CopyFile(_workFilePath, _finalFilePath, false, progressMonitor);
              _fileSystem.DeleteFile(_workFilePath);
            }
            else
            {
              _fileSystem.MoveFile(_workFilePath, _finalFilePath, progressMonitor);
            }
          }
        }
      }
      catch
      {
        // The work file is discarded and the exception rethrown; by this point an existing final
        // index may already have been deleted.
        CloseAndDelete();
        throw;
      }
    }

    /// <summary>
    /// Closes the writer and the stream and deletes the work file, swallowing every exception. Each
    /// close has its own try, so a failing writer close still lets the stream close and the file be
    /// deleted; the final index file is never touched.
    /// </summary>
    public void CloseAndDelete()
    {
      try
      {
        try
        {
          if (_xmlWriter != null)
            _xmlWriter.Close();
        }
        catch
        {
        }
        try
        {
          if (_outputStream != null)
            _outputStream.Close();
        }
        catch
        {
        }
        if (!String.IsNullOrEmpty(_workFilePath))
        {
          if (_fileSystem.FileExists(_workFilePath))
          {
            _fileSystem.DeleteFile(_workFilePath);
          }
        }
      }
      catch
      {
      }
    }
    #endregion
    #endregion
  }
}
