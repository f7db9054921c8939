/*
 * Builds a version 1 backup job from its XML text or file. The constructor walks the root's
 * children once, in document order. It sets the target path and the link and finish options
 * itself, and hands each source to ReadSource. Clean-up and notification elements go to their own
 * settings objects, which get the file version. Each branch must leave the reader after its
 * element, because the loop goes on from wherever the reader stands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine
{
  /// <summary>
  /// A backup job of version 1 (the "RBD" XML format):
  /// <code>
  /// &lt;backupdefinition version="1.2"&gt;
  ///   &lt;target path="D:\Backups" /&gt;
  ///   &lt;source path="C:\Data" name="Data"&gt;
  ///     &lt;directory include="Projects" /&gt; &lt;directory exclude="Temp" /&gt;
  ///     &lt;file include="*.doc" /&gt; &lt;file exclude="*.tmp" /&gt;
  ///   &lt;/source&gt;
  ///   &lt;options linkmode="HardLink" finish="Nothing" /&gt;
  ///   &lt;cleanup&gt;...&lt;/cleanup&gt;             (CleanUpSettings.ReadFromRBD)
  ///   &lt;notification&gt;...&lt;/notification&gt;   (NotificationSettings.ReadFromRBD)
  /// &lt;/backupdefinition&gt;
  /// </code>
  /// </summary>
  public class BackupDefinition
  {
    /// <summary>
    /// Filled in document order, one entry per source element.
    /// </summary>
    private readonly List<SourceDirectorySetting> sourceDirectories = new List<SourceDirectorySetting>();

    /// <summary>
    /// Reads a backup definition from the given XML text, or from the file when the text is null.
    /// </summary>
    public BackupDefinition(string fileName, string xml)
    {
      // The file name is required even when the XML text is given and the file is never opened.
      ArgumentChecker.CheckNotNull(fileName, "fileName");
      // The three settings objects exist before reading, so an element that is missing leaves them
      // with their defaults.
      BackupOptions = new BackupOptions();
      CleanUpSettings = new CleanUpSettings();
      NotificationSettings = new NotificationSettings();
      using (TextReader text = xml == null ? (TextReader)new StreamReader(fileName) : new StringReader(xml))
      using (XmlReader reader = XmlReader.Create(text, new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true }))
      {
        // Skips the XML declaration so the version attribute is read from the root element.
        reader.MoveToContent();
        string version = reader.GetAttribute("version");
        Version fileVersion = string.IsNullOrEmpty(version) ? new Version(1, 0, 0, 0) : new Version(version);
        // An empty root element yields a definition with no target, no sources and default
        // settings.
        if (reader.IsEmptyElement)
          return;
        reader.Read();
        // Ends at the root's end tag, where MoveToContent returns EndElement rather than Element.
        while (reader.MoveToContent() == XmlNodeType.Element)
        {
          switch (reader.Name)
          {
            case "target":
              // With several target elements the last one wins; with no path attribute the path is
              // null.
              BackupPath = reader.GetAttribute("path");
              reader.Skip();
              break;
            case "source":
              sourceDirectories.Add(ReadSource(reader));
              break;
            case "options":
              if (reader.GetAttribute("linkmode") != null)
                BackupOptions.LinkMode = (BackupOptions.LinkModeEnum)Enum.Parse(typeof(BackupOptions.LinkModeEnum), reader.GetAttribute("linkmode"), true);
              if (reader.GetAttribute("finish") != null)
                BackupOptions.FinishOption = (BackupOptions.FinishOptionEnum)Enum.Parse(typeof(BackupOptions.FinishOptionEnum), reader.GetAttribute("finish"), true);
              reader.Skip();
              break;
            case "cleanup":
            case "notification":
              // both leave the reader inside the element; Skip then steps past its end
              if (reader.IsEmptyElement)
              {
                reader.Skip();
                break;
              }
              // The element's own depth; any deeper node is content the settings reader left
              // unread.
              int depth = reader.Depth;
              if (reader.Name == "cleanup")
                CleanUpSettings.ReadFromRBD(reader, fileVersion);
              else
                NotificationSettings.ReadFromRBD(reader, fileVersion);
              while (reader.Depth > depth)
                reader.Skip();
              reader.Skip();
              break;
            default:
              // Unknown elements and their children are ignored.
              reader.Skip();
              break;
          }
        }
      }
    }

    /// <summary>
    /// Expects the reader on a source element and leaves it on the node after that element.
    /// </summary>
    private static SourceDirectorySetting ReadSource(XmlReader reader)
    {
      string path = reader.GetAttribute("path");
      string name = reader.GetAttribute("name");
      SourceDirectorySetting source = name == null ? new SourceDirectorySetting(path) : new SourceDirectorySetting(path, name);
      List<string> dirIncludes = new List<string>(), dirExcludes = new List<string>(), fileIncludes = new List<string>(), fileExcludes = new List<string>();
      if (!reader.IsEmptyElement)
      {
        reader.Read();
        while (reader.MoveToContent() == XmlNodeType.Element)
        {
          // A directory or file element may carry both include and exclude, and each one is
          // recorded; other child elements are skipped.
          bool isDirectory = reader.Name == "directory";
          if (isDirectory || reader.Name == "file")
          {
            if (reader.GetAttribute("include") != null)
              (isDirectory ? dirIncludes : fileIncludes).Add(reader.GetAttribute("include"));
            if (reader.GetAttribute("exclude") != null)
              (isDirectory ? dirExcludes : fileExcludes).Add(reader.GetAttribute("exclude"));
          }
          reader.Skip();
        }
      }
      // Moves past the end tag or, for an empty element, past the element itself.
      reader.Skip();
      // Lists with no entries give empty arrays, so the filter properties are never null.
      source.DirectoryIncludesFilters = dirIncludes.ToArray();
      source.DirectoryExcludesFilters = dirExcludes.ToArray();
      source.FileIncludesFilters = fileIncludes.ToArray();
      source.FileExcludesFilters = fileExcludes.ToArray();
      return source;
    }

    /// <summary>Directory receiving the backup sets.</summary>
    public string BackupPath { get; set; }

    /// <summary>
    /// Builds a new array on each call, so changing it does not change the definition.
    /// </summary>
    public SourceDirectorySetting[] SourceDirectories => sourceDirectories.ToArray();

    public BackupOptions BackupOptions { get; }

    public CleanUpSettings CleanUpSettings { get; }

    public NotificationSettings NotificationSettings { get; }
  }
}
