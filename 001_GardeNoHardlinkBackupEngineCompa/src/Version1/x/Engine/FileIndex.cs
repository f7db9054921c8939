/*
 * Finds, opens and reads the header of a backup set's index file. HasFileIndex first moves an
 * "index.rbi" file to the current index name when only the old one exists, then reports whether
 * the current file is present. ReadIndexinDirectory builds a Reader, whose constructor opens the
 * file at once, sets up DTD validation, reads the backupName, creationDate and version attributes
 * of the "fileindex" element and leaves the XmlReader inside that element. The Reader holds an
 * open FileStream until Close is called.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine
{
  public class FileIndex
  {
    #region properties

    public const string DEFAULT_INDEX_FILENAME = "index.hbi";
    /// <summary>
    /// Seven fractional-second digits keep the full tick precision of a DateTime; the Reader parses
    /// it with the current culture.
    /// </summary>
    public const string TIMESTAMP_PATTERN = "yyyy-MM-dd HH:mm:ss.fffffff";

    #endregion

    public FileIndex() { }

    #region static functions

    /// <summary>
    /// Gibt an ob der rootDirectory ein Sicherungssatz ist.
    /// </summary>
    public static bool HasFileIndex(string directoryPath)
    {
      ArgumentChecker.CheckNotNull(directoryPath, "directoryPath");

      // prevent problems because of older file naming
      if (
        !File.Exists(
        Path.Combine(directoryPath, DEFAULT_INDEX_FILENAME)) &&
        File.Exists(Path.Combine(directoryPath,
        /* old name */"index.rbi")))
      {
        // Any exception from the move is swallowed, so the check below decides the result and a
        // failed rename yields false.
        try
        {
          File.Move(
            Path.Combine(directoryPath, /* old name */"index.rbi"),
            Path.Combine(directoryPath, DEFAULT_INDEX_FILENAME));
        }
        catch {/* ok */ }
      }

      return File.Exists(Path.Combine(
        directoryPath, DEFAULT_INDEX_FILENAME));
    }

    /// <summary>
    /// Öffnet den Index des angegebenen Sicherungssatzes zum Lesen.
    /// </summary>
    public static Reader ReadIndexinDirectory(string directoryPath)
    {
      ArgumentChecker.CheckNotNull(directoryPath, "directoryPath");

      string fileName = Path.Combine(directoryPath, DEFAULT_INDEX_FILENAME);
      // The Reader opens the file in its constructor with FileMode.Open, so a missing index throws
      // here rather than on first read.
      return new Reader(fileName, directoryPath);
    }

    public static Version CurrentFileVersion
    {
      get
      {
        Version version = AssemblyHelper.AssemblyVersion;
        return new Version(version.Major, version.Minor, 0, 0);
      }
    }

    #endregion

    #region class Reader

    public class Reader
    {
      private string fileName;
      private string backupName;
      private DateTime creationDate = DateTime.MinValue;
      private FileStream fileStream;
      private XmlReader reader;
      private Version fileVersion = CurrentFileVersion;
      private string rootDirectory;
      private string currentDirectory;

      internal Reader(string fileName, string rootDirectory)
      {
        ArgumentChecker.CheckNotNull(fileName, "fileName");
        ArgumentChecker.CheckNotNull(rootDirectory, "rootDirectory");

        this.fileName = fileName;
        this.rootDirectory = rootDirectory;

        XmlReaderSettings settings = new XmlReaderSettings();
        // DTD processing has to be Parse for DTD validation to run; every validation error goes to
        // ValidationCallBack, which throws.
        settings.DtdProcessing = DtdProcessing.Parse;
        settings.ValidationType = ValidationType.DTD;
        settings.ValidationEventHandler +=
          new ValidationEventHandler(ValidationCallBack);
        // The DTD reference is resolved through the alias FILEINDEX to fileindex.dtd under the
        // given namespace name.
        LocalRessourceXmlResolver resolver = new LocalRessourceXmlResolver(
          "GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine");
        resolver.SetResourceAlias("FILEINDEX", "fileindex.dtd");
        settings.XmlResolver = resolver;
        // FileShare.Read lets other readers open the file while this stream is held.
        fileStream = new FileStream(fileName, FileMode.Open,
          System.IO.FileAccess.Read, FileShare.Read);
        reader = XmlReader.Create(fileStream, settings);

        fileVersion = null;
        reader.Read(); // read element: fileindex
        // If no "fileindex" element is found, backupName stays null and creationDate stays
        // DateTime.MinValue.
        if (reader.ReadToFollowing("fileindex"))
        {
          backupName = reader.GetAttribute("backupName");

          string creationDateAttrib = reader.GetAttribute("creationDate");
          if (!string.IsNullOrEmpty(creationDateAttrib))
          {
            try
            {
              creationDate = DateTime.ParseExact(creationDateAttrib,
                TIMESTAMP_PATTERN, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (FormatException)
            {
              creationDate = DateTime.MinValue;
            }
          }

          if (reader.GetAttribute("version") != null)
          {
            try
            {
              string version = reader.GetAttribute("version");
              int dotIndex = version.IndexOf('.');
              if (dotIndex > 0)
              {
                fileVersion = new Version(
                  int.Parse(version.Substring(0, dotIndex)),
                  int.Parse(version.Substring(dotIndex + 1)), 0, 0);
              }
              else
              {
                fileVersion = new Version(int.Parse(version), 0, 0, 0);
              }
            }
            catch { /* ok */ }
          }

          // Moves past the fileindex start tag so that the next read returns the first child node.
          reader.Read(); // goes into node
        }

        if (fileVersion == null)
        {
          fileVersion = new Version(0, 0, 0, 0);
        }
      }

      /// <summary>
      /// Gibt den Namen der Datei zurück.
      /// </summary>
      public string FileName
      {
        get { return fileName; }
      }

      public string BackupName
      {
        get { return backupName; }
      }

      public DateTime CreationDate
      {
        get { return creationDate; }
      }

      public long Length
      {
        get { return fileStream == null ? 0 : fileStream.Length; }
      }

      public long Position
      {
        get { return fileStream == null ? 0 : fileStream.Position; }
      }

      public void Close()
      {
        // The XmlReader is closed before the stream it reads from; errors from either are ignored.
        try
        {
          reader.Close();
          fileStream.Close();
        }
        catch { }
      }

      /// <summary>
      /// Throwing here makes a validation error surface as a plain Exception from the Read call
      /// that met it.
      /// </summary>
      private static void ValidationCallBack(object sender, ValidationEventArgs e)
      {
        throw new Exception("Validation Error: " + e.Message);
      }
    }

    #endregion
  }
}
