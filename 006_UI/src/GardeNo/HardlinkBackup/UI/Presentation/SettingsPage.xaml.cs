/*
 * Edits the program-wide options held by the OptionsTO singleton, which is the DataContext from
 * construction on, and the language stored in the application settings. The language box is filled
 * on each Show and read back by Save, which runs when the page is hidden or closed. Save stores
 * the options and then passes the backup user's e-mail settings to the service. The mail password
 * and the test mail are handled in code, the password because a PasswordBox cannot be bound.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.Workers;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.Logging;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Utilities;
using Settings = GardeNo.HardlinkBackup.UI.Properties.Settings;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>The program options (<see cref="OptionsTO"/>) and the language; saved when the page is left.</summary>
    public partial class SettingsPage : UserControl, IPage
    {
        public static readonly string NAME = typeof(SettingsPage).Name;

        public SettingsPage()
        {
            InitializeComponent();
            BackButton.Content = SummaryPageStrings.BackButtonContent();
            DisplaySettingsHeader.Content = SettingsPageResources.DisplaySettingsHeader();
            AlwaysShowTrayIconCheckBox.Content = SettingsPageResources.AlwaysShowTrayIconCheckBoxContent();
            MinimizeToTrayIconCheckBox.Content = SettingsPageResources.MinimizeToTrayIconCheckBoxContent();
            SilentShowBallonTipsCheckBox.Content = SettingsPageResources.SilentShowBallonTipsCheckBoxContent();
            TouchModeCheckBox.Content = SettingsPageResources.TouchModeCheckBoxContent();
            LanguageSelectionLabel.Content = SettingsPageResources.LanguageSelectionLabelContent();
            ExecutionSettingsHeader.Content = SettingsPageResources.ExecutionSettingsHeader();
            MarkBackupSetsCountLabel.Content = SettingsPageResources.MarkBackupSetsCountLabelContent();
            FinishActionCountDownLabel.Content = SettingsPageResources.FinishActionCountDownLabelContent();
            MaxErrorsThresholdLabel.Content = SettingsPageResources.MaxErrorsThresholdLabelContent();
            LoggingLevelLabel.Content = SettingsPageResources.LoggingLevelLabelContent();
            ParallelExecutionModeLabel.Content = SettingsPageResources.ParallelExecutionModeLabelContent();
            UseUnbufferedCopyCheckBox.Content = SettingsPageResources.UseUnbufferedCopyCheckBoxContent();
            DetectOnlyRemovableDrivesCheckBox.Content = SettingsPageResources.DetectOnlyRemovableDrivesCheckBoxContent();
            AlwaysCheckTargetDriveOnlineCheckBox.Content = SettingsPageResources.AlwaysCheckTargetDriveOnlineCheckBoxContent();
            AutoUpdateCheckBox.Content = SettingsPageResources.AutoUpdateCheckBoxContent();
            EMailSettingsHeader.Content = SettingsPageResources.EMailSettingsHeader();
            EMailServerLabel.Content = SettingsPageResources.EMailServerLabelContent();
            EMailPortLabel.Content = SettingsPageResources.EMailPortLabelContent();
            EMailSslCheckBox.Content = SettingsPageResources.EMailSslCheckBoxContent();
            EMailUserAddressLabel.Content = SettingsPageResources.EMailUserAddressLabelContent();
            EMailUserNameLabel.Content = SettingsPageResources.EMailUserNameLabelContent();
            EMailUserPasswordLabel.Content = SettingsPageResources.EMailUserPasswordLabelContent();
            SendTestMailAddressLabel.Content = SettingsPageResources.SendTestMailAddressLabelContent();
            SendTestMailButton.Content = SettingsPageResources.SendTestMailButtonContent();
            LoggingLevelComboBox.ItemsSource = Enum.GetValues(typeof(LoggingLevel));
            ParallelExecutionModeComboBox.ItemsSource = Enum.GetValues(typeof(ParallelExecutionMode));
            // Bound to the shared OptionsTO.Instance, so edits land in that object as soon as the
            // bindings write them, before Save stores them.
            DataContext = OptionsTO.Instance;
        }

        private IPageController PageController { get; set; }

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
        }

        public void Show(params object[] parameters)
        {
            // Filled from the settings on every Show, so the box shows the stored language.
            LanguageTextBox.Text = Settings.Default.Language;
            PageController.GetService<ITitleService>().UpdateTitle(SettingsPageResources.WindowTitle(), this);
        }

        public bool ValidatePage(bool allowUserInteraction) => true;

        /// <summary>
        /// Leaving the page saves first and always lets it go, even when saving fails, since Save
        /// logs errors instead of throwing.
        /// </summary>
        public bool RequestHide(string nextPageToShow)
        {
            Save();
            return true;
        }

        public void Hide() { }

        public bool RequestClose() => true;

        public void Close()
        {
            // Closing saves as well, so the changes are kept whether the page is left or closed.
            Save();
        }

        private void Save()
        {
            try
            {
                Settings.Default.Language = LanguageTextBox.Text;
                // Options are stored first; if this throws, the mail settings below are not sent
                // to the service either.
                OptionsTO.Instance.Save();
                // the service mails the notifications of this user's backups through these settings
                using (NotificationSessionClient notification = new NotificationSessionClient(ClientServiceAccessor.CreateSessionService))
                {
                    // The mail settings are keyed by the BackupUserName from the options.
                    notification.ConfigureEMailForUser(OptionsTO.Instance.BackupUserName, OptionsTO.Instance.EMailOptions);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so hiding or closing the page goes on.
                Logger.Exception(e, "Could not save the options.");
            }
        }

        private void SendTestMailButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends with the e-mail options currently in memory, so unsaved edits can be tried
                // before the page is left.
                ClientServiceAccessor.HardlinkBackupService.SendTestMail(SendTestMailAddressTextBox.Text, SettingsPageResources.EMailTestSmtpSubject(), SettingsPageResources.EMailTestSmtpMessage(), OptionsTO.Instance.EMailOptions);
                MessageBoxHelper.ShowInfoMessage(SettingsPageResources.EMailTestOkMessageTitle(), SettingsPageResources.EMailTestOkMessageMessage());
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Could not send the test mail.");
                // The user sees the exception message directly, after it has been logged.
                MessageBoxHelper.ShowErrorMessage(ex.Message);
            }
        }

        private void EMailUserPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be bound, so each change is written to the e-mail
            // options by hand.
            OptionsTO.Instance.EMailOptions.SMTPPassword = EMailUserPasswordBox.Password;
        }
    }
}
