/*
 * Puts the main window behind a system tray icon and serves as the registered progress tray icon
 * and status message service. The constructor builds the icon with a bound tooltip and a context
 * menu, then follows visual option changes to switch between tray mode and normal window mode. In
 * tray mode, the window's StateChanged handler hides the taskbar button while minimized and may
 * show a balloon. ResetProgress recomputes icon visibility from the options, the suppression state
 * and the window state. When the icon cannot be created, the constructor skips all setup, and
 * ResetProgress and PostMessage return early.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;
using GardeNo.HardlinkBackup.UI.Presentation;
using GardeNo.HardlinkBackup.UI.Services;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.Logging;
using GardeNo.UI.Base;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Dialogs.Services;
using GardeNo.Utilities;

public sealed class TrayIconFeature : AbstractFeature, IProgressTrayIcon, IStatusMessageService {
    readonly TaskbarIcon m_mainIcon;
    readonly TrayIconInfoProvider trayIconInfoProvider;

    /// <summary>
    /// Backing value for TooltipText, which the tray tooltip reads through a one-way binding.
    /// </summary>
    string m_tooltipText = null;
    /// <summary>
    /// Holds whether the window was minimized at the last state check; a balloon is shown only on a
    /// change from not minimized to minimized.
    /// </summary>
    bool   withWindowSwith = false;

    public TrayIconFeature(HardlinkBackupWindow mainWindow) {
        ArgumentChecker.CheckNotNull(mainWindow, "mainWindow");

        MainWindow = mainWindow;
        trayIconInfoProvider = new TrayIconInfoProvider(mainWindow);

        // Returns null when no interactive session is available, and everything icon-related below
        // depends on a non-null icon.
        m_mainIcon = createNotifyIcon();
        if (m_mainIcon != null) {
            m_mainIcon.Icon = GlobalStrings.HardlinkBackupIcon();
            // Copying the window's bindings lets the menu items and the double click run
            // ShowCommand and Close through the main window's handlers.
            m_mainIcon.CommandBindings.AddRange(mainWindow.CommandBindings);
            m_mainIcon.ContextMenu.CommandBindings.AddRange(mainWindow.CommandBindings);

            // A change to AlwaysShowTrayIcon only recomputes visibility, while a change to
            // MinimizeToTrayIcon switches the whole mode.
            OptionsTO.Instance.VisualOptions.PropertyChanged += (sender, args) => {
                                                                    switch (args.PropertyName) {
                                                                        case ("AlwaysShowTrayIcon"):    ResetProgress();    break;

                                                                        case ("MinimizeToTrayIcon"): {
                                                                            if (OptionsTO.Instance.VisualOptions.MinimizeToTrayIcon) {
                                                                                switchToNotifcationIcon();
                                                                            }
                                                                            else {
                                                                                switchToWindowIcon();
                                                                            }

                                                                            break;
                                                                        }
                                                                    }
                                                                };

            ResetProgress();


            TooltipText = mainWindow.Title;       // take over main window title as default tooltip


            // We want to start silently?!
            if (OptionsTO.Instance.VisualOptions.MinimizeToTrayIcon || Program.GetSuppressed()) {
                // On a suppressed start, the window is minimized and hidden, and it is brought
                // back once suppression ends, unless tray mode is enabled.
                if (Program.GetSuppressed()) {
                    Program.GetSuppressionState().StateChanged += delegate {
                                                            if (!Program.GetSuppressed() && !OptionsTO.Instance.VisualOptions.MinimizeToTrayIcon) {
                                                                this.switchToWindowIcon();
                                                            }
                                                        };


                    mainWindow.WindowState = WindowState.Minimized;
                    mainWindow.Hide();

                    // Marking the window as already minimized keeps the call below from showing
                    // the minimized balloon at startup.
                    withWindowSwith = true;
                }

                // When only MinimizeToTrayIcon is set, the window is not minimized here, so the
                // handler just leaves it in the taskbar.
                switchToNotifcationIcon();
            }
        }
    }

    /// <summary>
    /// Builds the tray icon, tooltip and menu; any exception is logged and turned into a null
    /// result.
    /// </summary>
    TaskbarIcon createNotifyIcon() {
        try {
            var taskbarIcon = new TaskbarIcon();

            taskbarIcon.Icon        = GlobalStrings.HardlinkBackupIcon();
            taskbarIcon.ContextMenu = new ContextMenu();
            taskbarIcon.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;

            var tooltip     = new ToolTip();
            var tooltipText = new TextBlock();
                     tooltipText.Margin = new System.Windows.Thickness(8, 4, 8, 4);
                     tooltip.Content    = tooltipText;

            // Because the source is this object, each TooltipText assignment raises
            // PropertyChanged and updates the tooltip text.
            var bTooltipText = new Binding(nameof(TooltipText));
                                    bTooltipText.Source = this;
                                    bTooltipText.Mode   = BindingMode.OneWay;
                     tooltipText.SetBinding(TextBlock.TextProperty, bTooltipText);

            taskbarIcon.TrayToolTip = tooltip;

            var menuItem = new MenuItem();
                     menuItem.Name       = "StartHardlinkBackupMenuItem";
                     menuItem.Header     = TaskIconResources.StartMenuItemHeader();
                     menuItem.FontWeight = FontWeights.Bold;
                     menuItem.Command    = HardlinkBackupCommands.ShowCommand;

            taskbarIcon.ContextMenu.Items.Add(menuItem);

            taskbarIcon.ContextMenu.Items.Add(new Separator());

            menuItem = new MenuItem();
            menuItem.Name    = "CloseHardlinkBackupMenuItem";
            menuItem.Header  = TaskIconResources.CloseMenuItemHeader();
            menuItem.Command = ApplicationCommands.Close;

            taskbarIcon.ContextMenu.Items.Add(menuItem);

            taskbarIcon.DoubleClickCommand     = HardlinkBackupCommands.ShowCommand;
            // Either click opens the menu, and a double click runs ShowCommand.
            taskbarIcon.MenuActivation         = PopupActivationMode.LeftOrRightClick;


            return taskbarIcon;
        }
        catch (Exception) {
            Logger.Warn("Cannot create TaskbarIcon => assume running without interactive session (switching task bar icon off)");
            return null;
        }
    }

    public HardlinkBackupWindow MainWindow {
        get;
        private set;
    }

    public bool IsTaskIconAvailable {
        get { return m_mainIcon != null; }
    }


    /// <summary>
    /// Registers this single instance under both service interfaces.
    /// </summary>
    protected override void Initialize() {
        this.ServiceLocator
            .RegisterService<IProgressTrayIcon>(this);

        this.ServiceLocator
            .RegisterService<IStatusMessageService>(this);
    }


    public string TooltipText {
        get { return m_tooltipText; }
        set {
            m_tooltipText = value;
            this.FirePropertyChanged(nameof(TooltipText));
        }
    }

    /// <summary>
    /// For example, minimizing from the normal state hides the taskbar button, shows the balloon
    /// and sets the flag; a later restore clears the flag and shows the button again.
    /// </summary>
    void windowStateChanged(object sender, EventArgs e) {
        var window = (Window)sender;
        var isMinimized = (window.WindowState == WindowState.Minimized);
        window.ShowInTaskbar = !isMinimized;

        ResetProgress();

        if (isMinimized && !withWindowSwith) {
            m_mainIcon.ShowBalloonTip(TaskIconResources.BalloonMinimizedTitle(), TaskIconResources.BalloonMinimizedMessage(), GlobalStrings.Hardlinkbackup16Icon());
        }

        withWindowSwith = isMinimized;
    }

    void switchToNotifcationIcon() {
        // Removing before adding keeps repeated switches from attaching the handler twice; the
        // direct call applies the current window state at once.
        MainWindow.StateChanged -= windowStateChanged;
        MainWindow.StateChanged += windowStateChanged;

        windowStateChanged(MainWindow, null);
    }

    /// <summary>
    /// Leaves tray mode: stops tracking state changes, restores the taskbar button and shows the
    /// window without changing its WindowState.
    /// </summary>
    void switchToWindowIcon() {
        MainWindow.StateChanged -= windowStateChanged;
        MainWindow.ShowInTaskbar = true;
        MainWindow.Show();

        ResetProgress();
    }

    public void ResetProgress() {
        if (!IsTaskIconAvailable) {
            return;
        }

        // The icon shows when it is always wanted or suppressed, or when tray mode is on and the
        // window is minimized; otherwise it is collapsed.
        var alwaysShown       = OptionsTO.Instance.VisualOptions.AlwaysShowTrayIcon || Program.GetSuppressed();
        var shownAsMiminized  = (OptionsTO.Instance.VisualOptions.MinimizeToTrayIcon && MainWindow.WindowState == WindowState.Minimized);

        m_mainIcon.Visibility = (alwaysShown || shownAsMiminized) ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ReportProgress(ProgressState progressState, double progressPercent) {
    }

    public void PostMessage(MessageBoxType type, string title, string message, object data) {
        // The message goes to the info provider first, even when no tray icon exists.
        ArgumentChecker.CheckNotNull(message, nameof(message));
        trayIconInfoProvider.PostMessage(type, title, message);

        if (!IsTaskIconAvailable) {
            return;
        }

        if (m_mainIcon.Visibility == Visibility.Visible) {
            // Balloons appear only on a visible icon, and during a suppressed run only if the
            // option allows them.
            if (!Program.GetSuppressed() || OptionsTO.Instance.VisualOptions.ShowBallonTipsWhenSilent) {
                // Message types other than the three below show a balloon without an icon.
                var tooltipShowStyle = BalloonIcon.None;

                switch (type) {
                    case MessageBoxType.Information: tooltipShowStyle = BalloonIcon.Info;    break;

                    case MessageBoxType.Warning:     tooltipShowStyle = BalloonIcon.Warning; break;

                    case MessageBoxType.Error:       tooltipShowStyle = BalloonIcon.Error;   break;
                }

                m_mainIcon.ShowBalloonTip(title, message, tooltipShowStyle);
            }
        }
    }
}
