using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using System.Xml;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine
{
  /// <summary>
  /// Beinhaltet die Einstellungen für die automatische Löschung von alten Sicherungssätzen.
  /// </summary>

  [Serializable]
  public class CleanUpSettings
  {
    private string namedBackupNamePattern;
    private bool removeOlderBackups;

    private int lastBackupCount = -1;

    private int hourlyBackupCount = -1;
    private int hourlyPerCount = 1;

    private int dailyBackupCount = -1;
    private int dailyPerCount = 1;

    private int weeklyBackupCount = -1;
    private int weeklyPerCount = 1;

    private int monthlyBackupCount = -1;
    private int monthlyPerCount = 1;

    private int annualBackupCount = -1;
    private int annualPerCount = 1;

    /// <summary>
    /// Initialisiert eine neue Instanz der CleanUpSettings Klasse.
    /// </summary>
    public CleanUpSettings()
    { }

    /// <summary>
    /// Gibt an ob die letzten Sicherungssätzen aufbewart werden sollen.
    /// </summary>
    public bool LastBackupsEnabled
    {
      get { return lastBackupCount >= 0; }
      set { lastBackupCount = value ? 3 : -1; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die behalten werden solle.
    /// </summary>
    /// <value>Ist der Wert auf -1 gesetzt, sollen alle Sicherungen Aufbewart werden</value>
    public int LastBackupCount
    {
      get { return lastBackupCount; }
      set { lastBackupCount = value; }
    }

    /// <summary>
    /// Gibt an ob nur nach Stunde aufgeräumt werden soll.
    /// </summary>
    public bool HourlyBackupsEnabled
    {
      get { return hourlyBackupCount >= 0; }
      set { hourlyBackupCount = value ? 24 : -1; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Stunde behalten werden solle.
    /// </summary>
    /// <value>Ist der Wert auf -1 gesetzt, sollen alle Sicherungen der Staffel aufbewart werden</value>
    public int HourlyBackupCount
    {
      get { return hourlyBackupCount; }
      set { hourlyBackupCount = value; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Stunde behalten werden solle.
    /// </summary>
    public int HourlyPerCount
    {
      get { return hourlyPerCount; }
      set { hourlyPerCount = value; }
    }

    /// <summary>
    /// Gibt an ob nach der letzen Sicherung vom einem Tag aufräumt werden soll.
    /// </summary>
    public bool DailyBackupsEnabled
    {
      get { return dailyBackupCount >= 0; }
      set { dailyBackupCount = value ? 7 : -1; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Tag behalten werden solle.
    /// </summary>
    public int DailyBackupCount
    {
      get { return dailyBackupCount; }
      set { dailyBackupCount = value; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Tag behalten werden solle.
    /// </summary>
    public int DailyPerCount
    {
      get { return dailyPerCount; }
      set { dailyPerCount = value; }
    }

    /// <summary>
    /// Gibt an ob nach der letzen Sicherung einer Woche aufgeräumt werden soll.
    /// </summary>
    public bool WeeklyBackupsEnabled
    {
      get { return weeklyBackupCount >= 0; }
      set { weeklyBackupCount = value ? 4 : -1; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Woche behalten werden solle.
    /// </summary>
    public int WeeklyBackupCount
    {
      get { return weeklyBackupCount; }
      set { weeklyBackupCount = value; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Woche behalten werden solle.
    /// </summary>
    public int WeeklyPerCount
    {
      get { return weeklyPerCount; }
      set { weeklyPerCount = value; }
    }

    /// <summary>
    /// Gibt an ob nach der letzen Sicherung eines Monats aufgeräumt werden soll.
    /// </summary>
    public bool MonthlyBackupsEnabled
    {
      get { return monthlyBackupCount >= 0; }
      set { monthlyBackupCount = value ? 6 : -1; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Monat behalten werden solle.
    /// </summary>
    public int MonthlyBackupCount
    {
      get { return monthlyBackupCount; }
      set { monthlyBackupCount = value; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Monat behalten werden solle.
    /// </summary>
    public int MonthlyPerCount
    {
      get { return monthlyPerCount; }
      set { monthlyPerCount = value; }
    }

    /// <summary>
    /// Gibt an ob nach der letzen Sicherung eines Jahres aufgeräumt werden soll.
    /// </summary>
    public bool AnnualBackupsEnabled
    {
      get { return annualBackupCount >= 0; }
      set { annualBackupCount = value ? 10 : -1; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Jahr behalten werden solle.
    /// </summary>
    public int AnnualBackupCount
    {
      get { return annualBackupCount; }
      set { annualBackupCount = value; }
    }

    /// <summary>
    /// Gibt die Anzahl der Sicherungssätze an die pro Jahr behalten werden solle.
    /// </summary>
    public int AnnualPerCount
    {
      get { return annualPerCount; }
      set { annualPerCount = value; }
    }

    /// <summary>
    /// Gibt an ob Sicherungen die einem bestimmten Muster entsprechen aufbewart werden sollen.
    /// </summary>
    public bool NamedBackupsEnabled
    {
      get { return namedBackupNamePattern != null; }
      set { namedBackupNamePattern = value ? "" : null; }
    }

    /// <summary>
    /// Gibt das Muster nach welchem Sicherungen Aufbewart werden.
    /// </summary>
    public string NamedBackupNamePattern
    {
      get { return namedBackupNamePattern; }
      set { namedBackupNamePattern = value; }
    }

    /// <summary>
    /// Gibt an ob andere Sicherungen eliminiert werden sollen.
    /// </summary>
    public bool RemoveOlderBackups
    {
      get { return removeOlderBackups; }
      set { removeOlderBackups = value; }
    }

    /// <summary>
    /// Gibt an ob automatischese Aufräumen generell aktivert ist.
    /// </summary>
    public bool Enabled
    {
      get
      {
        return
          LastBackupsEnabled ||
          HourlyBackupsEnabled ||
          DailyBackupsEnabled ||
          WeeklyBackupsEnabled ||
          MonthlyBackupsEnabled ||
          AnnualBackupsEnabled ||
          NamedBackupsEnabled ||
          RemoveOlderBackups;
      }
    }

    /// <summary>
    /// Überprüft den Sicherungssätze und markiert jene die Aufbewart werden müssen.
    /// </summary>
    /// <param name="startDate">Das Datum des neuesten Sicherungssatzes.</param>
    /// <param name="backupSets">Gibt die Informationen über die Sicherungen an.</param>
    public DateTime MarkBackupSetsToKeep(DateTime startDate, BackupSet[] backupSets)
    {
      ArgumentChecker.CheckNotNull(backupSets, "backupSets");

      for (int i = 0; i < backupSets.Length; ++i)
      {
        backupSets[i].Keep = false;
      }

      // Mark Named Backups
      if (this.NamedBackupsEnabled)
      {
        Wildcard wildcard = new Wildcard(namedBackupNamePattern, RegexOptions.None);

        foreach (BackupSet backupSet in backupSets)
        {
          if (
            !string.IsNullOrEmpty(backupSet.BackupName) &&
            wildcard.IsMatch(backupSet.BackupName))
          {
            backupSet.Keep = true;
          }
        }
      }

      // Mark Last Backups
      DateTime newStartDate = startDate;

      if (this.LastBackupsEnabled)
      {
        for (int i = 0; i < backupSets.Length && i < lastBackupCount; ++i)
        {
          backupSets[i].Keep = true;
        }

        if (lastBackupCount < backupSets.Length)
        {
          newStartDate = backupSets[lastBackupCount].CreationDate;
        }
      }

      // marks each hour after marked last
      if (this.HourlyBackupsEnabled)
      {
        newStartDate = new DateTime(
          newStartDate.Year,
          newStartDate.Month,
          newStartDate.Day,
          newStartDate.Hour,
          0,
          0);
        newStartDate = newStartDate.AddHours(1);

        for (int i = 0; i < hourlyBackupCount; ++i)
        {
          startDate = newStartDate.AddHours(-1);
          MarkBackupSetsInRange(
            startDate,
            newStartDate,
            hourlyPerCount,
            backupSets);
          newStartDate = startDate;
        }
      }

      // marks each day after marked last backup set
      if (this.DailyBackupsEnabled)
      {
        newStartDate = newStartDate.Date;
        newStartDate = newStartDate.AddDays(1);

        for (int i = 0; i < dailyBackupCount; ++i)
        {
          startDate = newStartDate.AddDays(-1);
          MarkBackupSetsInRange(
            startDate,
            newStartDate,
            dailyPerCount,
            backupSets);
          newStartDate = startDate;
        }
      }

      // marks each week after marked last backup set
      if (this.WeeklyBackupsEnabled)
      {
        newStartDate = newStartDate.Date;

        while (!newStartDate.DayOfWeek.Equals(DayOfWeek.Sunday))
        {
          newStartDate = newStartDate.AddDays(1);
        }

        newStartDate = newStartDate.AddDays(1);

        for (int i = 0; i < weeklyBackupCount; ++i)
        {
          startDate = newStartDate.AddDays(-7);
          MarkBackupSetsInRange(
            startDate,
            newStartDate,
            weeklyPerCount,
            backupSets);
          newStartDate = startDate;
        }
      }

      // marks each month after marked last backup set
      if (this.MonthlyBackupsEnabled)
      {
        newStartDate = new DateTime(newStartDate.Year, newStartDate.Month, 1, 0, 0, 0);
        newStartDate = newStartDate.AddMonths(1);

        for (int i = 0; i < monthlyBackupCount; ++i)
        {
          startDate = newStartDate.AddMonths(-1);
          MarkBackupSetsInRange(
            startDate,
            newStartDate,
            monthlyPerCount,
            backupSets);
          newStartDate = startDate;
        }
      }

      // marks each year after marked last backup set
      if (this.AnnualBackupsEnabled)
      {
        newStartDate = new DateTime(newStartDate.Year, 1, 1, 0, 0, 0);
        newStartDate = newStartDate.AddYears(1);

        for (int i = 0; i < annualBackupCount; ++i)
        {
          startDate = newStartDate.AddYears(-1);
          MarkBackupSetsInRange(
            startDate,
            newStartDate,
            annualPerCount,
            backupSets);
          newStartDate = startDate;
        }
      }

      // remove all other backups
      if (!this.RemoveOlderBackups)
      {
        foreach (BackupSet backupSet in backupSets)
        {
          if (backupSet.CreationDate.CompareTo(startDate) < 0)
          {
            backupSet.Keep = true;
          }
        }
      }

      return startDate;
    }

    private void MarkBackupSetsInRange(
      DateTime start,
      DateTime end,
      int keepCount,
      IEnumerable<BackupSet> backupSets)
    {
      // calculates the range
      TimeSpan span = end.Subtract(start);
      double totalMinutes = span.TotalMinutes;

      // counts the already marked backup sets
      int marked = 0;
      foreach (BackupSet set in backupSets)
      {
        if (set.CreationDate.CompareTo(start) >= 0
          && set.CreationDate.CompareTo(end) < 0
          && set.Keep)
        {
          ++marked;
        }
      }

      // no need to mark more sets
      if (marked >= keepCount)
      {
        return;
      }

      // calculates number of backups to mark
      keepCount -= marked;

      // marks the backup sets
      for (int i = 0; i < keepCount; ++i)
      {
        // determines the set to mark
        DateTime markAt = start.AddMinutes(
          totalMinutes / keepCount * i);
        BackupSet toMark = null;
        double toMarkDistance = double.MaxValue;

        foreach (BackupSet set in backupSets)
        {
          if (set.CreationDate.CompareTo(start) >= 0
            && set.CreationDate.CompareTo(end) < 0)
          {
            span = set.CreationDate.Subtract(markAt);
            double setDistance = Math.Abs(span.TotalSeconds);
            if (setDistance < toMarkDistance
              && !set.Keep)
            {
              toMarkDistance = setDistance;
              toMark = set;
            }
          }
        }

        // mark backupset
        if (toMark != null)
        {
          toMark.Keep = true;
        }
      }
    }

    /// <summary>
    /// Initialisiert diese Instanz der CleanUpSettings Klasse von einem XmlReader aus..
    /// </summary>
    /// <param name="reader">Der Reader von dem gelesen werden soll.</param>
    /// <param name="fileVersion">Die Version der Datei.</param>
    public void ReadFromRBD(XmlReader reader, Version fileVersion)
    {
      ArgumentChecker.CheckNotNull(reader, "reader");
      ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");

      if (reader.Name.Equals("cleanup"))
      {
        bool oldFileVersion = fileVersion.CompareTo(COMP_VERSION) < 0;

        if (reader.ReadToDescendant("keep"))
        {
          do
          {
            // multiply count
            int count = 1;
            if (reader.GetAttribute("count") != null)
            {
              count = int.Parse(reader.GetAttribute("count"));
            }

            if (reader.GetAttribute("name") != null)
            {
              namedBackupNamePattern = reader.GetAttribute("name");
            }
            else if (reader.GetAttribute("last") != null)
            {
              lastBackupCount = int.Parse(reader.GetAttribute("last"));
            }
            else if (reader.GetAttribute("others") != null)
            {
              removeOlderBackups = reader.GetAttribute("others").Equals("false", StringComparison.InvariantCultureIgnoreCase);
            }
            else if (reader.GetAttribute("years") != null)
            {
              annualBackupCount = int.Parse(reader.GetAttribute("years"));
              annualPerCount = compatConvertCount(oldFileVersion, count, annualBackupCount);
            }
            else if (reader.GetAttribute("months") != null)
            {
              monthlyBackupCount = int.Parse(reader.GetAttribute("months"));
              monthlyPerCount = compatConvertCount(oldFileVersion, count, monthlyBackupCount);
            }
            else if (reader.GetAttribute("weeks") != null)
            {
              weeklyBackupCount = int.Parse(reader.GetAttribute("weeks"));
              weeklyPerCount = compatConvertCount(oldFileVersion, count, weeklyBackupCount);
            }
            else if (reader.GetAttribute("days") != null)
            {
              dailyBackupCount = int.Parse(reader.GetAttribute("days"));
              dailyPerCount = compatConvertCount(oldFileVersion, count, dailyBackupCount);
            }
            else if (reader.GetAttribute("hours") != null)
            {
              hourlyBackupCount = int.Parse(reader.GetAttribute("hours"));
              hourlyPerCount = compatConvertCount(oldFileVersion, count, hourlyBackupCount);
            }
            else
            {
              throw new ArgumentException("Must specify a time range!");
            }
          }
          while (reader.ReadToNextSibling("keep"));
        }
      }
    }

    private static Version COMP_VERSION = new Version(1, 0, 0, 0);
    private static int compatConvertCount(bool compatibilityMode, int count, int intervalCount)
    {
      if (count < 0)
      {
        return 1;
      }
      else
      {
        if (compatibilityMode && intervalCount != 0)
        {
          return Math.Max(1, count / intervalCount);
        }
        else
        {
          return count;
        }
      }
    }

    /// <summary>
    /// Speichert den diese Informationen in eine Datei.
    /// </summary>
    /// <param name="writer">Beschreibt den XmlWriter sich speichern soll.</param>
    public void WriteToRBD(XmlWriter writer)
    {
      ArgumentChecker.CheckNotNull(writer, "writer");

      if (this.Enabled)
      {
        writer.WriteStartElement("cleanup");

        if (this.LastBackupsEnabled)
        {
          writer.WriteStartElement("keep");
          writer.WriteAttributeString("last", lastBackupCount.ToString());
          writer.WriteEndElement();
        }

        if (this.HourlyBackupsEnabled)
        {
          writer.WriteStartElement("keep");
          writer.WriteAttributeString("hours", hourlyBackupCount.ToString());
          writer.WriteAttributeString("count", hourlyPerCount.ToString());
          writer.WriteEndElement();
        }

        if (this.DailyBackupsEnabled)
        {
          writer.WriteStartElement("keep");
          writer.WriteAttributeString("days", dailyBackupCount.ToString());
          writer.WriteAttributeString("count", dailyPerCount.ToString());
          writer.WriteEndElement();
        }

        if (this.WeeklyBackupsEnabled)
        {
          writer.WriteStartElement("keep");
          writer.WriteAttributeString("weeks", weeklyBackupCount.ToString());
          writer.WriteAttributeString("count", weeklyPerCount.ToString());
          writer.WriteEndElement();
        }

        if (this.MonthlyBackupsEnabled)
        {
          writer.WriteStartElement("keep");
          writer.WriteAttributeString("months", monthlyBackupCount.ToString());
          writer.WriteAttributeString("count", monthlyPerCount.ToString());
          writer.WriteEndElement();
        }

        if (this.AnnualBackupsEnabled)
        {
          writer.WriteStartElement("keep");
          writer.WriteAttributeString("years", annualBackupCount.ToString());
          writer.WriteAttributeString("count", annualPerCount.ToString());
          writer.WriteEndElement();
        }

        if (this.NamedBackupsEnabled)
        {
          writer.WriteStartElement("keep");
          writer.WriteAttributeString("name", namedBackupNamePattern);
          writer.WriteEndElement();
        }

        if (this.RemoveOlderBackups)
        {
          writer.WriteStartElement("keep");
          writer.WriteAttributeString("others", removeOlderBackups ? "false" : "true");
          writer.WriteEndElement();
        }

        writer.WriteEndElement(); // </cleanup>
      }
    }
  }
}
