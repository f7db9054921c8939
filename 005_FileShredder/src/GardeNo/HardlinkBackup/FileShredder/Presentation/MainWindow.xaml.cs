/*
 * Drives a WPF window where the user picks a source file and a target file, then starts either a
 * rebuild or a shred through a ShredderFeature view model. The constructor builds the view model,
 * gives it two callbacks for error display and progress, and makes it the DataContext so both text
 * boxes bind to FilePath and TargetFilePath. Click handlers check both paths through the two
 * FilepathValidationRule instances before any operation starts. Both the rebuild and the shred path
 * ask before an existing target file is replaced. Progress comes back through UpdateProgress, which
 * drives the progress bar, the taskbar indicator and the status label, and a running-state
 * subscription clears the taskbar indicator once the operation stops.
 */
namespace GardeNo.HardlinkBackup.FileShredder.Presentation
{
    using GardeNo.Logging;
    using GardeNo.Progress;
    using GardeNo.UI;
    using GardeNo.UI.Dialogs;
    using GardeNo.UI.Dialogs.MessageBox;
    using GardeNo.UI.Dialogs.Services;
    using GardeNo.UI.Utilities;
    using GardeNo.UI.ValidationRules;
    using GardeNo.Utilities;
    using Microsoft.Win32;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Class is instantiated by the XML view parser.")]
    public sealed partial class MainWindow : Window
    {
        // =============
        // Member fields
        // =============

        /// <summary>
        /// The data model (view model) bound to the GUI
        /// </summary>
        private readonly ShredderFeature viewModel;

        /// <summary>
        /// Validation rule for text boxes asserting a file path that exists
        /// </summary>
        private readonly FilepathValidationRule fileValidationRule;

        /// <summary>
        /// Validation rule for text boxes asserting a file path that does not exist
        /// </summary>
        private readonly FilepathValidationRule outputValidationRule;

        // ============
        // Construction
        // ============

        /// <summary>
        /// Initializes a new <see cref="MainWindow"/> instance.
        /// </summary>
        public MainWindow()
        {
            // InitializeComponent must run first, because every later step reads named controls
            // such as SourcePathTextBox and TargetPathTextBox, which the XAML creates.
            this.InitializeComponent();

            // Create data model and assign GUI to it
            viewModel = new ShredderFeature(new GardeNo.UI.States.TextBoxEmptyBooleanState(this.SourcePathTextBox), new GardeNo.UI.States.TextBoxEmptyBooleanState(this.TargetPathTextBox));
            // The view model reports errors and progress only through these two delegates, so they
            // are assigned before any button can start an operation.
            viewModel.ShowErrorAction = this.ShowErrorMessage;
            viewModel.UpdateProgressAction = this.UpdateProgress;
            // Setting the DataContext connects the Text bindings of both text boxes to the view
            // model's FilePath and TargetFilePath.
            this.DataContext = viewModel;

            // Init validation rules
            this.fileValidationRule = new FilepathValidationRule(this.SourcePathTextBox, System.Windows.Controls.TextBox.TextProperty);
            // Both rules reject an empty box and accept absolute paths; the two instances are set
            // up identically here and differ only in the text box they watch.
            fileValidationRule.IsEmptyAllowed = false;
            fileValidationRule.IsAbsolutePathAllowed = true;
            this.outputValidationRule = new FilepathValidationRule(this.TargetPathTextBox, System.Windows.Controls.TextBox.TextProperty);
            outputValidationRule.IsEmptyAllowed = false;
            outputValidationRule.IsAbsolutePathAllowed = true;

            // Insert the input file path from the command line if given
            if (!string.IsNullOrWhiteSpace(CommandLineOptions.GetInstance().GetInputFilePath()))
            {
                // Only a non-blank command-line path replaces the source path, so a missing or
                // empty argument leaves FilePath unchanged.
                viewModel.FilePath = CommandLineOptions.GetInstance().GetInputFilePath();
            }

            // Subscribed last, after the view model is fully set up.
            viewModel.RunningBooleanState.StateChanged += this.RunningState_StateChanged;
        }

        private void RunningState_StateChanged(GardeNo.States.IBooleanState state)
        {
            // Only the change to the off state is handled; turning the state on does nothing here.
            if (!state.IsEnabled())
            {
                // The taskbar indicator is reset to no progress, while the progress bar and status
                // label in the window keep their last values.
                TaskbarProgressHelper.ShowTaskbarProgress(this, 0d, ProgressState.NoProgress);
            }
        }

        // ==================
        // Utilty methods
        // ==================

        /// <summary>
        /// Checks if the GUI has no validation errors and dispays an error message if it has.
        /// </summary>
        /// <param name="showMessage">
        /// <c>true</c> if an error message should be displayed.
        /// </param>
        /// <returns>
        /// <c>true</c> if the GUI has no validation error.
        /// </returns>
        /// <seealso cref="DependencyObjectExtension.HasValidationErrors(DependencyObject, bool)" />
        public bool ValidateInput(bool showMessage)
        {
            // Errors are checked on the window itself rather than on single text boxes, so an
            // invalid value in either path box blocks the action.
            bool hasErrors = this.HasValidationErrors(true);

            if (hasErrors && showMessage)
            {
                // The message appears only when there are errors and the caller asked for it; the
                // return value is the same either way.
                MessageBoxHelper.ShowErrorMessage(ErrorResources.GetErrorText07());
            }

            // Inverted so that true means the input may be used; both click handlers return early
            // on false.
            return !hasErrors;
        }

        /// <summary>
        /// Displays an error message.
        /// </summary>
        /// <param name="ex">
        /// The exception which describes the kind of error.
        /// </param>
        private void ShowErrorMessage(Exception ex)
        {
            // Serves as the view model's ShowErrorAction and passes along the same message
            // resource manager that UpdateProgress uses for status texts.
            MessageBoxHelper.ShowErrorMessage(ex, MessageResources.GetResourceManager(), false);
        }

        /// <summary>
        /// The prefix follows the view model's RebuildMode, so one task ID leads to either a
        /// rebuild or a shred status text.
        /// </summary>
        private string ProgressResourcePrefix
        {
            get
            {
                if (viewModel.RebuildMode.IsEnabled())
                {
                    return "progress_rebuilding_status_";
                }
                else
                {
                    return "progress_shredding_status_";
                }
            }
        }

        /// <summary>
        /// progressPercent is a fraction from 0 to 1, as the scaling below and the progress bar's
        /// Maximum of 1000 show.
        /// </summary>
        private void UpdateProgress(double progressPercent, IProgressMonitorTask task, IProgressMonitor monitor)
        {
            // Maps the fraction onto the bar's 0 to 1000 range, for example 0.25 becomes 250.
            ProgressBar.Value = progressPercent * 1000d;
            // The taskbar gets the unscaled fraction, not the scaled bar value.
            TaskbarProgressHelper.ShowTaskbarProgress(this, progressPercent, ProgressState.Normal);

            // A null task still updates both progress displays; only the status text is skipped.
            if (task != null)
            {
                // The key is the prefix plus the task ID, for example "progress_shredding_status_"
                // followed by the ID when not in rebuild mode.
                string monitoringMessage = MessageResources.GetResourceManager().GetString(this.ProgressResourcePrefix + task.ID);
                // GetString returns null for a missing key, and the label then keeps its previous
                // text instead of being cleared.
                if (monitoringMessage != null)
                {
                    // The task fills in the resource text through FormatMessage before it is
                    // shown.
                    monitoringMessage = task.FormatMessage(monitoringMessage);
                    this.StatusLabel.Content = monitoringMessage;
                }
            }
        }

        // ====================================
        // Logic flow (button and menu clicks).
        // ====================================

        /// <summary>
        /// Handles the Click event of the Cancel and Exit buttons.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void ButtonCancelClick(object sender, RoutedEventArgs e)
        {
            // Cancel and Exit both end up here; with no operation running, the window closes at
            // once without a question.
            if (viewModel.RunningBooleanState.IsEnabled())
            {
                // Answering Cancel keeps the operation running and the window open; any other
                // answer goes on to cancel and close.
                if (MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.QuestionQuestionCancel, null, MessageResources.GetMessageText04(), MessageResources.GetMessageText05()) == MessageBoxButton.Cancel)
                {
                    // Cancelled
                    return;
                }

                // Cancellation is requested before the window closes.
                viewModel.CancelOperation();
            }

            this.Close();
        }

        /// <summary>
        /// Handles the Click event of the browse file button.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void ButtonBrowseFileClick(object sender, RoutedEventArgs e)
        {
            // With no current source path both arguments are null and the dialog opens with its
            // defaults; otherwise it starts in the file's parent folder with the file name filled
            // in.
            string newFile = this.ShowOpenFileDialog(viewModel.FilePath == null ? null : PathUtilities.GetParentPath(viewModel.FilePath, false), viewModel.FilePath == null ? null : PathUtilities.GetFileName(viewModel.FilePath, true));

            // A cancelled dialog returns null, so the current path is kept.
            if (!string.IsNullOrWhiteSpace(newFile))
            {
                viewModel.FilePath = newFile;
            }
        }

        /// <summary>
        /// Handles the Click event of the browse output file button.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void ButtonBrowseOutputFileClick(object sender, RoutedEventArgs e)
        {
            // Works like the source browse handler, but for the target path and with a save
            // dialog.
            string newFile = this.ShowSaveFileDialog(viewModel.TargetFilePath == null ? null : PathUtilities.GetParentPath(viewModel.TargetFilePath, false), viewModel.TargetFilePath == null ? null : PathUtilities.GetFileName(viewModel.TargetFilePath, true));

            if (!string.IsNullOrWhiteSpace(newFile))
            {
                viewModel.TargetFilePath = newFile;
            }
        }

        /// <summary>
        /// Shows a file dialog to open a file.
        /// </summary>
        /// <param name="path">
        /// The path to the file to be selected.
        /// </param>
        /// <param name="fileName">
        /// The name of the file to be selected as starting point.
        /// </param>
        /// <returns>
        /// <c>null</c> if the dialog has been cancelled by the user, i.e. no file was selected,
        /// otherwise the path of the selected file.
        /// </returns>
        private string ShowOpenFileDialog(string path, string fileName)
        {
            bool? result;

            // Configure open file dialog box
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Set initial directory if possible
            if (!string.IsNullOrEmpty(path) && GardeNo.HardlinkBackup.Engine.IO.FileSystem.Instance.DirectoryExists(path))
            {
                // The initial folder is used only if it still exists, so a deleted folder is never
                // passed to the dialog.
                openFileDialog.InitialDirectory = path;
            }
            // Set initial file if possible
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                openFileDialog.FileName = fileName;
            }
            // Set dialog file filter
            openFileDialog.Filter = MessageResources.GetMessageText03();

            // Show open file dialog box
            result = openFileDialog.ShowDialog(this.GetParentWindow());

            // Process open file dialog box result
            if (result == true)
            {
                // FileName holds the full path the user chose.
                return openFileDialog.FileName;
            }
            else
            {
                // Return null if out file was not selected
                return null;
            }
        }

        /// <summary>
        /// Shows a file dialog to save a file.
        /// </summary>
        /// <param name="path">
        /// The path to the file to be selected.
        /// </param>
        /// <param name="fileName">
        /// The name of the file to be selected as starting point.
        /// </param>
        /// <returns>
        /// <c>null</c> if the dialog has been cancelled by the user, i.e. no file was selected,
        /// otherwise the path of the selected file.
        /// </returns>
        private string ShowSaveFileDialog(string path, string fileName)
        {
            bool? result;

            // Configure save file dialog box
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            if (!string.IsNullOrEmpty(path) && GardeNo.HardlinkBackup.Engine.IO.FileSystem.Instance.DirectoryExists(path))
            {
                // Select specified directory
                saveFileDialog.InitialDirectory = path;
            }
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // Prefill file name
                saveFileDialog.FileName = fileName;
            }
            saveFileDialog.Filter = MessageResources.GetMessageText03();
            // The dialog itself never asks about replacing an existing file; that question comes
            // from ButtonStartClick and ButtonShredClick after validation.
            saveFileDialog.OverwritePrompt = false;

            // Show open file dialog box
            result = saveFileDialog.ShowDialog(this.GetParentWindow());

            // Process open file dialog box result
            if (result == true)
            {
                return saveFileDialog.FileName;
            }
            else
            {
                // Return null if out file was not selected
                return null;
            }
        }

        /// <summary>
        /// Handles the Click event of the start button.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void ButtonStartClick(object sender, RoutedEventArgs e)
        {
            // Check GUI validations
            if (!this.ValidateInput(true))
            {
                return;
            }

            // Ask to confirm overwriting of existing file, as the shred path does
            if (GardeNo.HardlinkBackup.Engine.IO.FileSystem.Instance.FileExists(viewModel.TargetFilePath) && MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.QuestionQuestionCancel, null, string.Format(MessageResources.GetMessageText06(), viewModel.TargetFilePath), MessageResources.GetMessageText07()) == MessageBoxButton.Cancel)
            {
                // Cancelled
                return;
            }

            viewModel.StartRebuild(viewModel.FilePath, viewModel.TargetFilePath);
        }

        /// <summary>
        /// Handles the Click event of the shredding button.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void ButtonShredClick(object sender, RoutedEventArgs e)
        {
            // Check GUI validations
            if (!this.ValidateInput(true))
            {
                return;
            }
            
            // Ask to confirm overwriting of existing file
            if (GardeNo.HardlinkBackup.Engine.IO.FileSystem.Instance.FileExists(viewModel.TargetFilePath) && MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.QuestionQuestionCancel, null, string.Format(MessageResources.GetMessageText06(), viewModel.TargetFilePath), MessageResources.GetMessageText07()) == MessageBoxButton.Cancel)
            {
                // Cancelled
                return;
            }

            // Reached only when the target file does not exist or the user agreed to replace it.
            viewModel.StartShred(viewModel.FilePath, viewModel.TargetFilePath);
        }
    }
}
