/*
 * Shows backup definitions in two lists, one for recently used ones sorted by name and one for
 * scheduled ones sorted by next run, both filtered views over one shared observable collection.
 * Initialize must run before Show: it stores the page controller, hooks the backup controller's
 * file and backup events and builds both views. Show starts a background timer whose ticks call
 * the refresher, which was given the shared collection and RefereshViews as its callback; Hide and
 * Close stop the timer. Controller events funnel into AddBackupDefinition, and the item buttons
 * open, start or remove definitions through dialogs and RemoveBackupDefinition.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using GardeNo.HardlinkBackup.Engine;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.HardlinkBackup.UI.Presentation.Controls;
using GardeNo.HardlinkBackup.UI.Properties;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Threading;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    public partial class HomePage : UserControl, IPage
    {
        #region Members & Constructor

        /// <summary>
        /// The name of this page
        /// </summary>
        public static readonly string NAME = typeof(HomePage).Name;

        /// <summary>
        /// Internal <see cref="ListCollectionView"/> of the last executed <see cref="definitionModels"/>
        /// </summary>
        private ListCollectionView lastExecutedView = null;

        /// <summary>
        /// Internal <see cref="ListCollectionView"/> to sort <see cref="definitionModels"/> by scheduled time
        /// </summary>
        private ListCollectionView scheduledView = null;

        /// <summary>
        /// Backupdefinitions that are showed in sheduled/last executed list
        /// </summary>
        private readonly ObservableCollection<BackupDefinitionModel> definitionModels = new ObservableCollection<BackupDefinitionModel>();

        /// <summary>
        /// Used to refresh the view
        /// </summary>
        private readonly BackupListRefresher homePageRefresher;

        /// <summary>
        /// Timer to trigger refreshs in a background thread
        /// </summary>
        private readonly SingleThreadTimer refreshTimer = new SingleThreadTimer(Settings.Default.HomePageRefreshTime, isExcludeTickInterval: true);

        /// <summary>
        /// The <see cref="IPageController"/>
        /// </summary>
        private IPageController PageController { get; set; }

        /// <inheritdoc />
        public string PageName
        {
            get
            {
                return NAME;
            }
        }

        public HomePage()
        {
            InitializeComponent();
            // Captions are assigned here, after InitializeComponent, because the named controls
            // only exist once the XAML has been loaded.
            NewButton.Content = GlobalStrings.NewButtonContent();
            OpenButton.Content = GlobalStrings.OpenButtonContent();
            CloseButton.Content = GlobalStrings.CloseButtonContent();
            LastBackupDefinitionsLabel.Content = HomePageStrings.LastBackupDefinitionsLabelContent();
            PlannedBackupDefinitionLabel.Content = HomePageStrings.PlannedBackupDefinitionLabelContent();

            // RefereshViews uses the views created in Initialize, so the refresher must not call
            // back before Initialize has run; the timer only starts in Show, which keeps that
            // order.
            homePageRefresher = new BackupListRefresher(definitionModels, RefereshViews);
            // The tick handler runs on the timer's thread, so anything it touches on the UI must
            // be marshalled by the refresher.
            refreshTimer.Tick += RefreshBackupDefinitionModelsTimer;
        }
        #endregion

        #region Methods

        /// <inheritdoc />
        public void Initialize(IPageController controller)
        {
            // Show and every button handler read PageController, so they fail if Initialize was
            // never called.
            PageController = controller;
            IBackupController backupController = controller.GetService<IBackupController>();

            // Loading a file and starting or finishing a backup all lead to the same path: the
            // definition is added or refreshed in the lists.
            backupController.AddBackupFileLoadedHandler(new Action<string>(EnsureCurrentBackupIsUpToDate));
            // A saved or renamed definition is added under its new name only; an entry for the old
            // name is not removed here.
            backupController.AddBackupFileCreatedHandler(new Action<string, string>(CurrentBackupSaved));
            backupController.AddBackupStartedHandler(new Action<string>(EnsureCurrentBackupIsUpToDate));
            backupController.AddBackupFinishedHandler(new Action<string>(EnsureCurrentBackupIsUpToDate));

            lastExecutedView = new ListCollectionView(definitionModels);
            lastExecutedView.CustomSort = new BackupDefinitionNameComparer();
            // An item is hidden only when it is scheduled and has not yet been executed, unless it
            // is running right now. For example, scheduled but never run gives hidden; scheduled
            // and run gives shown in both lists; not scheduled gives shown here only.
            lastExecutedView.Filter = e => !(((BackupDefinitionModel)e).IsNextExecuted && !((BackupDefinitionModel)e).IsLastExecuted) || ((BackupDefinitionModel)e).IsExecuting;

            scheduledView = new ListCollectionView(definitionModels);
            scheduledView.CustomSort = new NextExecutionComparer();
            // Only scheduled definitions appear, ordered by NextExecutionComparer rather than by
            // name.
            scheduledView.Filter = e => ((BackupDefinitionModel)e).IsNextExecuted;

            // The list boxes bind to the views, not to the collection, so they show the filtered
            // and sorted order.
            LastBackupDefinitionListBox.ItemsSource = lastExecutedView;
            PlannedBackupDefinitionListBox.ItemsSource = scheduledView;
        }

        /// <summary>
        /// Refreshes the backup definition models, called by the refresh timer
        /// </summary>
        public void RefreshBackupDefinitionModelsTimer(SingleThreadTimer timer)
        {
            Logger.Log(LogLevel.Trace, "Start RefreshBackupDefinitionModelsTimer");

            // The timing scope is disposed when the using block ends, so the elapsed time is
            // logged even if the refresh throws.
            using (Logger.LogTiming("Finished RefreshBackupDefinitionModelsTimer in {TIME}"))
            {
                homePageRefresher.RefreshBackupList();
            }
        }

        /// <summary>
        /// Refereshed the view
        /// </summary>
        private void RefereshViews()
        {
            // A ListCollectionView does not re-run its filter or sort when a model's properties
            // change, so both views are refreshed explicitly after each update.
            lastExecutedView.Refresh();
            scheduledView.Refresh();
        }
        /// <summary>
        /// Gets the <see cref="BackupDefinitionModel"/> for the backup definition at <paramref name="fileName"/>
        /// </summary>
        /// <param name="fileName">The path to get the <see cref="BackupDefinitionModel"/> for</param>
        private BackupDefinitionModel GetBackupDefinitionModel(string fileName)
        {
            string finalBackupDefinition = fileName;
            // A null path returns null at once, without switching threads.
            if (finalBackupDefinition == null)
            {
                return null;
            }

            // Off the UI thread, the method calls itself synchronously through the dispatcher at
            // Background priority, so the caller blocks until the UI thread has done the lookup.
            // The collection is therefore only read on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                return (BackupDefinitionModel)Dispatcher.Invoke((Func<string, BackupDefinitionModel>)GetBackupDefinitionModel, DispatcherPriority.Background, finalBackupDefinition);
            }

            // The match is an exact, case-sensitive string comparison on the full path, and the
            // first matching model wins; -1 means no match and leads to null.
            int index = definitionModels.FindIndex(e => e.BackupDefinition.FileName != null && e.BackupDefinition.FileName.Equals(finalBackupDefinition), 0);

            if (index >= 0)
            {
                return definitionModels[index];
            }

            return null;
        }

        /// <summary>
        /// Called after the current backup definition was saved.
        /// </summary>
        private void CurrentBackupSaved(string oldFileName, string fileName)
        {
            // Only the new file name matters for the lists; the old one is ignored.
            EnsureCurrentBackupIsUpToDate(fileName);
        }

        private void EnsureCurrentBackupIsUpToDate(string filename)
        {
            // Events without a file name, such as an unsaved definition, add nothing.
            if (filename == null)
            {
                return;
            }

            AddBackupDefinition(filename);
        }

        /// <inheritdoc />
        public void Show(params object[] parameters)
        {
            PageController.GetService<ITitleService>().UpdateTitle(HomePageStrings.WindowTitle(), PageName);
 
            // fireImmediately fills the lists right away instead of after the first refresh
            // interval.
            refreshTimer.Start(fireImmediately: true);
        }

        /// <inheritdoc />
        public bool ValidatePage(bool allowUserInteraction)
        {
            // The page has no input to validate, so navigating away or closing is never blocked.
            return true;
        }

        /// <inheritdoc />
        public bool RequestHide(string nextPageToShow)
        {
            return true;
        }

        /// <inheritdoc />
        public void Hide()
        {
            // Nothing refreshes while the page is hidden; Show restarts the timer.
            refreshTimer.Stop();
        }

        /// <inheritdoc />
        public bool RequestClose()
        {
            return true;
        }

        /// <inheritdoc />
        public void Close()
        {
            // Clearing the collection empties both views; the saved list of recent paths in the
            // settings is kept.
            refreshTimer.Stop();
            //Remove all
            definitionModels.Clear();
        }

        public void AddBackupDefinition(string backupDefinitionPath)
        {
            if (backupDefinitionPath == null)
            {
                return;
            }

            // On the UI thread the method starts itself again on a sub-thread and returns at once,
            // so the blocking service calls below never freeze the UI. Callers get no result and
            // do not wait for completion.
            if (Dispatcher.CheckAccess())
            {
                Thread.CurrentThread.StartSubThread(AddBackupDefinition, backupDefinitionPath);
                return;
            }

            bool containPath = false;

            // The settings collection is created lazily the first time a path is recorded.
            if (GardeNo.HardlinkBackup.UI.Properties.Settings.Default.LastBackupDefinitions == null)
            {
                GardeNo.HardlinkBackup.UI.Properties.Settings.Default.LastBackupDefinitions = new System.Collections.Specialized.StringCollection();
            }

            // The check and the add happen under one lock, so two threads adding the same path
            // cannot both append it.
            lock (GardeNo.HardlinkBackup.UI.Properties.Settings.Default.LastBackupDefinitions)
            {
                foreach (var item in GardeNo.HardlinkBackup.UI.Properties.Settings.Default.LastBackupDefinitions)
                {
                    if (item.Equals(backupDefinitionPath))
                    {
                        containPath = true;
                    }
                }
                // Settings are only written when the path is new, so repeated events for the same
                // file do not save again.
                if (!containPath)
                {
                    GardeNo.HardlinkBackup.UI.Properties.Settings.Default.LastBackupDefinitions.Add(backupDefinitionPath);
                    GardeNo.HardlinkBackup.UI.Properties.Settings.Default.Save();
                }
            }

            // The next run time and any current backup session for this path are fetched from the
            // services and handed to the refresher together, which updates the matching model.
            DateTime nextExecutionTime = ClientServiceAccessor.SchedulingService.GetNextExecutionTime(backupDefinitionPath);
            SessionInfoTO executingSession = ClientServiceAccessor.SessionManagementService.GetSessionInfo(TypeName.Create<IBackupSession>(), backupDefinitionPath);
            homePageRefresher.UpdateBackupDefinition(backupDefinitionPath, nextExecutionTime, executingSession);
        }

        /// <summary>
        /// removeLastOrScheduling is true when removing from the recent list and false when
        /// unscheduling; saveSettings can be false so a caller can save once after several
        /// removals.
        /// </summary>
        public void RemoveBackupDefinition(string backupDefinitionPath, bool removeLastOrScheduling, bool removeFile, bool saveSettings = true)
        {
            ArgumentChecker.CheckNotNull(backupDefinitionPath, "backupDefinitionPath");

            bool listContains = false;
            bool fileScheduled = false;
            // Every model with this path is removed. The i-- after RemoveAt keeps the element that
            // shifted into slot i from being skipped: with [A, B, B], removing at 1 gives [A, B],
            // and the loop checks index 1 again.
            for (int i = 0; i < definitionModels.Count; i++)
            {
                if (definitionModels[i].BackupDefinition.FileName.Equals(backupDefinitionPath))
                {
                    // When several models match, the flag from the last one removed wins.
                    fileScheduled = definitionModels[i].BackupDefinition.Scheduling.IsScheduled;
                    definitionModels.RemoveAt(i);
                    i--;
                    listContains = true;
                }
            }
            // If no model matched, settings, scheduler and file are all left untouched.
            if (listContains)
            {
                if (removeLastOrScheduling)
                {
                    lock (GardeNo.HardlinkBackup.UI.Properties.Settings.Default.LastBackupDefinitions)
                    {
                        if (GardeNo.HardlinkBackup.UI.Properties.Settings.Default.LastBackupDefinitions != null)
                        {
                            GardeNo.HardlinkBackup.UI.Properties.Settings.Default.LastBackupDefinitions.Remove(backupDefinitionPath);
                            if (saveSettings)
                            {
                                GardeNo.HardlinkBackup.UI.Properties.Settings.Default.Save();
                            }
                        }
                    }
                }

                //if BackupDefinition was scheduled, or we must remove from scheduling, remove from scheduler
                if (fileScheduled || !removeLastOrScheduling)
                {
                    ClientServiceAccessor.SchedulingService.RemoveFromScheduler(backupDefinitionPath);
                }
                if (removeFile)
                {
                    try
                    {
                        // The file is deleted last, after the list, settings and scheduler entries
                        // are already gone.
                        FileSystem.Instance.DeleteFile(backupDefinitionPath, null);

                    }
                    catch (Exception ex)
                    {
                        // A failed delete is shown to the user and not rethrown, so the earlier
                        // removals stay in effect.
                        MessageBoxHelper.ShowErrorMessage(ex, GlobalStrings.GetResourceManager(), false);
                    }
                }
            }
        }
        #endregion

        #region Events
        private void BackupDefinitionControlLastDelete(object sender, RoutedEventArgs e)
        {
            // Each item control's DataContext is its model, which is how the handler finds the
            // definition that was clicked.
            BackupDefinitionModel model = (BackupDefinitionModel)((BackupDefinitionControl)sender).DataContext;
            MessageBoxWindow dialog;
            // An offline file cannot be deleted, so only removing it from the list is offered;
            // online definitions also get the delete-file choice.
            if (model.Status == BackupDefinitionStatus.Offline)
            {
                //BackupDefinition is offline, only remove from list
                dialog = MessageBoxHelper.BuildMessageBoxWindow(MessageBoxType.Question,
                                                                                       null,
                                                                           HomePageStrings.DeleteQuestionMessage2(),
                                                                                       null,
                                                                                       -1,
                                                                           model.NiceFileName,
                                                                           model.BackupDefinition.FileName);

                dialog.AddButton(HomePageStrings.DeleteQuestionActionRemove(), null, MessageBoxButton.Delete);
                dialog.AddDefaultMessageButtons(MessageBoxButton.Cancel);
            }
            else
            {
                dialog = MessageBoxHelper.BuildMessageBoxWindow(MessageBoxType.Question,
                                                                              null,
                                                                           HomePageStrings.DeleteQuestionMessage1(),
                                                                              null,
                                                                              -1,
                                                                           model.NiceFileName,
                                                                           model.BackupDefinition.FileName);

                dialog.AddButton(HomePageStrings.DeleteQuestionActionRemove(), null, MessageBoxButton.Delete);
                dialog.AddButton(HomePageStrings.DeleteQuestionActionDelete(), null, MessageBoxButton.DeleteFile);
                dialog.AddDefaultMessageButtons(MessageBoxButton.Cancel);
            }

            dialog.ShowDialog();

            // Cancel or closing the dialog leaves everything as it is.
            if ((MessageBoxButton)dialog.Result == MessageBoxButton.DeleteFile || (MessageBoxButton)dialog.Result == MessageBoxButton.Delete)
            {
                //Only from last executed
                RemoveBackupDefinition(model.BackupDefinition.FileName, true, (MessageBoxButton)dialog.Result == MessageBoxButton.DeleteFile);
            }
        }

        private void BackupDefinitionControlScheduledDelete(object sender, RoutedEventArgs e)
        {
            BackupDefinitionModel model = (BackupDefinitionModel)((BackupDefinitionControl)sender).DataContext;
            MessageBoxWindow dialog;
            // Same dialog flow as the recent-list handler, but the Delete button is labelled as
            // unschedule.
            if (model.Status == BackupDefinitionStatus.Offline)
            {
                //BackupDefinition is offline, only remove from list
                dialog = MessageBoxHelper.BuildMessageBoxWindow(MessageBoxType.Question,
                                                                                       null,
                                                                           HomePageStrings.DeleteQuestionMessage4(),
                                                                                       null,
                                                                                       -1,
                                                                           model.NiceFileName,
                                                                           model.BackupDefinition.FileName);

                dialog.AddButton(HomePageStrings.DeleteQuestionActionUnschedule(), null, MessageBoxButton.Delete);
                dialog.AddDefaultMessageButtons(MessageBoxButton.Cancel);
            }
            else
            {
                dialog = MessageBoxHelper.BuildMessageBoxWindow(MessageBoxType.Question,
                                                                              null,
                                                                           HomePageStrings.DeleteQuestionMessage3(),
                                                                              null,
                                                                              -1,
                                                                           model.NiceFileName,
                                                                           model.BackupDefinition.FileName);

                dialog.AddButton(HomePageStrings.DeleteQuestionActionUnschedule(), null, MessageBoxButton.Delete);
                dialog.AddButton(HomePageStrings.DeleteQuestionActionDelete(), null, MessageBoxButton.DeleteFile);
                dialog.AddDefaultMessageButtons(MessageBoxButton.Cancel);
            }

            dialog.ShowDialog();

            if ((MessageBoxButton)dialog.Result == MessageBoxButton.DeleteFile || (MessageBoxButton)dialog.Result == MessageBoxButton.Delete)
            {
                //Only from scheduled
                RemoveBackupDefinition(model.BackupDefinition.FileName, false, (MessageBoxButton)dialog.Result == MessageBoxButton.DeleteFile);
            }
        }

        /// <summary>
        /// Opens the <see cref="BackupDefinition"/> file (if online) in the <see cref="IBackupController"/>
        /// </summary>
        private void BackupDefinitionControlOpen(object sender, RoutedEventArgs e)
        {
            BackupDefinitionModel model = (BackupDefinitionModel)((BackupDefinitionControl)sender).DataContext;

            // Offline definitions cannot be opened, so an error is shown and nothing else happens.
            if (model.Status == BackupDefinitionStatus.Offline)
            {
                MessageBoxHelper.ShowErrorMessage(string.Format(HomePageStrings.CannotOpenOfflineFileError(), model.NiceFileName));
                return;
            }

            IBackupController backupController = PageController.GetService<IBackupController>();

            // If the definition is already the controller's current file, its page is shown again
            // instead of opening it a second time.
            if (backupController.FileName != null && model.BackupDefinition.FileName != null && backupController.FileName.Equals(model.BackupDefinition.FileName))
            {
                backupController.ShowCurrentBackupPage();
                return;
            }

            // The execution state is refreshed first, so IsExecuting and SessionInfo are current
            // when the next branch is chosen.
            homePageRefresher.RefreshExecutionState(model);

            // A running backup is joined through its session instead of opening the file again.
            if (model.IsExecuting)
            {
                backupController.ConnectSession(model.SessionInfo);
            }
            else
            {
                backupController.OpenBackupFile(model.BackupRunDefinition.BackupDefinition.FileName);
            }
        }

        private void BackupDefinitionControlStart(object sender, RoutedEventArgs e)
        {
            BackupDefinitionModel model = (BackupDefinitionModel)((BackupDefinitionControl)sender).DataContext;
            // Unlike opening, starting does not check for offline status; the path goes straight
            // to the controller to open and execute.
            PageController.GetService<IBackupController>().OpenBackupFileAndExecuteBackup(model.BackupRunDefinition.BackupDefinition.FileName);
        }
        #endregion
    }
}
