/*
 * Hosts the backup application's pages in a tab control and routes menu commands, title changes
 * and progress reports between those pages and the window chrome. The constructor creates a
 * PageController, registers the window with it as application shell and title service, and binds
 * routed commands. Those command handlers fetch the backup controller from the page controller and
 * forward to it. The CanExecute rules depend on the backup state, and they are re-queried on every
 * page switch. Pages report titles and progress through ITitleService, and these are mirrored into
 * the window title, tab headers, taskbar and tray icon. Closing asks the close state, the backup
 * controller and the page controller in turn. Five seconds after loading, queued registry messages
 * are shown.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using GardeNo.Logging;
using GardeNo.States;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Resources;
using GardeNo.UI.Utilities;
using GardeNo.UI.Utilities.Help;
using GardeNo.Update;
using GardeNo.Utilities;
using GardeNo.Win32;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>
    /// The main window of the hardlink backup and all page management.
    /// </summary>
    public partial class HardlinkBackupWindow : IApplicationShell, ITitleService
    {
        /// <summary>
        /// Central page registry and service locator. Every handler fetches IBackupController,
        /// IProgressTrayIcon and IStatusMessageService from it through GetService, rather than
        /// holding the instances itself.
        /// </summary>
        private readonly PageController pageController;
        private readonly TabControlPageHandler tabPageHandler;
        /// <summary>
        /// Built over the Home, Settings and About pages. Each StateChanged re-runs
        /// UpdateEditTabPageHeaders, and its IsEnabled value chooses between file-name headers and
        /// fixed headers.
        /// </summary>
        private readonly OnPageVisibleBooleanState homeSelectedSate;
        private readonly ANDBooleanState homePageVisibleBooleanState;
        private readonly ANDBooleanState backupOverviewPageVisibleBooleanState;
        private readonly ANDBooleanState closeCurrentBackupVisibleState;
        private readonly ANDBooleanState newEnabledBooleanState;
        private readonly ANDBooleanState openEnabledBooleanState;
        private readonly ANDBooleanState saveEnabledBooleanState;
        private readonly ANDBooleanState saveAsEnabledBooleanState;
        /// <summary>
        /// Built in the constructor as an AND over a constant true state. WindowClosing cancels the
        /// close whenever this reports not enabled.
        /// </summary>
        private readonly ANDBooleanState closeApplicationEnabledBooleanState;
        private readonly ANDBooleanState showEnabledBooleanState;
        /// <summary>
        /// Last title reported by the current page, or null. ShowProgress reuses it to build
        /// progress titles and tooltips, and to restore the title when progress ends.
        /// </summary>
        private string currentPageTitle;

        /// <summary>
        /// Creates the page controller with the window's services and the backup controller, binds the
        /// commands, adds the tray icon and registers the pages of the tabs.
        /// </summary>
        public HardlinkBackupWindow()
        {
            InitializeComponent();
            Title = GlobalStrings.WindowTitle();
            HomeButton.Content = HardlinkBackupWindowResources.HomeButtonContent();
            // Restores the position that WindowClosing stores in the settings, before any page is
            // shown.
            this.RestoreWindowPosition(Properties.Settings.Default.LastWindowPosition);

            pageController = new PageController();
            // Registering the window here lets pages and the backup controller reach the shell and
            // title functions through the page controller.
            pageController.RegisterService<IApplicationShell>(this);
            pageController.RegisterService<ITitleService>(this);
            IBackupController backup = new BackupController(pageController);

            // Open means any backup is loaded (state not None), and editing means state Modifying.
            // Save, SaveAs and Execute need editing and Stop needs open, while the other bindings
            // are always executable.
            CanExecuteRoutedEventHandler whenOpen = (s, e) => e.CanExecute = backup.CurrentBackupState != BackupState.None;
            CanExecuteRoutedEventHandler whenEditing = (s, e) => e.CanExecute = backup.CurrentBackupState == BackupState.Modifying;
            CommandBindings.Add(new CommandBinding(ApplicationCommands.New, NewCommand));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OpenCommand));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, SaveCommand, whenEditing));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs, SaveAsCommand, whenEditing));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Stop, StopCommand, whenOpen));
            CommandBindings.Add(new CommandBinding(HardlinkBackupCommands.ExecuteBackupCommand, ExecuteCommand, whenEditing));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, CloseCommand));
            CommandBindings.Add(new CommandBinding(NavigationCommands.BrowseBack, BackCommand));
            CommandBindings.Add(new CommandBinding(HardlinkBackupCommands.SettingsCommand, SettingsCommand));
            CommandBindings.Add(new CommandBinding(HardlinkBackupCommands.ShowCommand, ShowCommand));
            CommandBindings.Add(new CommandBinding(HardlinkBackupCommands.AboutCommand, AboutCommand));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpCommand));

            // The tray icon gets the page controller as its locator. ShowCommand and ShowProgress
            // later look up IProgressTrayIcon through that same controller.
            new TrayIconFeature(this).ServiceLocator = pageController;

            closeApplicationEnabledBooleanState = ANDBooleanState.Create(ConstantBooleanState.TrueBooleanState);
            // Subscribed before the first ShowPage, so the switch to the home page at the end of
            // the constructor can already raise StateChanged and set the tab headers.
            homeSelectedSate = new OnPageVisibleBooleanState(pageController, false, HomePage.NAME, SettingsPage.NAME, AboutPage.NAME);
            homeSelectedSate.StateChanged += OnHomeSelectedStateChanged;
            // Backup state changes are invisible to WPF's command system. Forcing a requery on
            // each page switch re-runs the whenOpen and whenEditing handlers, so menu items enable
            // and disable correctly.
            pageController.OnPageSwitch += (shown, parameters, previous) => CommandManager.InvalidateRequerySuggested();

            // The tab handler links ContentTab to the page controller. It is created before the
            // home page is shown so that the first switch already has a handler.
            tabPageHandler = new TabControlPageHandler(ContentTab, pageController);
            pageController.ShowPage(HomePage.NAME);
        }

        private void HelpCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Resolves the help id for the current page without a context keyword and only logs
            // the id and its link type.
            object helpId = ProvideHelpId(null, this, out HelpLinkType linkType);
            Logger.Info("Help requested for topic {0} ({1})", helpId, linkType);
        }

        #region IHelpService support

        /// <summary>
        /// Starts from the id PageIdLookup gives for the current page name. If the page implements
        /// IHelpProvider, the page's own id replaces the lookup id outright. For example, a lookup
        /// id of 12 and a provider id of 0 yields null with link type NONE. Only a positive id is
        /// returned, as a string with link type WEB. When no page is current, the result is null
        /// with link type NONE.
        /// </summary>
        private object ProvideHelpId(string contextKeyword, DependencyObject source, out HelpLinkType linkType)
        {
            if (pageController.CurrentPageName != null)
            {
                linkType = HelpLinkType.WEB;
                int id = PageIdLookup.GetPageId(pageController.CurrentPageName);
                if (pageController.CurrentPage is IHelpProvider)
                {
                    id = ((IHelpProvider) pageController.CurrentPage).GetHelpId();
                }

                if (id > 0)
                {
                    return id.ToString();
                }
            }

            linkType = HelpLinkType.NONE;
            return null;
        }

        #endregion IHelpService support

        #region Command Line support

        /// <summary>
        /// Check the command line arguments and exxecute 
        /// appropriate actions.
        /// </summary>
        public void ExecuteCommandLine()
        {
            // Summary mode takes precedence over silent and execute mode. Silent and execute mode
            // behave the same here: every startup file and the backup name go to ExecuteScript.
            if (HardlinkBackupCmdLineArguments.Current.SummaryMode)
            {
                pageController.GetService<IBackupController>().ShowBackupSetsSummary(HardlinkBackupCmdLineArguments.Current.StartUpFiles);                
            }
            else if ((HardlinkBackupCmdLineArguments.Current.SilentMode)
              || (HardlinkBackupCmdLineArguments.Current.ExecuteMode))
            {
                pageController.GetService<IBackupController>().ExecuteScript(HardlinkBackupCmdLineArguments.Current.StartUpFiles,HardlinkBackupCmdLineArguments.Current.BackupName);
            }
            else
            {
                // In normal mode only the first startup file is opened and any further files are
                // ignored. An empty list leaves the window on the home page.
                if (HardlinkBackupCmdLineArguments.Current.StartUpFiles.Length > 0)
                {
                    pageController.GetService<IBackupController>().OpenBackupFile(HardlinkBackupCmdLineArguments.Current.StartUpFiles[0]);
                }
            }
        }

        #endregion Command Line support

        /// <summary>
        /// Returns the current <see cref="IPageController"/>.
        /// </summary>
        public IPageController PageController
        {
            get { return pageController; }
        }

        /// <summary>
        /// While the home state is enabled, the overview, summary and progress tabs show the loaded
        /// file's display name, or the new-file name when FileName is null, and the progress bar is
        /// visible. Otherwise they show fixed resource headers and the bar is collapsed. Called on
        /// home-state changes and on title updates from the current page.
        /// </summary>
        private void UpdateEditTabPageHeaders()
        {
            if (homeSelectedSate.IsEnabled())
            {
                var backupService = pageController.GetService<IBackupController>();
                string header;
                if (backupService.FileName == null)
                {
                    header = GlobalStrings.NewFileName();
                }
                else
                {
                    header = backupService.NiceFileName;
                }

                this.BackupOverviewPageTab.Header = header;
                this.SummaryPageTab.Header = header;
                this.BackupProgressPageTabHeader.Text = header;
                this.BackupProgressProgressBar.Visibility = Visibility.Visible;
            }
            else
            {
                this.BackupOverviewPageTab.Header = HardlinkBackupWindowResources.BackupOverviewPageTabHeader();
                this.SummaryPageTab.Header = HardlinkBackupWindowResources.SummaryPageTabHeader();
                this.BackupProgressPageTabHeader.Text = HardlinkBackupWindowResources.BackupProgressPageTabHeader();
                this.BackupProgressProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        private void OnHomeSelectedStateChanged(IBooleanState state)
        {
            UpdateEditTabPageHeaders();
        }

        #region Menu commands

        private void NewCommand(object sender, ExecutedRoutedEventArgs e)
        {
            pageController.GetService<IBackupController>().NewBackupFile();
        }

        private void OpenCommand(object sender, ExecutedRoutedEventArgs e)
        {
            pageController.GetService<IBackupController>().OpenBackupFile();
        }

        private void SaveCommand(object sender, ExecutedRoutedEventArgs e)
        {
            pageController.GetService<IBackupController>().SaveBackupFile();
        }
        private void SaveAsCommand(object sender, ExecutedRoutedEventArgs e)
        {
            pageController.GetService<IBackupController>().SaveAsBackupFile();
        }

        /// <summary>
        /// Closes the current backup file. Also reached by selecting the close tab, which passes
        /// null sender and arguments that this handler does not read.
        /// </summary>
        private void StopCommand(object sender, ExecutedRoutedEventArgs e)
        {
            pageController.GetService<IBackupController>().CloseBackupFile();
        }

        private void ExecuteCommand(object sender, ExecutedRoutedEventArgs e)
        {
            pageController.GetService<IBackupController>().ExecuteBackup();
        }

        private void CloseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Back from the summary page reopens the backup file instead of walking page history. From
        /// any other page it shows the previous page. With no current page it does nothing.
        /// </summary>
        private void BackCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if ((pageController.CurrentPageName != null) && pageController.CurrentPageName.Equals(SummaryPage.NAME))
            {
                pageController.GetService<IBackupController>().ReopenBackupFile();
            }
            else if (pageController.CurrentPageName != null)
            {
                pageController.ShowLastPage();
            }
        }

        /// <summary>
        /// When About is showing, it is first left through ShowLastPage. If that fails, Settings is
        /// not shown at all.
        /// </summary>
        private void SettingsCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (Equals(pageController.CurrentPageName, AboutPage.NAME))
            {
                if (!pageController.ShowLastPage())
                {
                    return;
                }
            }
            pageController.ShowPage(SettingsPage.NAME);
        }

        /// <summary>
        /// Clears the suppressed flag, so IsUserInteractionAllowed becomes true and WindowClosing
        /// will save the window position. It then restores a minimized window, shows a hidden one,
        /// activates it and resets the tray icon progress.
        /// </summary>
        private void ShowCommand(object sender, ExecutedRoutedEventArgs e)
        {
            Program.SetSuppressed(false);
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            if (!IsVisible) Show();

            // Activate the form and bring to front
            Activate();

            pageController.GetService<IProgressTrayIcon>().ResetProgress();
        }

        /// <summary>
        /// Mirrors SettingsCommand: when Settings is showing, it is left first, and About is shown
        /// only if that step succeeds.
        /// </summary>
        private void AboutCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (Equals(pageController.CurrentPageName, SettingsPage.NAME))
            {
                if (!pageController.ShowLastPage())
                {
                    return;
                }
            }
            pageController.ShowPage(AboutPage.NAME);
        }

        #endregion Menu commands

        #region Events

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            this.pageController.ShowPage(this.HomePage.PageName);
        }

        private void ContentTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The close tab works as a button: selecting it closes the backup file.
            if (ContentTab.SelectedItem == CloseTab)
            {
                StopCommand(null, null);
            }
        }

        #endregion Events

        #region Lifecycle management

        /// <summary>
        /// Checks are made in order. First the close state, then CloseBackupFile(false), then
        /// RequestCloseApplication, which is not asked if the backup controller refuses. Only when
        /// all three agree is the application closed and the page controller disposed.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (!closeApplicationEnabledBooleanState.IsEnabled())
            {
                e.Cancel = true;
            }
            else if (!pageController.GetService<IBackupController>().CloseBackupFile(false) || !this.pageController.RequestCloseApplication())
            {
                e.Cancel = true;
            }
            else
            {
                pageController.CloseApplication();
                pageController.Dispose();
            }

            // The position is saved only for a close that goes ahead while not suppressed. A
            // failure when saving is logged and does not stop the window from closing.
            if (!e.Cancel && !Program.GetSuppressed())
            {
                try
                {
                    Properties.Settings.Default.LastWindowPosition = this.SaveWindowPosition();
                    Properties.Settings.Default.Save();
                }
                catch (Exception exception)
                {
                    Logger.Exception(LogLevel.ERROR, exception, "An exception occurred while saving the last window position:");
                }
            }
        }

        private void HardlinkBackupWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Messages are shown after a five-second delay on the dispatcher rather than during
            // loading.
            Dispatcher.InvokeDelayed(TimeSpan.FromSeconds(5), DisplayMessages);
        }

        private void DisplayMessages()
        {
            // Nothing is shown while the window is not visible.
            if (this.IsVisible)
            {
                var statusMessageService = pageController.GetService<IStatusMessageService>();
                NotificationEventHistory history = new NotificationEventHistory();
                history.BindTo(Properties.Settings.Default, "Events");
                // A message is shown when it has no recorded event, or when its last event lies
                // outside the repeat interval. The interval depends on whether that event was
                // dismissed.
                foreach (var message in Program.GetLicenseRegistry().Messages.GetAllOfCulture(CultureInfo.CurrentUICulture))
                {
                    NotificationEventHistory.INotificationEvent evt = history.QueryLastEvent(message.ID);
                    bool forceShow = evt == null;
                    if (evt != null)
                    {
                        bool wasDismissed = string.Equals(evt.Data, "DISMISSED", StringComparison.Ordinal);
                        forceShow = !evt.OccurredWithIn(message.GetRepeatIntervalAsTimeSpan(wasDismissed));
                    }

                    if (forceShow)
                    {
                        bool dismiss = false;
                        // Every shown message goes to the status message service. UPGRADE and
                        // IMPORTANT messages also open a modal box, and that box offers "do not
                        // show again" only when the message is dismissable.
                        statusMessageService.PostMessage(MessageBoxType.INFO, message.Title, message.Text, null);
                        if (message.Type.Equals("UPGRADE") || message.Type.Equals("IMPORTANT"))
                        {
                            MessageBoxWindow messageBox =
                                MessageBoxHelper.BuildInfoMessage(message.Title, message.Text);
                            if (message.IsDismissable)
                                messageBox.AddButton(CommonResources.Message_DoNotShowAgain,
                                    null,
                                    MessageBoxButton.DISMISS);
                            messageBox.AddDefaultMessageButtons(MessageBoxButton.CLOSE);
                            messageBox.ShowDialog();
                            if ((MessageBoxButton) messageBox.Result == MessageBoxButton.DISMISS)
                                dismiss = true;
                        }
                        // The event is recorded even when not dismissed, so the repeat interval
                        // starts again from now. The DISMISSED marker selects the dismissed
                        // interval on later checks.
                        history.RecordEventAndRemoveOld(message.ID, message.Type, dismiss?"DISMISSED":null);
                    }
                }

                // Saved once after the loop, so the event history bound to the "Events" setting
                // persists.
                Properties.Settings.Default.Save();
            }
        }

        #endregion Lifecycle management

        #region ITitleService

        void ITitleService.UpdateTitle(string title, object caller)
        {
            // The caller may be an IPage or a page name. Any other caller maps to a null page.
            IPage callerPage = caller is IPage? (IPage) caller : (caller is string? pageController.GetPage((string) caller):null); 
            // The backup set and restore pages update their own tab headers whether or not they
            // are current. Titles from other non-current pages are dropped.
            if (ReferenceEquals(callerPage, BackupSetPage))
            {
                BackupSetPageTab.Header = title;
            }
            else if (ReferenceEquals(callerPage, RestoreBackupSetPage))
            {
                RestoreBackupSetPageTab.Header = title;
            }
            else if (ReferenceEquals(callerPage, pageController.CurrentPage))
            {
                currentPageTitle = title;
                if (currentPageTitle != null)
                {
                    // The page title is the single format argument. A null title falls back to the
                    // plain window title.
                    Title = string.Format(GlobalStrings.WindowTitlePattern(), currentPageTitle);
                }
                else
                {
                    Title = GlobalStrings.WindowTitle();
                }

                // The tray tooltip follows the window title, and the tab headers are refreshed
                // because the file name may have changed.
                this.pageController.GetService<IProgressTrayIcon>().TooltipText = Title;
                UpdateEditTabPageHeaders();
            }
        }

        void ITitleService.ShowProgress(double progressValue, ProgressState progressState, object caller)
        {
            // Taskbar progress is set only while the window is visible, but the tray icon gets
            // every report.
            if (IsVisible)
            {
                TaskbarProgressHelper.ShowTaskbarProgress(this, progressValue, progressState);
            }
            var windowShellService = pageController.GetService<IProgressTrayIcon>();
            windowShellService.ReportProgress(progressState, progressValue);

            switch (progressState)
            {
                case ProgressState.DISABLED:
                    // Opacity 0 hides the bar but keeps its layout space.
                    this.BackupProgressProgressBar.Opacity = 0;
                    windowShellService.TooltipText = Title;
                    // When IsOSAtLeastVista is false, the title carries the progress text. Here it
                    // is restored by re-running UpdateTitle with the saved page title.
                    if (!OSUtilities.IsOSAtLeastVista())
                    {
                        ((ITitleService)this).UpdateTitle(currentPageTitle, this.pageController.CurrentPage);
                    }
                    break;
                case ProgressState.LIVE:
                case ProgressState.PAUSED:
                case ProgressState.ERROR:
                    BackupProgressProgressBar.IsIndeterminate = false;
                    // The bar value is the progress value times 1000, so 0.25 gives 250.
                    BackupProgressProgressBar.Value = progressValue * 1000.0;
                    BackupProgressProgressBar.Opacity = 1;
                    if (!OSUtilities.IsOSAtLeastVista())
                    {
                        Title = string.Format(GlobalStrings.WindowProgressTitlePattern(), currentPageTitle,
                            progressValue);
                    }

                    windowShellService.TooltipText = string.Format(GlobalStrings.WindowProgressTitlePattern(), currentPageTitle,
                        progressValue);
                    break;
                // Indeterminate progress changes only the bar, so the title and tooltip keep their
                // previous text.
                case ProgressState.INDETERMINATE:
                    this.BackupProgressProgressBar.IsIndeterminate = true;
                    this.BackupProgressProgressBar.Opacity = 1;
                    break;
            }
        }

        public bool IsUIDisplayed
        {
            // False when the window is minimized or its Visibility is Hidden or Collapsed.
            get { return !(WindowState == WindowState.Minimized || Visibility != Visibility.Visible); }
        }

        public bool IsUserInteractionAllowed
        {
            // Interaction is blocked while Program is suppressed. ShowCommand clears the
            // suppression.
            get { return !Program.GetSuppressed(); }
        }

        public Window MainWindow
        {
            get { return this; }
        }
        #endregion ITitleService
    }
}
