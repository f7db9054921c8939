/*
 * A WPF page that edits one source directory of a backup definition. The page binds to a
 * SourceDirectoryDialogCore and gives it folder and file picker callbacks. After Initialize
 * registers the page as the IDirectoryView service, other code calls LoadAndShowNewDirectory or
 * LoadAndShowExisting. These open the core, show the page and set the window title. Save validates
 * the bound text boxes, lets the core save, and returns to the previous page. Cancel returns
 * without saving.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Utilities;
using GardeNo.UI.ValidationRules;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using Microsoft.Win32;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    public partial class SourceDirectoryPage : UserControl, IDirectoryView, IPage
    {

        /// <summary>
        /// The type name doubles as PageName, which identifies this page to the page controller and
        /// the title service.
        /// </summary>
        public static readonly string NAME = typeof (SourceDirectoryPage).Name;

        /// <summary>
        /// Holds the edited state and serves as DataContext; the page only adds UI callbacks and
        /// validation around it.
        /// </summary>
        private readonly SourceDirectoryDialogCore dialogCore = new SourceDirectoryDialogCore();
        private readonly FilepathValidationRule filepathValidationRule;
        private readonly FilepathValidationRule filenameValidationRule;

        public SourceDirectoryPage()
        {
            InitializeComponent();
            // The core calls these delegates to show native pickers; each returns null when the
            // user cancels.
            dialogCore.ChooseFolderFunction = ChooseDirectory;
            dialogCore.ChooseFileFunction = ChooseFile;
            DataContext = dialogCore;
            // Separate ListCollectionView instances give each list view its own view of the core's
            // collections, not the shared default view.
            var directoryFilters = new System.Windows.Data.ListCollectionView(dialogCore.DirectoryFilters);
            DirectoryFiltersListView.ItemsSource = directoryFilters;
            var fileFilters = new System.Windows.Data.ListCollectionView(dialogCore.FileFilters);
            FileFiltersListView.ItemsSource = fileFilters;

            // Both text boxes must be non-empty; the name must also be relative and at most 10
            // path levels deep.
            filepathValidationRule = new FilepathValidationRule(DirectoryTextBox, TextBox.TextProperty)
                                         {IsEmptyAllowed = false};
            filenameValidationRule = new FilepathValidationRule(NameTextBox, TextBox.TextProperty)
                                         {IsEmptyAllowed = false, IsAbsolutePathAllowed = false, MaxPathDepth = 10};
        }

        private IPageController PageController { get; set; }

        public string PageName
        {
            get { return NAME; }
        }

        /// <summary>
        /// Must run before LoadAndShow, which uses PageController and the title service it
        /// provides.
        /// </summary>
        public void Initialize(IPageController controller)
        {
            PageController = controller;
            //register a service from this page
            controller.RegisterService<IDirectoryView>(this);
            dialogCore.ServiceLocator = controller;
        }

        public void Show(params object[] parameters)
        {
        }

        public void LoadAndShowNewDirectory(SourceDirectoryTO sourceDirectory, bool isSingleMirror,
                                            Action<SourceDirectoryTO, bool> sourceUpdatedAction)
        {
            LoadAndShow(sourceDirectory, true, isSingleMirror, sourceUpdatedAction);
        }

        public void LoadAndShowExisting(SourceDirectoryTO sourceDirectory, bool isSingleMirror,
                                        Action<SourceDirectoryTO, bool> sourceUpdatedAction,
                                        IEnumerable<string> validNames = null)
        {
            LoadAndShow(sourceDirectory, false, isSingleMirror, sourceUpdatedAction, validNames);
        }

        /// <summary>
        /// newDir is true only when called from LoadAndShowNewDirectory; allowSingleRoot carries
        /// the caller's isSingleMirror flag.
        /// </summary>
        private void LoadAndShow(SourceDirectoryTO sourceDirectory, bool newDir, bool allowSingleRoot,
                                 Action<SourceDirectoryTO, bool> sourceUpdatedAction,
                                 IEnumerable<string> validNames = null)
        {
            dialogCore.Open(sourceDirectory, newDir, allowSingleRoot, sourceUpdatedAction, validNames);

            this.UpdateBindingSource(true);

            PageController.ShowPage(PageName);

            // Title rule: a single-root directory with a path shows the path; otherwise the name
            // is shown, or a generic new-directory title when the name is null, empty or
            // whitespace such as "  ".
            if (dialogCore.IsSingleRootDirectory && !string.IsNullOrEmpty(dialogCore.SourceDirectory.Path))
            {
                PageController.GetService<ITitleService>().UpdateTitle(dialogCore.SourceDirectory.Path, PageName);
            }
            else if (string.IsNullOrWhiteSpace(dialogCore.SourceDirectory.Name))
            {
                var title = SourceDirectoryPageResources.NewSourceDirectoryTitle();
                PageController.GetService<ITitleService>().UpdateTitle(title, PageName);
            }
            else
            {
                PageController.GetService<ITitleService>().UpdateTitle(dialogCore.SourceDirectory.Name, PageName);
            }
        }

        /// <summary>
        /// Returns true when the page has no validation errors; the error box appears only if
        /// allowUserInteraction is set.
        /// </summary>
        public bool ValidatePage(bool allowUserInteraction)
        {
            var hasValidationErrors = this.HasValidationErrors(true);

            if (hasValidationErrors && allowUserInteraction)
            {
                MessageBoxHelper.ShowErrorMessage(GlobalStrings.ErrorValidation());
            }

            return !hasValidationErrors;
        }

        /// <summary>
        /// Nothing on this page blocks hiding or closing, so these requests always succeed and
        /// Hide/Close do nothing.
        /// </summary>
        public bool RequestHide(string nextPageToShow)
        {
            return true;
        }

        public void Hide()
        {}

        public bool RequestClose()
        {
            return true;
        }

        public void Close()
        {}

        private string ChooseDirectory(string currentDir)
        {
            var dlg = new FolderBrowserDialog();
            dlg.SelectedPath = currentDir;
            dlg.ShowNewFolderButton = false;
            // The new-folder button is hidden, so only folders that already exist can be picked;
            // any result other than true yields null.
            bool? result = dlg.ShowDialog(this.GetParentWindow());

            if (result == true)
            {
                return dlg.SelectedPath;
            }
            return null;
        }

        private string ChooseFile(string currentPath, string filename)
        {
            var openFileDialog = new OpenFileDialog();
            // The initial directory is set only when it exists on disk; a blank filename leaves
            // the dialog's default name.
            if (!string.IsNullOrEmpty(currentPath) && FileSystem.Instance.DirectoryExists(currentPath))
            {
                openFileDialog.InitialDirectory = currentPath;
            }
            if (!string.IsNullOrWhiteSpace(filename))
            {
                openFileDialog.FileName = filename;
            }
            openFileDialog.Filter = GlobalStrings.AllFilesFilter();
            var result = openFileDialog.ShowDialog(this.GetParentWindow());
            if (result == true)
            {
                return openFileDialog.FileName;
            }
            return null;
        }

        private void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            // Invalid input keeps the page open so the user can correct it; the core's Save never
            // runs on invalid data.
            if (!ValidatePage(allowUserInteraction: true))
            {
                return;
            }

            dialogCore.Save();

            PageController.ShowLastPage();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            PageController.ShowLastPage();
        }

        /// <summary>
        /// The picker starts at EffectivePath. On confirm, Path is replaced. Unless only valid
        /// names may be shown, Name is also derived from the last path segment, with : * ? &lt;
        /// &gt; / | removed, so a segment "Data?" becomes "Data".
        /// </summary>
        private void DirectoryChooseButtonClick(object sender, RoutedEventArgs e)
        {
            var dlg = new FolderBrowserDialog
                          {
                              SelectedPath = dialogCore.SourceDirectory.EffectivePath,
                              ShowNewFolderButton = false
                          };
            bool? result = dlg.ShowDialog(this.GetParentWindow());

            if (result == true)
            {
                dialogCore.SourceDirectory.Path = dlg.SelectedPath;
                if (!dialogCore.ShowOnlyValidNames)
                {
                    dialogCore.SourceDirectory.Name = PathUtilities.GetLastPathSegment(dlg.SelectedPath).FilterOut(@":*?<>/|");
                }
            }
        }
    }
}
