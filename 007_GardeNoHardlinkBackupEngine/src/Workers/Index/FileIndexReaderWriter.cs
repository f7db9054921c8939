/*
 * Serializes a directory tree into a GZip-compressed, optionally encrypted XML index and reads it
 * back as a sequence of entries. Writing and reading both keep a stack of DirectoryEntry objects.
 * The bottom of the stack is the unnamed root pushed by CreateRootDir, and the names above it form
 * the root-relative path of the current position. Before emitting each element, Write compares the
 * entry's parent path with the stack path, and AdvanceDirectories closes or opens directory
 * elements to move there; Close then ends whatever is still open. Read walks the XML one node at a
 * time, pushing on a non-empty directory start and reporting each directory end element as a
 * separate "up" step; OpenWrite or OpenRead must come first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;

using GardeNo.IO;
using GardeNo.IO.FileInfo;
using FileInfo     = GardeNo.IO.FileInfo;
using FileType     = GardeNo.IO.FileInfo.FileType;
using IFileInfo    = GardeNo.IO.FileInfo.IFileInfo;
using FileTypeExtension = GardeNo.IO.FileInfo.FileTypeExtension;
using FileInfoFactory   = GardeNo.IO.FileInfo.FileInfoFactory;
using FileAttributes = System.IO.FileAttributes;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Utilities.Serialization;

namespace GardeNo.HardlinkBackup.Engine.Workers.Index {

    /// <summary>
    /// This component reads and writes backup indices from and to a backup data stream.
    /// </summary>
    public class FileIndexReaderWriter : IDisposable {
        /// <summary>
        /// prefix that makes index paths absolute for relative path computation
        /// </summary>
        private static readonly string BASE_PATH_PREFIX = "f:" + PathUtilities.DIRECTORY_SEPARATOR;

        /// <summary>
        /// An empty array of alternative data stream names
        /// </summary>
        private static readonly string[] NO_ALTERNATIVE_DATA_STREAM_NAMES = new string[ 0];

        public const string DEFAULT_INDEX_FILENAME = "index.hbi.bin";

        /// <summary>
        /// Seven fractional-second digits keep full tick precision, so the UTC creation date that
        /// OpenWrite writes parses back to the same instant in OpenRead.
        /// </summary>
        public const string TIMESTAMP_PATTERN = "yyyy-MM-dd HH:mm:ss.fffffff";

        /// <summary>
        /// Element names for directory-like entries; ConvertFileTypeToTag and ConvertTagToFileType
        /// map them to FileType in both directions, and ReadUpIfNeeded treats only the end of a
        /// TAG_DIRECTORY element as leaving a directory.
        /// </summary>
        protected const string TAG_DIRECTORY      = "directory";
        protected const string TAG_JUNCTION       = "junction";
        protected const string TAG_DIRECTORYSYMLINK = "dirlink";

        /// <summary>
        /// Element names for non-directory entries; Write ends an entry's element right after its
        /// attributes when its FileType reports IsFile().
        /// </summary>
        protected const string TAG_FILE = "file";
        protected const string TAG_HARDLINK = "hardlink";
        protected const string TAG_SYMLINK = "symlink";
        protected const string TAG_SHREDDEDFILE = "shreddedfile";


        protected const string TAG_TARGET = "target";


        /// <summary>
        /// Short form of the root path given to an open method; Read prefixes every returned file
        /// path with it, and Reopen passes it back to the open methods.
        /// </summary>
        private String           rootDirectory;
        /// <summary>
        /// Outermost stream supplied by the caller; it is non-null while a session is open, and
        /// Reopen falls back to it when given no stream.
        /// </summary>
        private Stream           backupStream;
        private Crypter          crypter;
        private Stream           gzipStream;
        /// <summary>
        /// Crypter layer between the XML and the GZip stream, which encrypts on write and decrypts
        /// on read; it is null without a crypter, and the XML reader or writer then uses gzipStream
        /// directly.
        /// </summary>
        private Stream           decryptedGzipStream;
        private XmlWriter        xmlWriter;
        private XmlReader        xmlReader;
        private Version          fileVersion = CurrentFileVersion;
        private DateTime         fileCreationDate = DateTime.MinValue;

        /// <summary>
        /// Open directories with the innermost on top; the bottom entry is the root from
        /// CreateRootDir with a null Name, so path building skips it and paths come out relative to
        /// the root.
        /// </summary>
        private readonly Stack<DirectoryEntry> directoryStack = new Stack<DirectoryEntry>();

        /// <summary>
        /// Incremented once per entry written or read and once per directory ascent; CreateRootDir
        /// resets it to zero, and it is exposed as Position.
        /// </summary>
        private UInt64 entriesCount;

        ////////////////////////////////////////////////////////////////////////////////
        // Properties
        // ----------

        public string RootDirectory   {  get  {  return rootDirectory;  }   }

        public bool IsOpen   {   get  {  return backupStream != null;  }  }

        public bool IsWriting   {   get {
            return IsOpen && xmlWriter != null;
        }}

        /// <summary>
        /// Also true when no reader exists, so an instance that is only writing reports EOF.
        /// </summary>
        protected bool EOF  {  get  {
            return xmlReader == null || xmlReader.EOF;
        }  }

        public Version FileVersion   {  get  {  return fileVersion;  }   }

        public DateTime FileCreationDate   {  get  {  return fileCreationDate;  }   }

        public long Position {  get  {  return (long)entriesCount;  }   }

        /// <summary>
        /// Joins the stack names from root to top with DIRECTORY_SEPARATOR, then appends paramPart
        /// if it is given. Null or empty names are skipped, so no leading or doubled separator
        /// appears. For a stack holding the root, a and b, with paramPart c.txt, the result is a, b
        /// and c.txt joined by the separator; with only the root and a null part, the result is
        /// empty.
        /// </summary>
        private string CreateFullPath([MaybeNull]String paramPart) {
            StringBuilder path = new StringBuilder();
            // A Stack enumerates from the top down, so Reverse is needed to build the path
            // starting at the root.
            foreach (DirectoryEntry directoryEntry in directoryStack.Reverse()) {
                if (!String.IsNullOrEmpty(directoryEntry.Name)) {
                    if (path.Length > 0) {
                        path.Append(PathUtilities.DIRECTORY_SEPARATOR);
                        path.Append(directoryEntry.Name);
                    }
                    else {
                        path.Append(directoryEntry.Name);
                    }
                }
            }
            if (!String.IsNullOrEmpty(paramPart)) {
                if (path.Length > 0) {
                    path.Append(PathUtilities.DIRECTORY_SEPARATOR);
                }
                path.Append(paramPart);
            }
            return path.ToString();
        }

        /// <summary>
        /// Null only before an open method has pushed the root, or after Close has cleared the
        /// stack.
        /// </summary>
        protected DirectoryEntry? CurrentDirectoryEntry   {   get {
            if (directoryStack.Count > 0) {
                return directoryStack.Peek();
            }
            return null;
        }}

        protected int CurrentDirectoryDepth   {   get  {   return directoryStack.Count;  }   }

        /// <summary>
        /// Returns the path made of the first depth named directories below the root; the unnamed
        /// root does not count toward depth. With a stack of root, a, b and c and a depth of 2, the
        /// result is a and b joined by the separator; a depth of 0 or less gives an empty string.
        /// </summary>
        protected String GetBaseDirectoryName(int depth) {
            if (directoryStack.Count < 1) {
                return String.Empty;
            }
            StringBuilder path = new StringBuilder();
            int indexCount = 0;
            foreach (DirectoryEntry directoryEntry in directoryStack.Reverse()) {
                if (indexCount >= depth) {
                    break;
                }
                if (!String.IsNullOrEmpty(directoryEntry.Name)) {
                    if (path.Length > 0) {
                        path.Append(PathUtilities.DIRECTORY_SEPARATOR);
                        path.Append(directoryEntry.Name);
                    }
                    else {
                        path.Append(directoryEntry.Name);
                    }
                    indexCount++;
                }
            }
            return path.ToString();
        }


        /// <summary>
        /// Starts a new index on source. Any previous session is closed first, then the stream
        /// layers are built. The XML prolog and the root element, with its version and UTC creation
        /// date, are written next, and finally the root directory entry is pushed. The root element
        /// stays open until Close; on any failure the partial state is closed and the exception
        /// rethrown.
        /// </summary>
        public void OpenWrite([DisallowNull]Stream source, [DisallowNull]String rootDirectoryPath, Crypter? crypter = null) {
            ArgumentChecker.CheckNotNull(source, nameof(source));
            try {
                Close();
                // Kept in local time for FileCreationDate and converted to UTC only where it is
                // written.
                fileCreationDate = DateTime.Now;
                backupStream     = source;
                this.crypter     = crypter;
                // The XML is encrypted first and the ciphertext is then compressed, so the crypter
                // stream writes into the GZip stream, which writes into the backup stream.
                // OpenRead must unwrap these layers in the reverse order. The backup stream is left
                // open on Close, so Reopen can reuse it; its owner closes it.
                gzipStream = new GZipStream(backupStream, CompressionMode.Compress, true);
                decryptedGzipStream = crypter == null ? null : crypter.Encrypt(gzipStream);
                // With CheckCharacters off, the writer does not throw on names that contain
                // characters outside the XML character range; OpenRead disables the same check
                // when parsing.
                XmlWriterSettings settings = new XmlWriterSettings {
                    Indent = true,
                    Encoding = Encoding.UTF8,
                    ConformanceLevel = ConformanceLevel.Document,
                    CheckCharacters = false
                };
                xmlWriter = XmlWriter.Create(decryptedGzipStream == null ? gzipStream : decryptedGzipStream, settings);
                XmlWriter target = xmlWriter;
                target.WriteStartDocument();
                // The DOCTYPE names the DTD that OpenRead resolves from an embedded resource and
                // validates against.
                target.WriteDocType(ConfigConstants.INDEX_ROOTNODE_NAME, ConfigConstants.INDEX_DTD_ID, ConfigConstants
                    .INDEX_DTD_FILENAME, null);
                target.WriteStartElement(ConfigConstants.INDEX_ROOTNODE_NAME);
                target.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_VERSION, fileVersion.ToMajorMinorRevisionString());
                target.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_DATE, fileCreationDate.ToUniversalTime().ToString(TIMESTAMP_PATTERN));

                // Create root-dir entry
                CreateRootDir(rootDirectoryPath);
            }
            catch {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Mirrors OpenWrite by closing any previous session, layering GZip decompression and
        /// optional decryption over source, and building a DTD-validating reader. It consumes the
        /// XML only up to the root element to pick up its version and date attributes, so the first
        /// Read continues from there. An unparsable date becomes DateTime.MinValue.
        /// </summary>
        public void OpenRead([DisallowNull]Stream source, [DisallowNull]String rootDirectoryPath, Crypter? crypter = null) {
            ArgumentChecker.CheckNotNull(source, nameof(source));
            try {
                Close();
                backupStream        = source;
                this.crypter        = crypter;
                gzipStream          = new GZipStream(backupStream, CompressionMode.Decompress, true);
                decryptedGzipStream = crypter == null ? null : crypter.Decrypt(gzipStream);
                XmlReaderSettings settings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Parse,
                    ValidationType = ValidationType.DTD,
                    CheckCharacters = false
                };
                // Every validation event reaches ValidationCallBack, which throws by default, so
                // an index containing an element the DTD does not allow fails while it is being
                // read.
                settings.ValidationEventHandler += ValidationCallBack;
                settings.CheckCharacters = false;
                // The resolver maps the DTD file name written in the DOCTYPE to an embedded
                // resource, so validation does not need a DTD file next to the index.
                LocalRessourceXmlResolver resolver = new LocalRessourceXmlResolver(ResourceNames.INDEX_DTD_RESNAME);
                resolver.SetResourceAlias(ConfigConstants.INDEX_DTD_FILENAME, ResourceNames.INDEX_DTD_RESNAME);
                settings.XmlResolver    = resolver;

                settings.ConformanceLevel = ConformanceLevel.Auto;
                settings.CheckCharacters = false;

                xmlReader = XmlReader.Create(decryptedGzipStream == null ? gzipStream : decryptedGzipStream, settings);

                // Optional, attribute-based read of Version and Creation data
                fileVersion = null; // jic when file does not hold Version or Creation attribute, since
                                    // Version is not nullable
                if (xmlReader.ReadToFollowing(ConfigConstants.INDEX_ROOTNODE_NAME)) {
                    // Read straight from the root element's attributes while the reader sits on
                    // it; an empty value is treated like a missing one.
                    string creation = xmlReader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_DATE);
                    if (!string.IsNullOrEmpty(creation)) {
                        try {
                            // The stored text is UTC, so AssumeUniversal combined with
                            // AdjustToUniversal yields a DateTime of kind Utc, unlike the local
                            // value OpenWrite holds.
                            fileCreationDate = DateTime.ParseExact(creation, TIMESTAMP_PATTERN, CultureInfo.CurrentCulture,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                        }
                        catch (FormatException) {
                            fileCreationDate = DateTime.MinValue;
                        }
                    }
                    if (xmlReader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_VERSION) != null) {
                        try {
                            string versionStr = xmlReader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_VERSION);
#pragma warning disable CS8629
                            // A parse failure is swallowed and leaves fileVersion null, which the
                            // check below turns into 0.0.0.0.
                            fileVersion = VersionExtension.ParseMajorMinorRevisionString(versionStr);
#pragma warning restore CS8629
                        }
                        catch {
                            //ignore
                        }
                    }
                }

                // jic when file does not hold Version or Creation attribute, since
                //   Version is not nullable
                if (fileVersion == null) {
                    fileVersion = new Version(0, 0, 0, 0);
                }

                // Create root-dir entry
                CreateRootDir(rootDirectoryPath);
            }
            catch {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Pushes an unnamed directory entry for the root path and zeroes the counter. Both open
        /// methods call it last, after Close has emptied the stack, so the root is the only entry.
        /// A null path throws here, and the open methods answer that with Close and a rethrow.
        /// </summary>
        private void CreateRootDir([MaybeNull]String path) {
            ArgumentChecker.CheckNotNull(path, nameof(path));
            rootDirectory = PathUtilities.GetShortPath(path);
            directoryStack.Push(new DirectoryEntry(FileInfoFactory.CreateFileInfo(FileType.Directory,
                path, DateTime.MinValue, 0L, null)));
            entriesCount = 0L;
        }

        /// <summary>
        /// Restarts the session in its current mode on source. When source is null, the current
        /// backup stream is reused, first rewound to its start if it can seek. The root directory
        /// and crypter of the current session are carried over. If neither a reader nor a writer is
        /// open, nothing happens.
        /// </summary>
        public void Reopen(Stream source) {
            if (source == null) {
                source = backupStream;

                if (source.CanSeek) {
                    source.Seek(0L, SeekOrigin.Begin);
                }
            }
            // The mode is taken from whichever of reader or writer exists; each open method closes
            // the old session before building the new one.
            if (xmlReader != null) {
                OpenRead(source, rootDirectory, crypter);
            }
            else if (xmlWriter != null) {
                OpenWrite(source, rootDirectory, crypter);
            }
        }

        /// <summary>
        /// Tears the layers down from the inside out. A writer first ends every directory element
        /// still open above the root, then the root element and the document, and flushes, before
        /// the crypter and GZip streams are closed so their final blocks reach the stream. Each
        /// layer is closed in its own try, so one failure does not stop the rest. The result is
        /// false if any step threw, and true when nothing was open.
        /// </summary>
        public bool Close() {
            bool isOpen = false;
            bool wasError = false;
            if (xmlWriter != null) {
                try {
                    isOpen = true;
                    // Stops at one, so the root entry is not popped here; its element is ended by
                    // the WriteEndElement that follows.
                    while (directoryStack.Count > 1) {
                        directoryStack.Pop();
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                    xmlWriter.Flush();
                    xmlWriter.Close();
                    xmlWriter = null;
                }
                catch {
                    wasError = true;
                }
            }
            if (xmlReader != null) {
                try {
                    xmlReader.Close();
                    xmlReader = null;
                }
                catch {
                    wasError = true;
                }
            }
            if (decryptedGzipStream != null) {
                try {
                    // isOpen is set only when a writer existed, so the crypter layer is flushed
                    // only on the write path.
                    if (isOpen) {
                        decryptedGzipStream.Flush();
                    }
                    decryptedGzipStream.Close();
                    decryptedGzipStream = null;
                }
                catch {
                    wasError = true;
                }
            }
            if (gzipStream != null) {
                try {
                    gzipStream.Close();
                    gzipStream.Dispose();
                    gzipStream = null;
                }
                catch {
                    wasError = true;
                }
            }
            directoryStack.Clear();
            backupStream = null;
            return !wasError;
        }

        /// <summary>
        /// Appends one entry, given its path relative to the root. AdvanceDirectories first moves
        /// the open directory elements to the entry's parent. The element for the entry's type is
        /// then started with its name and whichever optional attributes apply. A directory is
        /// pushed and its element left open so that later entries nest inside it, while an entry
        /// whose type reports IsFile() is closed at once. Entries must arrive in depth-first order,
        /// because moving elsewhere ends the directories left behind.
        /// </summary>
        public void Write( [DisallowNull] string fullName, [DisallowNull] IFileInfo fileInfo, bool uncheck = false) {
            ArgumentChecker.CheckNotNull(fullName, nameof(fullName));
            ArgumentChecker.CheckNotNull(fileInfo, nameof(fileInfo));
            // The parent path has to be in the same root-relative form that CreateFullPath builds,
            // since AdvanceDirectories compares the two strings directly.
            string parentPath = PathUtilities.GetParentPath(fullName, false);
            string name = PathUtilities.GetFileName(fullName, true);
            AdvanceDirectories(parentPath);
            var xw = xmlWriter;
            xw.WriteStartElement(ConvertFileTypeToTag(fileInfo.FileType));
            xw.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_NAME, name);
            if (fileInfo.Extended is string extended) {
                xw.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_EXTENDED, extended);
            }
            // The parent's counter is updated while it is still on top, before the new directory
            // is pushed above it.
            if (fileInfo.FileType.IsDirectory()) {
                CurrentDirectoryEntry.SubDirCount++;
                directoryStack.Push(new DirectoryEntry(name, fileInfo));
            }
            else {
                CurrentDirectoryEntry.FilesCount++;
                // A zero length is omitted; Read falls back to 0 when the attribute is absent.
                if (fileInfo.Length > 0L) {
                    xw.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_LENGTH, fileInfo.Length.ToString());
                }
            }
            DoXmlWriteCreationTimeStamp(fileInfo);
            if (fileInfo.Checksum != null) {
                xw.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_SHA512, fileInfo.ChecksumAsString);
            }

            string[]? names = fileInfo.AlternativeDataStreamNames;
            // In each name, SEP_ESCAPE is first replaced by SEP1_ESCAPE and then SEP_SEP by
            // SEP2_ESCAPE, and the names are joined with commas; GetAlternativeDataStreamNames
            // undoes the two replacements in reverse order.
            if (names is { Length: > 0 }) {
                StringBuilder sb = new StringBuilder();
                foreach (string stream in names) {
                    sb.Append(stream.Replace(ConfigConstants.INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_ESCAPE, ConfigConstants
                        .INDEX_ALTERNATIVEDATASTREAMNAMES_SEP1_ESCAPE).Replace(ConfigConstants
                        .INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_SEP, ConfigConstants.INDEX_ALTERNATIVEDATASTREAMNAMES_SEP2_ESCAPE));
                    sb.Append(',');
                }
                // Drops the trailing comma; the guard above guarantees at least one name, so at
                // least one character was appended.
                sb.Length -= 1;
                xw.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_ALTERNATIVEDATASTREAMNAMES, sb.ToString());
            }
            if (!String.IsNullOrEmpty(fileInfo.Attributes!.SecurityDescription)) {
                xw.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_SECURITYDESCRIPTOR,
                    fileInfo.Attributes.SecurityDescription);
            }
            // Only the first target is stored, made relative to the root by GetRelativePath; Read
            // returns it as a one-element array.
            if (fileInfo.FileType.IsLink() && fileInfo.TargetPaths.Length != 0) {
                xw.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_LINKTARGET, GetRelativePath(fileInfo.TargetPaths[0]));
            }
            if (uncheck) {
                xw.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_UNCHECK, ConfigConstants.INDEX_YES);
            }
            if (fileInfo.FileType.IsFile()) {
                xw.WriteEndElement();
            }
            // Counts this entry once; any directory elements opened or closed by
            // AdvanceDirectories have already been counted separately.
            entriesCount += 1;
        }

        /// <summary>
        /// Writes only values that differ from what Read assumes for a missing attribute.
        /// Attributes equal to Normal or Directory are left out, and GetWindowsFileAttributes
        /// rebuilds them from the file type. Times equal to DateTime.MinValue are left out as well.
        /// </summary>
        private void DoXmlWriteCreationTimeStamp(IFileInfo fileInfo) {
            ArgumentChecker.CheckNotNull(fileInfo, nameof(fileInfo));
            if (fileInfo.Attributes!.Attributes != FileAttributes.Normal && fileInfo.Attributes.Attributes != FileAttributes
                .Directory) {
                xmlWriter.SetAttributeAsInt(ConfigConstants.INDEX_ATTRIBUTENAME_WINDOWSATTRIBUTES, (int)fileInfo.Attributes
                    .Attributes, 0);
            }
            if (!fileInfo.Attributes.ModificationTime.Equals(DateTime.MinValue)) {
                xmlWriter.SetAttributeAsDateTime(ConfigConstants.INDEX_ATTRIBUTENAME_MODIFICATIONTIME, fileInfo.Attributes
                    .ModificationTime);
            }
            if (!fileInfo.Attributes.CreationTime.Equals(DateTime.MinValue)) {
                xmlWriter.SetAttributeAsDateTime(ConfigConstants.INDEX_ATTRIBUTENAME_CREATIONTIME, fileInfo.Attributes
                    .CreationTime);
            }
        }

        /// <summary>
        /// Moves the open directory elements from the current stack path to fullDirName. It takes
        /// the relative path between the two and walks its segments: each parent segment ends one
        /// directory, and each other segment except the current-directory marker opens a new
        /// directory element. For a current path of a then b and a target of a then c, b is ended
        /// and c is opened.
        /// </summary>
        private void AdvanceDirectories([MaybeNull] string fullDirName) {
            if (ReferenceEquals(null, fullDirName)) {
                return;
            }
            // Equal paths mean the entry belongs in the directory that is already open, so nothing
            // is written.
            string currentDir = CreateFullPath(null);
            if (fullDirName.Equals(currentDir)) {
                return;
            }
            string[] pathSegments =
                PathUtilities.GetPathSegments(GetRelativeIndexPath(BASE_PATH_PREFIX + currentDir, BASE_PATH_PREFIX +
                                                                                                  fullDirName));
            foreach (var seg in pathSegments) {
                if (PathUtilities.PARENT_DIR_STRING.Equals(seg)) {
                    WriteEndDirectory();
                }
                else if (!PathUtilities.THIS_DIR_STRING.Equals(seg)) {
                    AdvanceDirectories(seg, null);
                }
            }
        }

        /// <summary>
        /// Opens one directory element and pushes its entry. Without a fileInfo, as in the path
        /// walk above, a placeholder directory info with no timestamps is built under the parent's
        /// path, and the element carries only its name.
        /// </summary>
        private void AdvanceDirectories([DisallowNull]String name, IFileInfo? fileInfo) {
            ArgumentChecker.CheckNotNull(name, nameof(name));
            string filename = PathUtilities.GetFileName(name, true);

            xmlWriter.WriteStartElement(TAG_DIRECTORY);
            if (fileInfo is null) {
                var fi = FileInfoFactory.CreateFileInfo(FileType.Directory, PathUtilities.CombinePaths(CurrentDirectoryEntry!.FileInfo.FilePath, filename), DateTime.MinValue, 0L, null);
                directoryStack.Push(new DirectoryEntry(filename, fi ));
            }
            else {
                directoryStack.Push(new DirectoryEntry(filename, fileInfo));
            }
            entriesCount += 1;
            xmlWriter.WriteAttributeString(ConfigConstants.INDEX_ATTRIBUTENAME_NAME, filename);
            if (fileInfo != null) {
                DoXmlWriteCreationTimeStamp(fileInfo);
            }
        }

        /// <summary>
        /// Ends directory elements and pops their entries. When fullName gives an empty last name,
        /// or its last name equals the current directory's name, exactly one level is ended.
        /// Otherwise the count comes from the relative path from the current stack path to
        /// fullName: its number of segments, or zero when it starts with a parent step. The count
        /// is capped at the stack size, and each ascent adds one to entriesCount.
        /// </summary>
        public void WriteEndDirectory([SuppressMessage("ReSharper", "OptionalParameterValueIsOnlySortOfOptional")] String? fullName = null) {
            if (directoryStack.Count <= 0) {
                return;
            }
            string lastName = PathUtilities.GetFileName(fullName, true);
            int ascents = 1;
            if (!String.IsNullOrEmpty(lastName)) {
                string oldName = CreateFullPath(null);
                if (PathUtilities.GetFileName(CreateFullPath(null), true).Equals(lastName)) {
                    ascents = 1;
                }
                else {
                    string[] path = PathUtilities.GetPathSegments(GetRelativeIndexPath(oldName, fullName));
                    ascents = path[0].Equals(PathUtilities.PARENT_DIR_STRING) ? 0 : path.Length;
                }
            }
            ascents = Math.Min(directoryStack.Count, ascents);
            while (ascents > 0) {
                directoryStack.Pop();
                xmlWriter.WriteEndElement();
                ascents--;
                entriesCount += 1;
            }
        }

        /// <summary>
        /// Turns every validation event, whatever its severity, into an exception that ends the
        /// read; derived classes may override it.
        /// </summary>
        protected virtual void ValidationCallBack(object? sender, ValidationEventArgs e) {
            throw new Exception("Undefined index element: " + e.Message);
        }

        /// <summary>
        /// Returns the next step of a depth-first walk, with name holding the root-relative path,
        /// or null at the end of the XML. A directory end element pops the stack and returns the
        /// finished directory's stored info again, with isEnteringDirectory false. A start element
        /// yields a new file info whose path is under RootDirectory. A plain directory with content
        /// is pushed, while an empty one, or any other directory-type entry, is reported with
        /// isEmpty true, is not pushed and gets no up step.
        /// </summary>
        public IFileInfo Read(out string name, out bool isEnteringDirectory, out bool isEmpty, out bool uncheck) {
            if (ReadUpIfNeeded(xmlReader, out bool up)) {
                if (up) {
                    DirectoryEntry dirEntry = directoryStack.Pop();
                    entriesCount += 1;
                    name = CreateFullPath(dirEntry.Name);
                    isEnteringDirectory = false;
                    isEmpty = false;
                    uncheck = false;
                    return dirEntry.FileInfo;
                }
                // The tag is lower-cased before matching, so case does not matter; an unknown tag
                // throws ArgumentOutOfRangeException.
                FileType fileType = ConvertTagToFileType(xmlReader.Name);
                string iname = xmlReader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_NAME);
                string path = CreateFullPath(iname);
                string extended = xmlReader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_EXTENDED);
                long len = 0L;
                // The counters go to the parent, which is still the top entry because any push
                // happens further down.
                if (fileType.IsDirectory()) {
                    CurrentDirectoryEntry.SubDirCount++;
                } 
                else {
                    CurrentDirectoryEntry.FilesCount++;
                    len = xmlReader.GetAttributeAsLong(ConfigConstants.INDEX_ATTRIBUTENAME_LENGTH, 0L);
                }
                bool inuncheck = xmlReader.GetAttributeAsBool(ConfigConstants.INDEX_ATTRIBUTENAME_UNCHECK);
                string? inchecksum = xmlReader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_SHA512);

                // The third timestamp is not stored in the index and is passed as
                // DateTime.MinValue; checksum and extended text are applied after construction.
                IFileInfo fileInfo = FileInfoFactory.CreateFileInfo(fileType, 
                    PathUtilities.CombinePaths(RootDirectory, path),
                    GetWindowsFileAttributes(xmlReader, fileType),
                    xmlReader.GetAttributeAsDateTime(ConfigConstants.INDEX_ATTRIBUTENAME_CREATIONTIME),
                    xmlReader.GetAttributeAsDateTime(ConfigConstants.INDEX_ATTRIBUTENAME_MODIFICATIONTIME),
                    DateTime.MinValue,
                    xmlReader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_SECURITYDESCRIPTOR),
                    len,
                    GetAlternativeDataStreamNames(xmlReader),
                    GetLinkTargetPaths(xmlReader));
                if (!string.IsNullOrEmpty(inchecksum)) {
                    fileInfo.ChecksumAsString = inchecksum;
                }
                if (!string.IsNullOrEmpty(extended)) {
                    fileInfo.Extended = extended;
                }
                entriesCount += 1;
                name = path;
                uncheck = inuncheck;
                // An element written as a self-closing directory gives isEmpty true and no push; a
                // directory element with children gives false and is pushed.
                isEmpty = fileType.IsDirectory() && (fileType != FileType.Directory || xmlReader.IsEmptyElement);
                isEnteringDirectory = fileType.IsDirectory();
                if (fileType == FileType.Directory && !isEmpty) {
                    directoryStack.Push(new DirectoryEntry(iname, fileInfo));
                }
                return fileInfo;
            }
            // Reaching the end also advances Position, so a caller reading until null sees the
            // count of returned entries plus one.
            entriesCount += 1;
            name = null;
            isEnteringDirectory = false;
            isEmpty = false;
            uncheck = false;
            return null;
        }

        /// <summary>
        /// When the attribute is absent or 0, the result falls back to Normal for non-directories
        /// and Directory for directory types, which are the values DoXmlWriteCreationTimeStamp
        /// leaves out.
        /// </summary>
        private static FileAttributes GetWindowsFileAttributes(XmlReader reader, FileType fileType) {
            int attributes = reader.GetAttributeAsInt(ConfigConstants.INDEX_ATTRIBUTENAME_WINDOWSATTRIBUTES, 0);
            if (attributes != 0) {
                return (FileAttributes)attributes;
            }
            if (!fileType.IsDirectory()) {
                return FileAttributes.Normal;
            }
            return FileAttributes.Directory;
        }

        /// <summary>
        /// Splits on commas, then merges each piece that ends in SEP_ESCAPE but not in SEP1_ESCAPE
        /// with the pieces after it, joined by SEP_SEP. Merged pieces are set to null and filtered
        /// out at the end. Each remaining name then has the escape replacements from Write undone
        /// in reverse order and is trimmed of surrounding white space.
        /// </summary>
        private static string[] GetAlternativeDataStreamNames(XmlReader reader) {
            string? namesAsString = reader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_ALTERNATIVEDATASTREAMNAMES);
            if (string.IsNullOrEmpty(namesAsString)) {
                return NO_ALTERNATIVE_DATA_STREAM_NAMES;
            }
            string[] names = namesAsString!.Split(',');
            bool isConcatenateNeeded = false;
            for (int i = 0; i < names.Length; i++) {
                if (names[i] != null) {
                    for (int j = i + 1; names[i].EndsWith(ConfigConstants.INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_ESCAPE,
                        StringComparison.InvariantCulture) && !names[i].EndsWith(ConfigConstants.INDEX_ALTERNATIVEDATASTREAMNAMES_SEP1_ESCAPE,
                        StringComparison.InvariantCulture) && j < names.Length; j++) {
                        names[i] = names[i] + ConfigConstants.INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_SEP + names[j];
                        names[j] = null;
                        isConcatenateNeeded = true;
                    }
                    names[i] = names[i].Replace(ConfigConstants.INDEX_ALTERNATIVEDATASTREAMNAMES_SEP2_ESCAPE, ConfigConstants.INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_SEP).Replace(ConfigConstants
                        .INDEX_ALTERNATIVEDATASTREAMNAMES_SEP1_ESCAPE, ConfigConstants.INDEX_ALTERNATIVEDATASTREAMNAMES_SEP_ESCAPE).Trim();
                }
            }
            // If nothing was merged, no element was set to null, so the split array is returned as
            // it is.
            if (!isConcatenateNeeded) {
                return names;
            }
            return names.Where(s => s != null).ToArray();
        }

        /// <summary>
        /// Returns the stored link target as a one-element array, or the shared empty array when
        /// the attribute is missing or empty.
        /// </summary>
        private static string[] GetLinkTargetPaths(XmlReader reader) {
            string? target = reader.GetAttribute(ConfigConstants.INDEX_ATTRIBUTENAME_LINKTARGET);
            if (!String.IsNullOrEmpty(target)) {
                return new[] {target!};
            }
            return NO_ALTERNATIVE_DATA_STREAM_NAMES;
        }

        /// <summary>
        /// Performs the up step of Read without consuming XML, popping the top entry and counting
        /// it. It returns null and a null name when the stack is empty.
        /// </summary>
        protected IFileInfo? DirectoryUpWithoutRead(out string name) {
            DirectoryEntry? dirEntry = directoryStack.Count > 0 ? directoryStack.Pop() : null;
            if (dirEntry != null) {
                entriesCount++;
                name = CreateFullPath(dirEntry.Name);
                return dirEntry.FileInfo;
            }
            name = null;
            return null;
        }

        /// <summary>
        /// Expresses a link target relative to RootDirectory, using parent steps when it lies
        /// outside the root; derived classes may override it.
        /// </summary>
        protected virtual String GetRelativePath(String path) {
            return PathUtilities.GetRelativePath(RootDirectory, path, null, PathUtilities.PARENT_DIR_STRING);
        }

        // read next element, but next must be an element on index level, because we are using no
        //   subtrees. If up==true, we have read the EndElement from the previous directory,
        //   which indicates that we go up.

        private static bool ReadUpIfNeeded(XmlReader reader, out bool up)  {
            up = false;
            // Skips text, white space, comments and end elements of other tags; it returns false
            // only when the reader has no more nodes.
            while (reader.Read()) {
                if (reader.IsStartElement()) {
                    return true;
                }
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals(TAG_DIRECTORY)) {
                    up = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefixing both paths with the same BASE_PATH_PREFIX turns root-relative index paths into
        /// absolute ones on a single drive for PathUtilities.GetRelativePath; upward steps come
        /// back as PARENT_DIR_STRING.
        /// </summary>
        private static string GetRelativeIndexPath(String oldIndexPath, String newIndexPath) {
            return PathUtilities.GetRelativePath(BASE_PATH_PREFIX + oldIndexPath, BASE_PATH_PREFIX + newIndexPath, null, PathUtilities.PARENT_DIR_STRING);
        }

        /// <summary>
        /// Inverse of ConvertTagToFileType; a FileType without a tag throws, so an entry of that
        /// type cannot be written.
        /// </summary>
        private static string ConvertFileTypeToTag(FileType fileType) {
            return fileType switch {
                FileType.Directory => TAG_DIRECTORY,
                FileType.File => TAG_FILE,
                FileType.Hardlink => TAG_HARDLINK,
                FileType.Symlink => TAG_SYMLINK,
                FileType.ShreddedFile => TAG_SHREDDEDFILE,
                FileType.Junction => TAG_JUNCTION,
                FileType.DirectorySymbolicLink => TAG_DIRECTORYSYMLINK,
                _ => throw new ArgumentOutOfRangeException(nameof(fileType), fileType, null),
            };
        }

        private static FileType ConvertTagToFileType([DisallowNull]string tag) {
            string taglower = tag.ToLowerInvariant();
            return taglower switch {
                TAG_DIRECTORY => FileType.Directory,
                TAG_FILE => FileType.File,
                TAG_HARDLINK => FileType.Hardlink,
                TAG_SYMLINK => FileType.Symlink,
                TAG_SHREDDEDFILE => FileType.ShreddedFile,
                TAG_JUNCTION => FileType.Junction,
                TAG_DIRECTORYSYMLINK => FileType.DirectorySymbolicLink,
                _ => throw new ArgumentOutOfRangeException(nameof(tag), tag, $"Illegal tag “{tag}”"),
            };
        }

        public static Version? CurrentFileVersion {   get {
            Version i = AssemblyHelper.AssemblyVersion;
            return new Version(i.Major, i.Minor, 0, i.MinorRevision);
        }}

        /// <summary>
        /// Discards Close's boolean result, so a failed teardown does not surface from Dispose.
        /// </summary>
        public virtual void Dispose() {  Close();  }

        /// <summary>
        /// One level of the directory stack. It holds the name used to build paths, the directory's
        /// info that Read returns again on ascent, and counts of the direct subdirectories and
        /// other entries recorded inside it. The constructor without a name is for the root, whose
        /// null Name CreateFullPath skips.
        /// </summary>
        protected class DirectoryEntry {
            private readonly string? name;
            private readonly IFileInfo fileInfo;
            private int subDirCount;
            private int filesCount;

            internal DirectoryEntry(IFileInfo fileInfo) {
                ArgumentChecker.CheckNotNull(fileInfo, nameof(fileInfo));
                this.name = null;
                this.fileInfo = fileInfo;
            }

            public DirectoryEntry(String name, IFileInfo fileInfo) {
                Debug.Assert(name != null);
                ArgumentChecker.CheckNotNull(name, nameof(name));
                Debug.Assert(fileInfo != null);
                ArgumentChecker.CheckNotNull(fileInfo, nameof(fileInfo));
                this.name = name;
                this.fileInfo = fileInfo;
            }

            public String? Name {   get {  return name;  }   }

            public IFileInfo FileInfo {   get {  return fileInfo;  }   }

            public int SubDirCount {   get {  return subDirCount;  }  set   {  subDirCount = value;  } }

            public int FilesCount {   get {  return filesCount;  }  set   {  filesCount = value;  }  }
        }
    }
}
