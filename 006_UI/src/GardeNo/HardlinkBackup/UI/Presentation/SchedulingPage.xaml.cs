using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Logging;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.Services;
using GardeNo.UI.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>
    /// The scheduling of the open backup definition; reads and writes it through the service's scheduling
    /// service (the system task scheduler).
    /// </summary>
    public partial class SchedulingPage : UserControl, IPage, IScheduleEditor
    {
        public static readonly string NAME = typeof(SchedulingPage).Name;

        public SchedulingPage()
        {
            InitializeComponent();
            ScheduleToggleLabel.Content = SchedulingPageResources.ScheduleToggleLabelContent();
            TriggerGroupLabel.Content = SchedulingPageResources.TriggerGroupLabelContent();
            StartTimeLabel.Content = SchedulingPageResources.StartTimeLabelContent();
            OptionsGroupLabel.Content = SchedulingPageResources.OptionsGroupLabelContent();
            StartWhenAvailableCheckBox.Content = SchedulingPageResources.StartWhenAvailableCheckBoxContent();
            StartOnlyIfUserIsLoggedOnCheckBox.Content = SchedulingPageResources.StartOnlyIfUserIsLoggedOnCheckBoxContent();
            StartOnlyOnMainsOperationCheckBox.Content = SchedulingPageResources.StartOnlyOnMainsOperationCheckBoxContent();
            AllowReactivationCheckBox.Content = SchedulingPageResources.AllowReactivationCheckBoxContent();
            UserNameLabel.Content = SchedulingPageResources.UserNameLabelContent();
            UserPasswordLabel.Content = SchedulingPageResources.UserPasswordLabelContent();
            SchedulingModeComboBox.ItemsSource = Enum.GetValues(typeof(SchedulingMode));
            TriggerTypeComboBox.ItemsSource = Enum.GetValues(typeof(TriggerType));
        }

        private IPageController PageController { get; set; }

        private SchedulingTO Scheduling => PageController.GetService<IBackupDefinitionEditor>().BackupDefinition.Scheduling;

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
        }

        public void Show(params object[] parameters)
        {
            DataContext = Scheduling;
            PageController.GetService<ITitleService>().UpdateTitle(PageController.GetService<IBackupDefinitionEditor>().NiceFileName, this);
        }

        public bool ValidatePage(bool allowUserInteraction) => true;

        public bool RequestHide(string nextPageToShow) => true;

        public void Hide() { }

        public bool RequestClose() => true;

        public void Close() { }

        private void UserPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            Scheduling.Password = UserPasswordBox.Password;
        }

        /// <summary>Takes over the task scheduler's settings for the open backup definition file.</summary>
        public void LoadFromScheduler()
        {
            IBackupDefinitionEditor editor = PageController.GetService<IBackupDefinitionEditor>();
            if (editor.FileName == null)
            {
                return;
            }
            try
            {
                SchedulingTO scheduling = ClientServiceAccessor.SchedulingService.LoadFromScheduler(editor.FileName, Scheduling);
                if (scheduling != null)
                {
                    Scheduling.CopyFrom(scheduling);
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Could not read the scheduling of \"{0}\"", editor.FileName);
            }
        }

        /// <summary>Schedules the saved backup definition file, or removes it from the scheduler.</summary>
        public void SaveToScheduler(string definitionFileName)
        {
            if (Scheduling.IsScheduled)
            {
                ClientServiceAccessor.SchedulingService.SaveToScheduler(definitionFileName, Scheduling);
            }
            else
            {
                ClientServiceAccessor.SchedulingService.RemoveFromScheduler(definitionFileName);
            }
        }

        public FlowDocument SchedulingDescription => FlowDocumentHelper.BuildFromContentString(SchedulingPageResources.SchedulingDescription());
    }
}
