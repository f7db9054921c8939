using System;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine
{
  /// <summary>
  /// Beinhaltet die Einstellungen für ein Quellverzeichnis in einem Backup-Job.
  /// </summary>
  [Serializable]
  public class SourceDirectorySetting
  {
    private string path;
    private string name;
    private string[] directoryExcludesFilters;
    private string[] directoryIncludesFilters;
    private string[] fileExcludesFilters;
    private string[] fileIncludesFilters;

    /// <summary>
    /// Initialisiert eine neue Instanz der SourceDirectorySetting Klasse.
    /// </summary>
    /// <param name="path">Pfade des zu sichernden Verzeichnisses.</param>
    /// <param name="name">Name des zu sichernden Verzeichnisses.</param>
    public SourceDirectorySetting(string path, string name)
    {
      ArgumentChecker.CheckNotNull(path, "path");
      ArgumentChecker.CheckNotNull(name, "name");

      this.path = path;
      this.name = name;
      this.directoryExcludesFilters = new string[] { };
      this.directoryIncludesFilters = new string[] { };
      this.fileExcludesFilters = new string[] { };
      this.fileIncludesFilters = new string[] { };
    }

    /// <summary>
    /// Initialisiert eine neue Instanz der SourceDirectorySetting Klasse.
    /// </summary>
    /// <param name="path">Pfade des zu sichernden Verzeichnisses.</param>
    public SourceDirectorySetting(string path) :
      this(path, PathUtilities.GetLastPathSegment(path))
    {
    }

    /// <summary>
    /// Der Pfad des Quellverzeichnisses.
    /// </summary>
    public string Path
    {
      get { return path; }
      set { path = value; }
    }

    /// <summary>
    /// Gibt den Namen des Quellverzeichnisses an.
    /// </summary>
    public string Name
    {
      get { return name; }
      set { name = value; }
    }

    /// <summary>
    /// Gibt die Filter an nach denen zu sichernden Verzeichnisse ausgeschlossen werden.
    /// </summary>
    public string[] DirectoryExcludesFilters
    {
      get { return directoryExcludesFilters; }
      set { directoryExcludesFilters = value; }
    }

    /// <summary>
    /// Gibt die Filter an nach denen zu sichernden Verzeichnisse einschlossen werden.
    /// </summary>
    public string[] DirectoryIncludesFilters
    {
      get { return directoryIncludesFilters; }
      set { directoryIncludesFilters = value; }
    }

    /// <summary>
    /// Gibt die Filter an nach denen zu sichernden Dateien ausgeschlossen werden.
    /// </summary>
    public string[] FileExcludesFilters
    {
      get { return fileExcludesFilters; }
      set { fileExcludesFilters = value; }
    }

    /// <summary>
    /// Gibt die Filter an nach denen zu sichernden Dateien einschlossen werden.
    /// </summary>
    public string[] FileIncludesFilters
    {
      get { return fileIncludesFilters; }
      set { fileIncludesFilters = value; }
    }

    /// <summary>
    /// Gibt eine Textdarstellung der Verzeichnisfilter an.
    /// </summary>
    /// <param name="includePattern">Wie die Filter angezeigt werden soll. z.B.:"include: {0}".</param>
    /// <param name="excludePattern">Wie die Filter angezeigt werden soll. z.B.:"exclude: {0}".</param>
    public string DirectoryFilterToString(string includePattern, string excludePattern)
    {
      StringBuilder build = new StringBuilder();

      foreach (string filter in directoryIncludesFilters)
      {
        if (build.Length > 0)
        {
          build.AppendLine();
        }
        build.Append(string.Format(includePattern, filter));
      }

      foreach (string filter in directoryExcludesFilters)
      {
        if (build.Length > 0)
        {
          build.AppendLine();
        }
        build.Append(string.Format(excludePattern, filter));
      }

      return build.ToString();
    }

    /// <summary>
    /// Gibt eine Textdarstellung der Dateifilter an.
    /// </summary>
    /// <param name="includePattern">Wie die Filter angezeigt werden soll. z.B.:"include: {0}".</param>
    /// <param name="excludePattern">Wie die Filter angezeigt werden soll. z.B.:"exclude: {0}".</param>
    public string FileFilterToString(string includePattern, string excludePattern)
    {
      StringBuilder build = new StringBuilder();

      foreach (string filter in fileIncludesFilters)
      {
        if (build.Length > 0)
        {
          build.AppendLine();
        }
        build.Append(string.Format(includePattern, filter));
      }

      foreach (string filter in fileExcludesFilters)
      {
        if (build.Length > 0)
        {
          build.AppendLine();
        }
        build.Append(string.Format(excludePattern, filter));
      }

      return build.ToString();
    }
  }
}
