/*
 * Drives the scheduling service and the mail settings through the client accessor, as the main
 * program's schedule and settings pages do. All of it runs against the in-process service that
 * ServiceFixture starts. Schedules are saved into task files under the fixture's root and loaded
 * back or read from disk. The mail test listens on a local SMTP sink and checks that the service's
 * notification session sends to the server set for the user.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.Utilities;
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace GardeNo.Tests.Service
{
    /// <summary>The main program's schedule page and mail settings against the service as the factory builds it.</summary>
    [Collection("service")]
    public class SchedulingAndMailTests
    {
        /// <summary>
        /// The fixture is shared with the other classes of the "service" collection, so file names
        /// under its root are kept apart from theirs.
        /// </summary>
        private readonly ServiceFixture service;

        public SchedulingAndMailTests(ServiceFixture service) { this.service = service; }

        /// <summary>The schedule as the page makes it: time schedule, the weekly tab, its interval and day boxes.</summary>
        private static SchedulingTO WeeklyFromPage()
        {
            // The cast to WeeklyTriggerTO below depends on Trigger already being a weekly trigger
            // once TriggerType is set to Weekly.
            var scheduling = new SchedulingTO { SchedulingMode = SchedulingMode.TimeSchedule, TriggerType = TriggerType.Weekly };
            // An interval of 2 with only Tuesday set lets the round trip tell these values apart
            // from a default weekly trigger.
            scheduling.Trigger.Interval = 2;
            ((WeeklyTriggerTO)scheduling.Trigger).IsTuesday = true;
            return scheduling;
        }

        [Fact]
        public void WeeklyScheduleFromThePageComesBackWeekly()
        {
            string hbd = Path.Combine(service.Root, "page.hbd");
            ClientServiceAccessor.SchedulingService.SaveToScheduler(hbd, WeeklyFromPage());

            // The template passed in is empty, so every value checked below must come from the
            // saved task.
            var loaded = ClientServiceAccessor.SchedulingService.LoadFromScheduler(hbd, new SchedulingTO());
            Assert.Equal(TriggerType.Weekly, loaded.TriggerType);
            var trigger = Assert.IsType<WeeklyTriggerTO>(loaded.Trigger);
            Assert.Equal(2, trigger.Interval);
            Assert.True(trigger.IsTuesday && !trigger.IsMonday);
        }

        [Fact]
        public void SystemTaskLoadsWithoutTheLoggedOnFlag()
        {
            string hbd = Path.Combine(service.Root, "system.hbd");
            var scheduling = WeeklyFromPage();
            // The task is saved for the SYSTEM account instead of a named user.
            scheduling.UserName = "SYSTEM";
            ClientServiceAccessor.SchedulingService.SaveToScheduler(hbd, scheduling);

            // The template asks for StartOnlyIfUserIsLoggedOn, so a false result shows that the
            // load replaced it with the value for the SYSTEM task.
            var loaded = ClientServiceAccessor.SchedulingService.LoadFromScheduler(hbd, new SchedulingTO { UserName = "SYSTEM", StartOnlyIfUserIsLoggedOn = true });
            Assert.Equal(SchedulingMode.TimeSchedule, loaded.SchedulingMode);
            Assert.False(loaded.StartOnlyIfUserIsLoggedOn);
        }

        [Fact]
        public void MonthlyScheduleFromThePageKeepsItsLateDays()
        {
            string hbd = Path.Combine(service.Root, "monthly.hbd");
            var scheduling = new SchedulingTO { SchedulingMode = SchedulingMode.TimeSchedule, TriggerType = TriggerType.Monthly };
            var made = (MonthlyTriggerTO)scheduling.Trigger;
            made.AllMonths = true;
            // Both arguments carry bit 19 alone (524288). With bit n-1 standing for day n, that is
            // day 20, the day the assertion below expects.
            made.DaysInMonthPartial = new ParameterValue<uint, uint>(1u << 19, 1u << 19); // the page's box for the 20th
            ClientServiceAccessor.SchedulingService.SaveToScheduler(hbd, scheduling);

            var loaded = (MonthlyTriggerTO)ClientServiceAccessor.SchedulingService.LoadFromScheduler(hbd, new SchedulingTO()).Trigger;
            Assert.Equal(new[] { 20 }, loaded.DaysInMonth);
        }

        [Fact]
        public void MailPort587WithoutSslSurvivesSaving()
        {
            // SMTPSSL is never set, so the round trip checks that the default stays false and that
            // port 587 does not come back with SSL switched on.
            var serializer = new XmlSerializer(typeof(EMailOptionsTO));
            var written = new StringWriter();
            serializer.Serialize(written, new EMailOptionsTO { SMTPServer = "mail.example", SMTPPort = 587 });

            var read = (EMailOptionsTO)serializer.Deserialize(new StringReader(written.ToString()));
            Assert.False(read.SMTPSSL);
            Assert.Equal(587, read.SMTPPort);
        }

        [Fact]
        public void SavedTaskNamesTheProgram()
        {
            // The program path is the options' BackupApplicationLocation, which the assertion
            // below expects to end in HardlinkBackup.UI.exe.
            string hbd = Path.Combine(service.Root, "program.hbd"), program = OptionsTO.Instance.BackupApplicationLocation;
            // as SchedulingPage.SaveToScheduler does
            ClientServiceAccessor.SchedulingService.SetApplicationFileName(program);
            ClientServiceAccessor.SchedulingService.SaveToScheduler(hbd, WeeklyFromPage());

            // The fixture pointed TaskService.StoreDirectory at its own root. The task file is
            // found because its XML contains the .hbd path, and Single fails if no file or several
            // files contain it.
            string task = Directory.GetFiles(TaskService.StoreDirectory, "*.xml", SearchOption.AllDirectories).Select(File.ReadAllText).Single(x => x.Contains(hbd));
            Assert.EndsWith("HardlinkBackup.UI.exe", program);
            // The angle brackets on both sides make the program path and its directory match only
            // as the whole text of an XML element.
            Assert.Contains(">" + program + "<", task);
            Assert.Contains(">" + Path.GetDirectoryName(program) + "<", task);
        }

        [Fact]
        public void NotificationMailGoesToTheServerSetInTheMainProgram()
        {
            // Port 0 lets the system pick a free port. The mail options read that port back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = new BlockingCollection<string>();
            // The sink thread loops forever, so it is a background thread and does not hold the
            // test process open.
            new Thread(() => ServiceTests.SmtpSink(listener, received)) { IsBackground = true }.Start();
            var options = OptionsTO.Instance;
            options.BackupUserName = "mail-test"; // a user of its own: the service's notifications.set is the machine's
            options.EMailOptions.SMTPServer = "127.0.0.1";
            options.EMailOptions.SMTPPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            options.EMailOptions.EMailAddress = "backup@localhost";
            // as SettingsPage.Save does
            using (var notification = new NotificationSessionClient(ClientServiceAccessor.CreateSessionService))
                Assert.True(notification.ConfigureEMailForUser(options.BackupUserName, options.EMailOptions));

            string source = Path.Combine(service.Root, "mailsrc");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            // The backup target sits under the fixture root. NotificationMode SendMail makes the
            // finished backup send mail to the listed receivers.
            var definition = new BackupDefinitionTO { BackupMode = BackupMode.Hardlink, FileName = Path.Combine(service.Root, "mail.hbd"), TargetDirectories = new[] { Path.Combine(service.Root, "mailtarget") } };
            definition.SourceDirectories.Add(new SourceDirectoryTO(source, "Docs"));
            definition.Notifications.NotificationMode = NotificationMode.SendMail;
            definition.Notifications.NotificationEMailTo = new[] { "owner@localhost" };
            definition.Notifications.NotificationEMailSubject = "Backup done";
            definition.Notifications.NotificationEMailMessage = "Done";
            using var backup = new BackupSessionClient(ClientServiceAccessor.CreateSessionService) { DispatchAction = null };
            // GetAsBackupSettings passes the options, including the user name set above, so the
            // service can choose that user's mail settings.
            backup.ExecuteBackup(new BackupRunDefinitionTO(definition), options.GetAsBackupSettings());

            // This waits up to 60 seconds for the backup to finish and the notification to reach
            // the sink.
            Assert.True(received.TryTake(out string mail, 60000));
            Assert.Contains("owner@localhost", mail);
            Assert.Contains("Backup done", mail);
        }
    }
}
