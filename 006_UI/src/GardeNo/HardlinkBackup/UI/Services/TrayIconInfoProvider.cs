/*
 * The main program's side of the tray process (Presentation/HardlinkBackupTrayIcon.xaml.cs): it opens a callback
 * session on the service, shares a TrayIconTO there and registers itself as ITrayIconInfoProvider, so the tray finds
 * this program (CanConnect), reads the shared object (GetTaskIconObjectId) and can open or close the main window.
 * The tooltip follows the window title, IsUIMode follows the suppression state (silent runs), and PostMessage
 * puts a message into the shared object, which the tray shows as a balloon.
 */
using System;
using System.ComponentModel;
using System.Windows;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.Net.Services.Client;
using GardeNo.UI.Dialogs.MessageBox;

namespace GardeNo.HardlinkBackup.UI.Services
{
    public sealed class TrayIconInfoProvider : ITrayIconInfoProvider
    {
        private readonly Window mainWindow;
        private readonly CallbackSessionClient sessionClient;
        private readonly string taskIconObjectId;

        public TrayIconInfoProvider(Window mainWindow)
        {
            this.mainWindow = mainWindow;
            TrayIcon = new TrayIconTO { IsUIMode = !Program.GetSuppressed(), TooltipText = mainWindow.Title };
            Program.GetSuppressionState().StateChanged += state => TrayIcon.IsUIMode = !state.IsEnabled();
            DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window)).AddValueChanged(mainWindow, (s, e) => TrayIcon.TooltipText = mainWindow.Title);

            sessionClient = new CallbackSessionClient(callback => ClientServiceAccessor.CreateCallbackSessionService(callback));
            taskIconObjectId = sessionClient.AddSharedObject(TrayIcon);
            sessionClient.AddTarget<ITrayIconInfoProvider>(this);
        }

        public TrayIconTO TrayIcon { get; }

        public bool IsUIMode => TrayIcon.IsUIMode;

        /// <summary>Only the same user's tray connects; with forceUIModeOnly only while this program shows its window.</summary>
        public bool CanConnect(string userName, bool forceUIModeOnly)
        {
            return Environment.UserName.Equals(userName) && (!forceUIModeOnly || IsUIMode);
        }

        public string GetTaskIconObjectId()
        {
            return taskIconObjectId;
        }

        // The tray calls in on a service thread; the window is handled on its own.
        public void OpenHardlinkBackupWindow()
        {
            mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindow.Show();
                if (mainWindow.WindowState == WindowState.Minimized)
                {
                    mainWindow.WindowState = WindowState.Normal;
                }
                mainWindow.Activate();
            }));
        }

        public void CloseHardlinkBackup()
        {
            mainWindow.Dispatcher.BeginInvoke(new Action(mainWindow.Close));
        }

        /// <summary>Hands a status message to the tray (IStatusMessageService.PostMessage's arguments).</summary>
        public void PostMessage(MessageBoxType type, string title, string text)
        {
            TrayIcon.ActiveMessage = new MessageTO
            {
                Type = type == MessageBoxType.Error ? MessageTO.MessageType.Error
                    : type == MessageBoxType.Warning ? MessageTO.MessageType.Warning
                    : type == MessageBoxType.Information || type == MessageBoxType.Info ? MessageTO.MessageType.Info
                    : type == MessageBoxType.Question || type == MessageBoxType.NoYesQuestion || type == MessageBoxType.QuestionQuestionCancel ? MessageTO.MessageType.Question
                    : MessageTO.MessageType.Plain,
                Title = title,
                Text = text
            };
        }
    }
}
