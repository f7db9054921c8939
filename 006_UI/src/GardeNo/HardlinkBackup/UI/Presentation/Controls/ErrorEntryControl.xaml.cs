/*
 * Shows one backup error entry taken from the DataContext and chooses the image matching its
 * severity.
 */
using System.Windows;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Worker.Error;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls
{
    /// <summary>
    /// Control for displaying errors during backup
    /// </summary>
    public sealed partial class ErrorEntryControl
    {
        public ErrorEntryControl()
        {
            InitializeComponent();
        }

        public SourceDirectoryTO SourceDirectory
        {
            get { return (SourceDirectoryTO)DataContext; }
        }

        /// <summary>
        /// STOPPER, ERROR and WARNING each select their image; any other severity, or a null data
        /// context, leaves the image unchanged.
        /// </summary>
        private void UpdateUI(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ErrorEntryTO != null)
            {
                switch (ErrorEntryTO.Severity)
                {
                    case ErrorSeverity.STOPPER: SeverityImage.ShowStop();
                        break;
                    case ErrorSeverity.ERROR: SeverityImage.ShowError();
                        break;
                    case ErrorSeverity.WARNING: SeverityImage.ShowWarning();
                        break;
                }
            }
        }

        /// <summary>
        /// Casts the same DataContext that SourceDirectory reads; another type throws
        /// InvalidCastException.
        /// </summary>
        private BackupErrorEntryTO ErrorEntryTO
        {
            get { return (BackupErrorEntryTO)DataContext; }
        }
    }
}
