/*
 * Edits the Scheduling part of the open backup definition, which it reads again from the
 * definition editor service on every access rather than holding it. The constructor builds check
 * boxes for weekdays, months and days of the month and binds them to properties of the Trigger of
 * the DataContext; Show sets that context to the current Scheduling. LoadFromScheduler and
 * SaveToScheduler move the settings between that object and the scheduling service, keyed by the
 * definition file name. As IScheduleEditor the page also supplies the scheduling description that
 * the overview page joins into its document.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.Logging;
using GardeNo.UI.Converter;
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
            OnceTab.Header = SchedulingPageResources.OnceTabHeader();
            HourlyTab.Header = SchedulingPageResources.HourlyTabHeader();
            DailyTab.Header = SchedulingPageResources.DailyTabHeader();
            WeeklyTab.Header = SchedulingPageResources.WeeklyTabHeader();
            MonthlyTab.Header = SchedulingPageResources.MonthlyTabHeader();
            OnceLabel.Content = SchedulingPageResources.OnceLabelContent();
            TodayButton.Content = SchedulingPageResources.TodayButtonContent();
            RepeatHourlyLabel.Content = SchedulingPageResources.RepeatHourlyLabelContent();
            RepeatHourlyLabel2.Content = SchedulingPageResources.RepeatHourlyLabel2Content();
            RepeatDailyLabel.Content = SchedulingPageResources.RepeatDailyLabelContent();
            RepeatDailyLabel2.Content = SchedulingPageResources.RepeatDailyLabel2Content();
            RepeatWeeklyLabel.Content = SchedulingPageResources.RepeatWeeklyLabelContent();
            RepeatWeeklyLabel2.Content = SchedulingPageResources.RepeatWeeklyLabel2Content();
            MonthlyLabel.Content = SchedulingPageResources.MonthlyLabelContent();
            MonthsLabel.Content = SchedulingPageResources.MonthsLabelContent();
            RepeatMonthlyAllMonthsCheckBox.Content = SchedulingPageResources.RepeatMonthlyAllMonthsCheckBoxContent();
            DaysLabel.Content = SchedulingPageResources.DaysLabelContent();
            // the trigger's days and months (WeeklyTriggerTO.IsMonday..., MonthlyTriggerTO.IsJanuary..., the days' bits)
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                // DayOfWeek runs from Sunday as 0 to Saturday as 6, the same order as DayNames, so
                // the cast picks the localized name; the binding path uses the enum name, as in
                // "Trigger.IsMonday".
                AddCheckBox(WeekdaysPanel, CultureInfo.CurrentCulture.DateTimeFormat.DayNames[(int)day], new Binding("Trigger.Is" + day));
            }
            for (int month = 1; month <= 12; month++)
            {
                // The label is the month name in the current culture, while the binding path uses
                // the invariant name, so month 1 binds to "Trigger.IsJanuary" whatever the display
                // language.
                AddCheckBox(MonthsPanel, CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month), new Binding("Trigger.Is" + CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month)));
            }
            for (int day = 1; day <= 31; day++)
            {
                // Every day binds to the same DaysInMonthPartial value with its zero-based index
                // as converter parameter: day 1 passes 0, day 31 passes 30.
                AddCheckBox(DaysPanel, day, new Binding("Trigger.DaysInMonthPartial") { Converter = ParameterValueBitMaskToBooleanConverter.Instance, ConverterParameter = day - 1 });
            }
        }

        private static void AddCheckBox(Panel panel, object content, Binding binding)
        {
            CheckBox box = new CheckBox { Content = content };
            // The binding path is relative, so it resolves against the DataContext that Show sets
            // later.
            box.SetBinding(ToggleButton.IsCheckedProperty, binding);
            panel.Children.Add(box);
        }

        private IPageController PageController { get; set; }

        /// <summary>
        /// Read anew on every use, so it always refers to the definition the editor holds at that
        /// moment.
        /// </summary>
        private SchedulingTO Scheduling => PageController.GetService<IBackupDefinitionEditor>().BackupDefinition.Scheduling;

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
        }

        public void Show(params object[] parameters)
        {
            // Set on every Show, so the bindings follow the definition currently open in the
            // editor.
            DataContext = Scheduling;
            PageController.GetService<ITitleService>().UpdateTitle(PageController.GetService<IBackupDefinitionEditor>().NiceFileName, this);
        }

        public bool ValidatePage(bool allowUserInteraction) => true;

        public bool RequestHide(string nextPageToShow) => true;

        public void Hide() { }

        public bool RequestClose() => true;

        public void Close() { }

        private void TodayButtonClick(object sender, RoutedEventArgs e)
        {
            // Keeps the time of day and moves only the date: a start time of 22:30 on an earlier
            // day becomes today at 22:30.
            Scheduling.StartTime = DateTime.Today + Scheduling.StartTime.TimeOfDay;
        }

        private void UserPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so each
            // change is copied into the scheduling by hand.
            Scheduling.Password = UserPasswordBox.Password;
        }

        /// <summary>Takes over the task scheduler's settings for the open backup definition file.</summary>
        public void LoadFromScheduler()
        {
            IBackupDefinitionEditor editor = PageController.GetService<IBackupDefinitionEditor>();
            // A definition that was never saved has no file name and so no scheduler entry to
            // read; the current settings stay.
            if (editor.FileName == null)
            {
                return;
            }
            try
            {
                // The service gets the current settings along with the file name. A null result
                // leaves them unchanged; otherwise its values are copied into the existing object,
                // which the bindings keep pointing at.
                SchedulingTO scheduling = ClientServiceAccessor.SchedulingService.LoadFromScheduler(editor.FileName, Scheduling);
                if (scheduling != null)
                {
                    Scheduling.CopyFrom(scheduling);
                }
            }
            catch (Exception e)
            {
                // A failure to read is only logged, and the page keeps the settings it had.
                Logger.Exception(e, "Could not read the scheduling of \"{0}\"", editor.FileName);
            }
        }

        /// <summary>Schedules the saved backup definition file, or removes it from the scheduler.</summary>
        public void SaveToScheduler(string definitionFileName)
        {
            // An unscheduled definition is removed from the scheduler under this file name instead
            // of being saved.
            if (Scheduling.IsScheduled)
            {
                // the task runs this program: its location as the options hand it to the service
                ClientServiceAccessor.SchedulingService.SetApplicationFileName(OptionsTO.Instance.BackupApplicationLocation);
                // The application file name is handed to the service before the save, so the task
                // it creates uses the location from the options.
                ClientServiceAccessor.SchedulingService.SaveToScheduler(definitionFileName, Scheduling);
            }
            else
            {
                ClientServiceAccessor.SchedulingService.RemoveFromScheduler(definitionFileName);
            }
        }

        /// <summary>
        /// Built anew from the resource string on each read.
        /// </summary>
        public FlowDocument SchedulingDescription => FlowDocumentHelper.BuildFromContentString(SchedulingPageResources.SchedulingDescription());
    }
}
