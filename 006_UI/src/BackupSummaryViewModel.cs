/*
 * Holds the figures of one finished backup for display. ApplyBackupSummary loads a summary and a
 * backup mode into two held objects, and the properties expose dates, per-operation statistic
 * views and visibility flags derived from them. The ten StatisticsFormatView fields are built once
 * in the constructor as views over the single m_statistics object, so each later summary is loaded
 * into that same instance through CopyFrom or Clear rather than replacing it. After each apply the
 * class raises change notifications so bound controls re-read the formatted values and the
 * mode-dependent visibility.
 */
using System;

using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.Delete;
using GardeNo.UI.Base;
using GardeNo.Utilities;
using GardeNo.Worker.Statistics;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Transfer;
using GardeNo.UI.Utilities;
using BackupOperation = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation;

public sealed class BackupSummaryViewModel : AbstractFeature
{
  #region fields

  private readonly StatisticsFormatView m_copied;
  private readonly StatisticsFormatView m_linked;
  private readonly StatisticsFormatView m_moved;
  private readonly StatisticsFormatView m_shredded;
  private readonly StatisticsFormatView m_shreddedCreatedShred;
  private readonly StatisticsFormatView m_shreddedLinkedShred;
  private readonly StatisticsFormatView m_shreddedDuplicateShred;
  private readonly StatisticsFormatView m_unchanged;
  private readonly StatisticsFormatView m_deleted;
  private readonly StatisticsFormatView m_total;

  /// <summary>
  /// Both objects are readonly and reused for every summary, because the statistics views created
  /// in the constructor are built from m_statistics.
  /// </summary>
  private readonly BackupSummaryTO m_backupSummary = new BackupSummaryTO();
  private readonly OperationStatisticsTO m_statistics = new OperationStatisticsTO();

  /// <summary>
  /// Starts as Normal, so before the first apply the visibility flags follow the normal-backup
  /// rules.
  /// </summary>
  private BackupMode m_backupMode = BackupMode.Normal;

  #endregion

  #region methods

  /// <summary>
  /// Replaces the displayed summary; a null summary clears both held objects, so the view shows an
  /// empty result instead of the previous backup.
  /// </summary>
  public void ApplyBackupSummary( BackupMode backupMode, BackupSummaryTO backupSummary )
  {
    if( backupSummary == null )
      {
      m_backupSummary.Clear();
      m_statistics.Clear();
      }
    else
      {
      m_backupSummary.CopyFrom( backupSummary );
      m_statistics.CopyFrom( backupSummary.OperationStatistics );
      }

    // The mode is stored before any notification fires because the visibility getters switch on
    // it.
    m_backupMode = backupMode;

    base.FirePropertyChanged( "BackupDate" );
    base.FirePropertyChanged( "BackupFromTo" );
    base.FirePropertyChanged( "BackupDuration" );
    // Each view fires its own updates, since its formatted values are not properties of this
    // class.
    m_copied.FireUpdates();
    m_linked.FireUpdates();
    m_moved.FireUpdates();
    m_shredded.FireUpdates();
    m_shreddedCreatedShred.FireUpdates();
    m_shreddedLinkedShred.FireUpdates();
    m_shreddedDuplicateShred.FireUpdates();
    m_deleted.FireUpdates();
    m_unchanged.FireUpdates();
    m_total.FireUpdates();
    // Visibility notifications come after the counts they depend on have been refreshed.
    base.FirePropertyChanged( "IsLinkVisible" );
    base.FirePropertyChanged( "IsMoveVisible" );
    base.FirePropertyChanged( "IsShreddedFilesVisible" );
    base.FirePropertyChanged( "IsShreddedDetailsVisible" );
    base.FirePropertyChanged( "IsUnchangedVisible" );
    base.FirePropertyChanged( "IsDeleteVisible" );
  }

  #endregion

  #region properties

  public BackupMode BackupMode
  {
    get
    {
      return m_backupMode;
    }
  }

  public BackupSummaryTO BackupSummary
  {
    get
    {
      return m_backupSummary;
    }
  }

  public OperationStatisticsTO Statistics
  {
    get
    {
      return m_statistics;
    }
  }

  public String BackupDate
  {
    get
    {
      return m_backupSummary.StartTime.ToShortDateString();
    }
  }

  public String BackupFromTo
  {
    get
    {
      // Start and end time are passed to the resource pattern as format arguments 0 and 1.
      return String.Format( StatisticsPanelResources.TimeFromToPattern(),
        m_backupSummary.StartTime,
        m_backupSummary.EndTime );
    }
  }

  public String BackupDuration
  {
    get
    {
      // Duration is end minus start; for example 10:00 to 10:45 gives a 45-minute span, which
      // ToNiceString then formats.
      return m_backupSummary.EndTime.Subtract( m_backupSummary.StartTime ).ToNiceString( true );
    }
  }

  public StatisticsFormatView Copied
  {
    get
    {
      return m_copied;
    }
  }

  public StatisticsFormatView Linked
  {
    get
    {
      return m_linked;
    }
  }

  public StatisticsFormatView Moved
  {
    get
    {
      return m_moved;
    }
  }

  public StatisticsFormatView Shredded
  {
    get
    {
      return m_shredded;
    }
  }

  public StatisticsFormatView ShreddedCreatedShred
  {
    get
    {
      return m_shreddedCreatedShred;
    }
  }

  public StatisticsFormatView ShreddedLinkedShred
  {
    get
    {
      return m_shreddedLinkedShred;
    }
  }

  public StatisticsFormatView ShreddedDuplicateShred
  {
    get
    {
      return m_shreddedDuplicateShred;
    }
  }

  public StatisticsFormatView Unchanged
  {
    get
    {
      return m_unchanged;
    }
  }

  public StatisticsFormatView Deleted
  {
    get
    {
      return m_deleted;
    }
  }

  public StatisticsFormatView Total
  {
    get
    {
      return m_total;
    }
  }

  /// <summary>
  /// Normal and LinkScript always show links; Move shows them only when its summary counted at
  /// least one link operation, and every other mode hides them.
  /// </summary>
  public bool IsLinkVisible
  {
    get
    {
      switch( m_backupMode )
      {
        case BackupMode.Normal:
        case BackupMode.LinkScript:
          {
            return true;
          }
        case BackupMode.Move:
          {
            return m_backupSummary.OperationStatistics.GetCount( m_linked.Operations ) > 0;
          }
        default:
          {
            return false;
          }
      }
    }
  }

  /// <summary>
  /// Only Mirror always shows moves; Move shows them only when at least one file move was counted.
  /// </summary>
  public bool IsMoveVisible
  {
    get
    {
      switch( m_backupMode )
      {
        case BackupMode.Mirror:
          {
            return true;
          }
        case BackupMode.Move:
          {
            return m_backupSummary.OperationStatistics.GetCount( m_moved.Operations ) > 0;
          }
        default:
          {
            return false;
          }
      }
    }
  }

  /// <summary>
  /// Move always shows deletes, while Normal, LinkScript and Mirror show them only when a delete
  /// was counted, so a Mirror run with zero deletes hides the row.
  /// </summary>
  public bool IsDeleteVisible
  {
    get
    {
      switch( m_backupMode )
      {
        case BackupMode.Normal:
        case BackupMode.LinkScript:
        case BackupMode.Mirror:
          {
            return m_backupSummary.OperationStatistics.GetCount( m_deleted.Operations ) > 0;
          }
        case BackupMode.Move:
          {
            return true;
          }
        default:
          {
            return false;
          }
      }
    }
  }

  /// <summary>
  /// Only Move lists unchanged files.
  /// </summary>
  public bool IsUnchangedVisible
  {
    get
    {
      switch( m_backupMode )
      {
        case BackupMode.Move:
          {
            return true;
          }
        default:
          {
            return false;
          }
      }
    }
  }

  /// <summary>
  /// Depends on counts only, not on the mode: any counted shred operation makes the shred rows
  /// visible.
  /// </summary>
  public bool IsShreddedFilesVisible
  {
    get
    {
      return m_backupSummary.OperationStatistics.GetCount( BackupOperationExtension.ALL_SHREDS_OPERATIONS ) > 0;
    }
  }

  /// <summary>
  /// Shares the files rule, so the detail rows appear exactly when the shred total does.
  /// </summary>
  public bool IsShreddedDetailsVisible
  {
    get
    {
      return IsShreddedFilesVisible;
    }
  }

  #endregion

  #region constructors

  /// <summary>
  /// Each view is bound once to a subset of operations in m_statistics; the three shred details are
  /// selected by operation name strings, and deletes combine the file delete and directory delete
  /// names.
  /// </summary>
  public BackupSummaryViewModel()
  {
    m_copied = new StatisticsFormatView( m_statistics.CreateView( BackupOperationExtension.SIMPLE_FILE_COPY_OPERATIONS ) );
    m_linked = new StatisticsFormatView( m_statistics.CreateView( BackupOperationExtension.ALL_FILE_LINK_OPERATIONS ) );
    m_moved = new StatisticsFormatView( m_statistics.CreateView( BackupOperation.FileMove ) );
    m_shredded = new StatisticsFormatView( m_statistics.CreateView( BackupOperationExtension.ALL_FILE_SHRED_OPERATIONS ) );
    m_shreddedCreatedShred = new StatisticsFormatView( m_statistics.CreateView( "ShredFile.CreateShred" ) );
    m_shreddedLinkedShred = new StatisticsFormatView( m_statistics.CreateView( "ShredFile.LinkShred" ) );
    m_shreddedDuplicateShred = new StatisticsFormatView( m_statistics.CreateView( "ShredFile.DuplicateShred" ) );
    m_unchanged = new StatisticsFormatView( m_statistics.CreateView( BackupOperation.None ) );
    m_deleted = new StatisticsFormatView( m_statistics.CreateView( BackupOperation.FileDelete.ToString(),
      DeleteOperation.DeleteDirectory.ToString() ) );
    m_total = new StatisticsFormatView( m_statistics.CreateView( BackupOperationExtension.ALL_FILE_CREATING_OPERATIONS ) );
  }

  #endregion
}
