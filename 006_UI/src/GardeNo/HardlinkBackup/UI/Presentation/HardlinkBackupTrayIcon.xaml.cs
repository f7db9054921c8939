/*
 * Runs a Windows tray icon that mirrors the state of a HardlinkBackup client session reached
 * through a callback session service, and starts the backup program when a drive arrives or the
 * user asks for it. The constructor builds the taskbar icon with its bindings and context menu,
 * starts drive detection, subscribes to session events and calls SelectSession once. SelectSession
 * picks a session through FindBestSession and swaps the shared TrayIconTO through the TrayIcon
 * setter, which moves the PropertyChanged listener to the new object. That listener forwards
 * active messages to MessagePosted and the UI-mode flag to the close-enabled state, while menu
 * commands either go to the selected session's provider or launch a new process.
 */
using System;
using System.Diagnostics;
using System.Linq;

using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;

using Hardcodet.Wpf.TaskbarNotification;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.Services;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Net.Services;
using GardeNo.Net.Services.Client;
using GardeNo.States;
using GardeNo.Transfer;
using GardeNo.UI.Utilities;
using GardeNo.UI.States;
using GardeNo.Utilities;
using GardeNo.Win32;
using GardeNo.HardlinkBackup.Engine.FileIterator;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    public class HardlinkBackupTrayIcon : AbstractTO
    {
        /// <summary>
        /// Process name matched by CheckIsTrayAppRunning; TRAY_APPEXE is the file name started by
        /// EnsureTrayAppRunning from this assembly's folder.
        /// </summary>
        public const string TRAY_APPNAME = "HardlinkBackupTray";
        public const string TRAY_APPEXE = "HardlinkBackupTray.exe";

        private readonly TaskbarIcon taskbarIcon;
        private readonly ICallbackSessionClient callbackSessionClient;
        /// <summary>
        /// Set to "INVALID" in the constructor so that the first SelectSession does not take the
        /// unchanged shortcut when FindBestSession returns null, and the dummy icon with close
        /// disabled is applied.
        /// </summary>
        private string selectedSessionId;
        private ITrayIconInfoProvider selectedTrayIconInfoProvider;
        private readonly RemovableDriveDetector driveDetector;

        public HardlinkBackupTrayIcon()
        {
            // Both fields must be set before CreateTaskBarIcon, because its bindings read TrayIcon
            // and the close menu item binds to closeEnabledState. Assigning the field directly
            // skips the setter, so no listener is attached to the dummy.
            this.closeEnabledState = new MutableBooleanState(true);
            this.trayIcon = DUMMY_TASKICON;

            // May be null when no interactive session is available; MessagePosted then does
            // nothing.
            this.taskbarIcon = CreateTaskBarIcon();

            bool detectOnlyRemovableDrives = OptionsTO.DetectOnlyRemovableDrivesFromRegistry;
            Logger.Info("Start detecting of {0} drives.", detectOnlyRemovableDrives ? "removable" : "any local");
            this.driveDetector = new RemovableDriveDetector(detectOnlyRemovableDrives);
            this.driveDetector.DeviceArrived += DriveDetectorDeviceArrived;
            

            var sessionClient = new CallbackSessionClient(callback => ClientServiceAccessor.CreateCallbackSessionService(callback));
            sessionClient.SessionOpened += SessionOpened;
            sessionClient.TargetTypeAdded += TargetTypeAdded;
            sessionClient.SessionClosed += SessionClosed;
            // A faulted service channel ends the whole process with exit code 10 instead of trying
            // to reconnect.
            sessionClient.ServiceHolder.ChannelFaulted += delegate { Logger.Error("Communication channel to service faulted. Exiting tray application."); Environment.Exit(10); };
            callbackSessionClient = sessionClient;
            selectedSessionId = "INVALID";
            // Connects to a session that is already running; later sessions are picked up through
            // TargetTypeAdded and SessionClosed.
            SelectSession();
            
        }

        #region driveDetector
        private void DriveDetectorDeviceArrived(string deviceName)
        {
            // Runs only when the license type's Order is not below the professional license's
            // Order; for lower licenses an arriving drive is ignored.
            if (!(Program.GetLicenseRegistry().LicenseType.Order < Program.ProfessionalLicense.Order))
            {
                Logger.Info("Detected new drive \"{0}\" - Scanning for backup definitions", deviceName);
                
                // Keeps only definitions whose scheduling mode is DriveDetection, so definitions
                // on the drive with other modes are never started here.
                var backupDefinitions = BackupDefinitionTO.FindAllBackupDefinitions(PathUtilities.GetSuffixedPathName(deviceName), null, true)
                    .Where(bd => bd.Scheduling.SchedulingMode == SchedulingMode.DriveDetection).ToList();
                // Orders by parent folder first, and by file name only when two definitions share
                // a parent folder, so the pick below does not depend on the order
                // FindAllBackupDefinitions returned them in.
                backupDefinitions.Sort((bd1, bd2) =>
                {
                    int result = FileNameComparer.CompareDirectoryNames(PathUtilities.GetParentPath(bd1.FileName, false), true, PathUtilities.GetParentPath(bd2.FileName, false), true);
                    if (result == 0)
                    {
                        return FileNameComparer.CompareFileNames(bd1.FileName, bd2.FileName);
                    }
                    else
                    {
                        return result;
                    }
                });
                // Only the first definition after sorting is started, so one arrival launches at
                // most one backup even when several match.
                var backupDefinition = backupDefinitions.FirstOrDefault();
                if (backupDefinition != null)
                {
                    Logger.Info("Found backup definition \"{0}\" to schedule", backupDefinition.FileName);
                    StartHardlinkBackup(backupDefinition.FileName);
                }
            }
        }
        #endregion
        #region Misc
        /// <summary>
        /// Returns true at the first process in the current user session; with terminate set, only
        /// that first match is killed. Processes in other sessions are ignored, and a caller that
        /// is itself named HardlinkBackupTray counts as a match.
        /// </summary>
        public static Boolean CheckIsTrayAppRunning(Boolean terminate = false)
        {
            var currentSessionId = Process.GetCurrentProcess().SessionId;
            
            foreach(var process in Process.GetProcessesByName(TRAY_APPNAME))
            {
                // Only detect processes from same user session
                if (process.SessionId == currentSessionId)
                {
                    if (terminate)
                    {
                        process.Kill();
                    }
                    return true;
                }
            }
            return false;
        }

        public static void EnsureTrayAppRunning()
        {
            if (!CheckIsTrayAppRunning())
            {
                // The tray executable is expected in the same folder as this assembly.
                var assemblyLocation = typeof(HardlinkBackupTrayIcon).Assembly.Location;
                var baseFolder = PathUtilities.GetParentPath(assemblyLocation, false);
                var executable = PathUtilities.CombinePaths(baseFolder, TRAY_APPEXE);
                try
                {
                    // Portable mode is handed on to the tray process as "-portable". Start
                    // failures are logged and not rethrown.
                    if (HardlinkBackupCmdLineArguments.Current.PortableMode)
                    {
                        Process.Start(executable, "-portable");
                    }
                    else
                    {
                        Process.Start(executable);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error starting tray icon application:");
                }
            }
        }
        #endregion

        #region callbackSessionClient
        private void TargetTypeAdded(string sessionId, Type targetType)
        {
            // Only target types that implement ITrayIconInfoProvider can change which session
            // FindBestSession would pick, so other types do not trigger a reselection.
            if (typeof(ITrayIconInfoProvider).IsAssignableFrom(targetType))
            {
                SelectSession();
            }
        }

        /// <summary>
        /// Opening a session by itself does not reselect; the session becomes a candidate once it
        /// adds a provider type.
        /// </summary>
        private void SessionOpened(string sessionId)
        {
        }
        private void SessionClosed(string sessionId)
        {
            // Only the close of the currently selected session matters. The tooltip is cleared on
            // the old TrayIcon before SelectSession replaces it.
            if (!String.IsNullOrEmpty(sessionId) && !String.IsNullOrEmpty(selectedSessionId) && sessionId.Equals(selectedSessionId))
            {
                TrayIcon.TooltipText = ""; //reset tooltip
                SelectSession();
            }
        }

        private void SelectSession()
        {
            var sessionId = FindBestSession(out var trayIconInfoProvider);
            // Returns early when the same session is found again, which keeps the existing
            // TrayIconTO and its listener.
            if (sessionId == selectedSessionId)
            {
                //unchanged
                return;
            }
            Logger.Info("Connecting to client-session with id {0}", sessionId);
            selectedSessionId = sessionId;
            selectedTrayIconInfoProvider = trayIconInfoProvider;
            // Both values are null together when no session was found, and then the dummy icon is
            // used.
            if ((selectedSessionId != null) && (selectedTrayIconInfoProvider != null))
            {
                // The TrayIconTO is fetched as a shared object by the id the provider reports; the
                // setter rewires the PropertyChanged listener and refreshes the bindings.
                TrayIcon = callbackSessionClient.GetSharedObject<TrayIconTO>(selectedTrayIconInfoProvider.GetTaskIconObjectId());
                closeEnabledState.SetValue(TrayIcon.IsUIMode);

                // A message already active on connect would never raise PropertyChanged, so it is
                // shown here.
                if (TrayIcon.ActiveMessage != null)
                {
                    MessagePosted(trayIcon.ActiveMessage);
                }
            }
            else
            {
                TrayIcon = DUMMY_TASKICON;
                closeEnabledState.SetValue(false);
            }
        }

        /// <summary>
        /// Walks all active sessions that expose ITrayIconInfoProvider. The first session that
        /// accepts CanConnect with uiSessionFound false is taken, and later ones are asked with
        /// true; the next one to accept replaces it and ends the loop. Example: A accepts with
        /// false, B refuses with true and C accepts with true, so C is returned. With no sessions,
        /// null is returned along with a null provider.
        /// </summary>
        private string FindBestSession(out ITrayIconInfoProvider trayIconInfoProvider)
        {
            var uiSessionFound = false;

            string bestSessionId = null;
            trayIconInfoProvider = null;
            var sessionIds = callbackSessionClient.GetAllActiveSessionIds();
            foreach (var sessionId in sessionIds)
            {
                if (callbackSessionClient.HasRemoteInterface<ITrayIconInfoProvider>(sessionId))
                {
                    var infoProvider = callbackSessionClient.CreateRemoteProxy<ITrayIconInfoProvider>(sessionId);
                    if (infoProvider.CanConnect(Environment.UserName, uiSessionFound))
                    {
                        bestSessionId = sessionId;
                        trayIconInfoProvider = infoProvider;
                        if (uiSessionFound)
                        {
                            break;
                        }
                        else
                        {
                            uiSessionFound = true;
                        }
                    }
                }
            }
            return bestSessionId;
        }
        #endregion

        #region TrayIcon
        private void TrayIconPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name is ignored, and only the active message and UI-mode
            // properties are handled.
            if (!String.IsNullOrEmpty(e.PropertyName))
            {
                if (e.PropertyName.Equals(TrayIconTO.ACTIVE_MESSAGE_PROPERTY.PropertyName))
                {
                    // A message cleared to null shows nothing.
                    if (trayIcon.ActiveMessage != null)
                    {
                        MessagePosted(trayIcon.ActiveMessage);
                    }
                }
                else if (e.PropertyName.Equals(TrayIconTO.IS_UI_MODE_PROPERTY.PropertyName))
                {
                    closeEnabledState.SetValue(trayIcon.IsUIMode);
                }
            }
        }
        private readonly MutableBooleanState closeEnabledState;
        private TrayIconTO trayIcon;
        /// <summary>
        /// Static, so every instance falls back to the same empty TrayIconTO when no session is
        /// selected.
        /// </summary>
        private static readonly TrayIconTO DUMMY_TASKICON = new TrayIconTO();
        /// <summary>
        /// The icon's visibility and tooltip bind to paths under TrayIcon with this object as
        /// source, so raising "TrayIcon" after a swap updates them.
        /// </summary>
        public TrayIconTO TrayIcon
        {
            get
            {
                return trayIcon;
            }
            set
            {
                if (trayIcon != null)
                {
                    // remove property listener
                    TrayIcon.PropertyChanged -= TrayIconPropertyChanged;
                }
                trayIcon = value;
                if (trayIcon != null)
                {
                    trayIcon.PropertyChanged += TrayIconPropertyChanged;
                }
                FirePropertyChanged("TrayIcon");
            }
        }
        #endregion
        public void CanExecuteShowCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Showing is always allowed; ShowCommand decides what actually happens.
            e.CanExecute = true;
        }
        private void ShowCommand(object sender, System.Windows.RoutedEventArgs e)
        {
            // In UI mode with a connected provider, the running session opens its own window. In
            // every other case a new HardlinkBackup process is started.
            if ((selectedTrayIconInfoProvider != null) && (trayIcon.IsUIMode))
            {
                try
                {
                    selectedTrayIconInfoProvider.OpenHardlinkBackupWindow();
                }
                catch(Exception ex)
                {
                    Logger.Exception(ex, "Error on opening HardlinkBackup's main window");
                }
            }
            else
            {
                StartHardlinkBackup();
            }
        }

        /// <summary>
        /// Starts this assembly's own executable. With a definition path such as C:\b.def the
        /// arguments become -silent "C:\b.def". Exceptions from Process.Start are not caught here.
        /// </summary>
        private static void StartHardlinkBackup(string executeBackupDefinition = null)
        {
            Logger.Info("Start HardlinkBackup{0}", executeBackupDefinition == null ? "": String.Format(" with backup definition\"{0}\"", executeBackupDefinition));
            var startInfo = new ProcessStartInfo(typeof(HardlinkBackupTrayIcon).Assembly.Location);
            if (executeBackupDefinition != null)
            {
                startInfo.Arguments = String.Format("-{0} \"{1}\"", "silent", executeBackupDefinition);
            }
            Process.Start(startInfo);
        }
        public void CanExecuteCloseCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Reads trayIcon, which is the dummy until a session is selected, so closing follows
            // the dummy's IsUIMode until then.
            e.CanExecute = trayIcon.IsUIMode;
        }
        private void CloseCommand(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a selected provider the close command does nothing.
            if (selectedTrayIconInfoProvider != null)
            {
                try
                {
                    selectedTrayIconInfoProvider.CloseHardlinkBackup();
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error on closing HardlinkBackup");
                }
            }
        }
        /// <summary>
        /// Any exception while building the icon is treated as having no interactive session, and
        /// null is returned.
        /// </summary>
        private TaskbarIcon CreateTaskBarIcon()
        {
            try
            {
                TaskbarIcon ti = new TaskbarIcon();
                ti.Icon = GlobalStrings.HardlinkBackupIcon();
                ti.ContextMenu = new ContextMenu();
                ti.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;

                // bind icon-visibility to property
                var iconVisibilityBinding = new System.Windows.Data.Binding("TrayIcon.IsTrayIconVisible")
                {
                    Source = this,
                    Mode = System.Windows.Data.BindingMode.OneWay,
                    Converter = GardeNo.UI.Converter.BooleanToVisibilityConverter.VisibleCollapsedInstance
                };
                // Visibility follows IsTrayIconVisible of the current TrayIcon, mapping false to
                // Collapsed.
                ti.SetBinding(System.Windows.UIElement.VisibilityProperty, iconVisibilityBinding);

                // bind tooltip
                var toolTip = new System.Windows.Controls.ToolTip();
                var toolTipContent = new TextBlock();
                toolTipContent.Margin = new System.Windows.Thickness(8, 4, 8, 4);
                toolTip.Content = toolTipContent;
                var binding = new System.Windows.Data.Binding("TrayIcon.TooltipText")
                {
                    Source = this,
                    Mode = System.Windows.Data.BindingMode.OneWay
                };
                toolTipContent.SetBinding(TextBlock.TextProperty, binding);
                ti.TrayToolTip = toolTip;

                var menuItem = new System.Windows.Controls.MenuItem();
                menuItem.Name = "StartHardlinkBackupMenuItem";
                menuItem.Header = TaskIconResources.StartMenuItemHeader();
                menuItem.FontWeight = System.Windows.FontWeights.Bold;
                // The bold start item calls ShowCommand directly; the double-click goes through
                // the ShowCommand binding below.
                menuItem.Click += ShowCommand;
                ti.ContextMenu.Items.Add(menuItem);
                ti.ContextMenu.Items.Add(new Separator());
                menuItem = new System.Windows.Controls.MenuItem();
                menuItem.Name = "CloseHardlinkBackupMenuItem";
                menuItem.Header = TaskIconResources.CloseMenuItemHeader();
                menuItem.Click += CloseCommand;
                // The close item's enabled state follows closeEnabledState, which SelectSession
                // and the UI-mode listener update.
                menuItem.BindEnabledToState(closeEnabledState);
                ti.ContextMenu.Items.Add(menuItem);

                ti.DoubleClickCommand = HardlinkBackupCommands.ShowCommand;
                ti.MenuActivation = PopupActivationMode.LeftOrRightClick;


                ti.CommandBindings.Add(
                    new CommandBinding(
                        ApplicationCommands.Close,
                        CloseCommand,
                        CanExecuteCloseCommand));
                ti.CommandBindings.Add(
                    new CommandBinding(
                        HardlinkBackupCommands.ShowCommand,
                        ShowCommand,
                        CanExecuteShowCommand));


                // The context menu is a popup outside the icon's element tree, so it gets copies
                // of the icon's command bindings so that commands routed inside the menu still
                // find their handlers.
                ti.ContextMenu.CommandBindings.AddRange(ti.CommandBindings);
                return ti;
            }
            catch (Exception)
            {
                Logger.Warn("Cannot create TaskbarIcon => assume running without interactive session (switching task bar icon off)");
                return null;
            }
        }

        private void HardlinkBackupTrayIcon_Closed(object sender, EventArgs e)
        {
            Logger.Info("Closing tray icon");
            // Ends the process with exit code 0.
            Environment.Exit(0);
        }

        public void MessagePosted(MessageTO message)
        {
            if (taskbarIcon == null)
            {
                return;
            }
            // Messages can arrive on threads other than the icon's dispatcher thread. Invoke
            // re-enters this method on that thread and waits until the balloon is shown.
            if (!taskbarIcon.Dispatcher.CheckAccess())
            {
                taskbarIcon.Dispatcher.Invoke(MessagePosted, message);
            }
            else
            {
                // A message type not listed below shows no balloon. Plain messages use the
                // application's own 16-pixel icon, and questions use no icon.
                switch (message.Type)
                {
                    case MessageTO.MessageType.Plain:
                        taskbarIcon.ShowBalloonTip(message.Title, message.Text, GlobalStrings.Hardlinkbackup16Icon());
                        break;
                    case MessageTO.MessageType.Question:
                        taskbarIcon.ShowBalloonTip(message.Title, message.Text, BalloonIcon.None);
                        break;
                    case MessageTO.MessageType.Info:
                        taskbarIcon.ShowBalloonTip(message.Title, message.Text, BalloonIcon.Info);
                        break;
                    case MessageTO.MessageType.Warning:
                        taskbarIcon.ShowBalloonTip(message.Title, message.Text, BalloonIcon.Warning);
                        break;
                    case MessageTO.MessageType.Error:
                        taskbarIcon.ShowBalloonTip(message.Title, message.Text, BalloonIcon.Error);
                        break;
                }
            }
        }
    }
}
