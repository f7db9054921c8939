/*
 * Hosts the backup service in-process on a test port and drives it through ClientServiceAccessor.
 * The scope covers the service's contracts, registry and backup set writing, the scheduler round
 * trip, session life cycles, backup and restore with callbacks, mail and toast notifications,
 * reminders and resuming sessions from a snapshot file. ServiceFixture is created once for the
 * "service" collection and starts the service before any test in the collection runs. It stops the
 * service after all of them have run. SmtpSink is a minimal SMTP server that records each message
 * so mail tests can inspect what the service sent. Tests in the collection share one service and
 * one temporary root, so each test uses its own file names under that root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.Service.Server;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Net;
using GardeNo.Worker;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace GardeNo.Tests.Service
{
    /// <summary>The service as HardlinkBackupServiceFactory builds it, hosted in this process on a test port.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The base port for the service. Each contract gets its own port derived from it, as the
        /// port tests check.
        /// </summary>
        public const int PORT = 49686;
        /// <summary>
        /// A new GUID per fixture keeps the temporary root apart from earlier runs.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Order matters here. The task store and the file-system access are set before the service
        /// starts so that it uses them, and the client accessor is set up last, on the same port
        /// the host uses.
        /// </summary>
        public ServiceFixture()
        {
            Directory.CreateDirectory(Root);
            TaskService.StoreDirectory = Path.Combine(Root, "tasks");
            FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);
            HardlinkBackupServiceFactory.Start("ServiceTests", new TcpServiceHostFactory(PORT), false);
            ClientServiceAccessor.Initialize(new ServiceCommunicationSettingsTO { TcpPort = PORT, CommunicationTimeout = TimeSpan.FromSeconds(10) });
        }

        /// <summary>
        /// The service stops before the root is deleted, so the recursive delete does not race the
        /// service's own writes into it.
        /// </summary>
        public void Dispose()
        {
            HardlinkBackupServiceFactory.Stop("ServiceTests");
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// xUnit gives every class marked [Collection("service")] the same ServiceFixture instance. It
    /// runs those classes one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service) { this.service = service; }

        /// <summary>
        /// The session-management contract, used to list, query and close sessions from outside a
        /// session client.
        /// </summary>
        private static ISessionManagementService Sessions => ClientServiceAccessor.SessionManagementService;

        [Fact]
        public void ServiceAnswers() => Assert.True(ClientServiceAccessor.HardlinkBackupService.CheckIsAvailable());

        [Fact]
        public void EachContractHasItsOwnPort()
        {
            var contracts = new[] { typeof(IHardlinkBackupService), typeof(ISchedulingService), typeof(GardeNo.Net.Services.ICallbackSessionService), typeof(ISessionManagementService), typeof(ISessionService) };
            // Five contracts must map to five different ports through the same helper the hosts
            // use.
            Assert.Equal(5, contracts.Select(c => WcfServiceHelper.GetServicePort(ServiceFixture.PORT, c)).Distinct().Count());
        }

        [Fact]
        public void WriteBackupSetWritesTheSetFile()
        {
            string directory = Path.Combine(service.Root, "target", "2024-05-01 Daily");
            // The service writes the set file into a directory that does not exist yet, and
            // reading it back must give the same backup name.
            Assert.True(ClientServiceAccessor.HardlinkBackupService.WriteBackupSet(new BackupSetTO(directory, "Daily")));
            Assert.Equal("Daily", BackupSetTO.Read(directory).BackupName);
        }

        [Fact]
        public void RegistryValueLandsInLocalMachine()
        {
            ClientServiceAccessor.HardlinkBackupService.SaveLocalMachineRegistryKey(@"SOFTWARE\GardeNo\Tests", "Text", "value");
            // An int value is saved beside the string. The assertion compares with the int 7, so
            // the value must come back as a number, not as text.
            ClientServiceAccessor.HardlinkBackupService.SaveLocalMachineRegistryKey(@"SOFTWARE\GardeNo\Tests", "Number", 7);
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GardeNo\Tests"))
            {
                Assert.Equal("value", key.GetValue("Text"));
                Assert.Equal(7, key.GetValue("Number"));
            }
        }

        [Fact]
        public void ScheduleRoundTrip()
        {
            var scheduling = ClientServiceAccessor.SchedulingService;
            string hbd = Path.Combine(service.Root, "weekly.hbd");
            // The start is ten days back at 21:30 (21.5 hours after midnight), so the next run
            // must be computed forward from a past start.
            var start = DateTime.Today.AddDays(-10).AddHours(21.5);
            // The program file name is set before saving, as the scheduling page does.
            scheduling.SetApplicationFileName("/opt/app/HardlinkBackup.exe");
            scheduling.SaveToScheduler(hbd, new SchedulingTO
            {
                SchedulingMode = SchedulingMode.TimeSchedule, TriggerType = TriggerType.Weekly, StartTime = start, UserName = "backup", Password = "pw",
                Trigger = new WeeklyTriggerTO { Interval = 1, IsMonday = true, IsThursday = true }
            });

            // The template's SchedulingMode and TriggerType are left at their defaults, so the
            // asserted values come from the task.
            var loaded = scheduling.LoadFromScheduler(hbd, new SchedulingTO { Trigger = new WeeklyTriggerTO() });
            var trigger = (WeeklyTriggerTO)loaded.Trigger;
            Assert.Equal(SchedulingMode.TimeSchedule, loaded.SchedulingMode);
            Assert.Equal(TriggerType.Weekly, loaded.TriggerType);
            Assert.Equal(start, loaded.StartTime);
            Assert.True(trigger.IsMonday && trigger.IsThursday && !trigger.IsTuesday);

            // With interval 1 on Monday and Thursday, the next run lies within seven days and at
            // the start's time of day, 21:30.
            DateTime next = scheduling.GetNextExecutionTime(hbd);
            Assert.True(next > DateTime.Now && next <= DateTime.Now.AddDays(7));
            Assert.Contains(next.DayOfWeek, new[] { DayOfWeek.Monday, DayOfWeek.Thursday });
            Assert.Equal(start.TimeOfDay, next.TimeOfDay);
            // The list of all scheduled backups must report the same next time as the single-file
            // query.
            Assert.Equal(next, scheduling.GetAllScheduledBackups().Single(b => b.FileName == hbd).NextExecutionTime);

            Assert.True(scheduling.RemoveFromScheduler(hbd));
            // Once the task is removed, DateTime.MinValue stands for "not scheduled". Loading with
            // a TimeSchedule template comes back as None.
            Assert.Equal(DateTime.MinValue, scheduling.GetNextExecutionTime(hbd));
            Assert.Equal(SchedulingMode.None, scheduling.LoadFromScheduler(hbd, new SchedulingTO { SchedulingMode = SchedulingMode.TimeSchedule }).SchedulingMode);
        }

        [Fact]
        public void SessionLifeCycle()
        {
            using var client = new BackupSessionClient(ClientServiceAccessor.CreateSessionService);
            // A new session starts in Init and belongs to the user running the tests.
            Assert.Equal(SessionState.Init, client.SessionState);
            Assert.Equal(Environment.UserName, client.UserName);
            // Session infos are filtered by the session's interface type and matched by id. The
            // reported type is the interface, not the implementation.
            var info = Sessions.GetAllSessionInfos(TypeName.Create(typeof(IBackupSession))).Single(i => i.SessionId == client.SessionId);
            Assert.Equal(typeof(IBackupSession), info.SessionType);

            Sessions.CloseSession(client.SessionId);
            // After CloseSession the id no longer appears when all ids are listed.
            Assert.DoesNotContain(client.SessionId, Sessions.GetAllSessionIds(null));
        }

        [Fact]
        public void UnknownSessionIdIsRefused()
        {
            using var client = new RestoreSessionClient(ClientServiceAccessor.CreateSessionService, "no-such-session");
            // The client was built with an id the service does not know, so its call returns null
            // instead of throwing.
            Assert.Null(client.GetOverallBackupSummary(true)); // not connected
            // A direct call with the unknown id reaches the service. The error comes back as a
            // typed fault whose detail holds an ArgumentException.
            var fault = Assert.Throws<FaultException<ExceptionFault>>(() => ClientServiceAccessor.CreateSessionService(new object()).GetSessionState("no-such-session"));
            Assert.IsType<ArgumentException>(fault.Detail.Exception);
        }

        [Fact]
        public void BackupAndRestoreRunInSessionsWithCallbacks()
        {
            string source = Path.Combine(service.Root, "src"), restored = Path.Combine(service.Root, "restored");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "beta");
            // The same definition is built twice: once with the source folder to back up, once
            // with the restore folder as the place to restore into.
            Func<string, BackupDefinitionTO> definition = folder =>
            {
                var d = new BackupDefinitionTO { BackupMode = BackupMode.Hardlink, FileName = Path.Combine(service.Root, "job.hbd"), TargetDirectories = new[] { Path.Combine(service.Root, "target") } };
                d.SourceDirectories.Add(new SourceDirectoryTO(folder, "Docs"));
                // The naming rule "{name}" names the set directory after BackupName, so "one"
                // gives target/one. b.txt then lies at target/one/Docs/sub/b.txt.
                d.BackupOptions.BackupSetNamingRule = "{name}";
                return d;
            };

            using var backup = new BackupSessionClient(ClientServiceAccessor.CreateSessionService) { DispatchAction = null };
            var states = new System.Collections.Concurrent.ConcurrentQueue<WorkerState>();
            var ended = new ManualResetEventSlim();
            backup.WorkerStateChanged += (s, state) => states.Enqueue(state);
            // Terminated marks the session's end. The wait below blocks until this handler sets
            // the event.
            backup.SessionStateChanged += (s, state) => { if (state == SessionState.Terminated) ended.Set(); };
            var run = new BackupRunDefinitionTO(definition(source));
            run.BackupTargets[0].TargetBackupSetTO.BackupName = "one";
            backup.ExecuteBackup(run, new BackupSettingsTO());
            Assert.True(ended.Wait(60000));
            // The queue gathers every state the callback reported. FinishedSuccessful must be
            // among them and also be the client's last known state.
            Assert.Contains(WorkerState.FinishedSuccessful, states);
            Assert.Equal(WorkerState.FinishedSuccessful, backup.WorkerState);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(service.Root, "target", "one", "Docs", "sub", "b.txt")));

            using var restore = new RestoreSessionClient(ClientServiceAccessor.CreateSessionService) { DispatchAction = null };
            var restoreEnded = new ManualResetEventSlim();
            restore.SessionStateChanged += (s, state) => { if (state == SessionState.Terminated) restoreEnded.Set(); };
            // The set is read from the directory the backup created, target/one.
            var set = BackupSetTO.Read(Path.Combine(service.Root, "target", "one"));
            // All three restore modes are combined, so a.txt comes back whether it counts as
            // deleted, changed or unchanged.
            restore.ExecuteRestore(new BackupRestoreDefinitionTO(definition(restored), set) { RestoreMode = RestoreMode.DeletedFiles | RestoreMode.ChangedFiles | RestoreMode.UnchangedFiles }, new BackupSettingsTO());
            Assert.True(restoreEnded.Wait(60000));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(restored, "a.txt")));

            // A finished session closes itself once FINISHED_SESSION_ALIVE_TIMEOUT is over or another session is disposed.
            using (var other = new BackupSessionClient(ClientServiceAccessor.CreateSessionService))
                Sessions.CloseSession(other.SessionId);
            // This polls for up to ten seconds until the finished backup session's id leaves the
            // list.
            Assert.True(SpinWait.SpinUntil(() => !Sessions.GetAllSessionIds(null).Contains(backup.SessionId), 10000));
        }

        [Fact]
        public void DaemonSessionsRunFromTheStart()
        {
            foreach (var type in new[] { typeof(INotificationSession), typeof(IRemindersSession) })
            {
                // Daemon sessions already exist when the service starts. Each type has one, whose
                // id the service returns.
                string id = Sessions.GetDeamonSessionId(TypeName.Create(type));
                Assert.Equal(SessionState.Executing, Sessions.GetAllSessionInfos(TypeName.Create(type)).Single(i => i.SessionId == id).SessionState);
            }
        }

        [Fact]
        public void MailAndMessagesReachSmtpAndCallback()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = new System.Collections.Concurrent.BlockingCollection<string>();
            new Thread(() => SmtpSink(listener, received)) { IsBackground = true }.Start();
            var mail = new EMailOptionsTO { SMTPServer = "127.0.0.1", SMTPPort = ((IPEndPoint)listener.LocalEndpoint).Port, EMailAddress = "service@localhost" };

            // The test mail goes straight through the SMTP settings passed in, without any
            // session.
            ClientServiceAccessor.HardlinkBackupService.SendTestMail("admin@localhost", "Test", "Hello", mail);
            Assert.True(received.TryTake(out string first, 10000));
            Assert.Contains("admin@localhost", first);

            using var notification = new NotificationSessionClient(ClientServiceAccessor.CreateSessionService) { DispatchAction = null };
            var added = new ManualResetEventSlim();
            notification.MessageAdded += (s, r) => added.Set();
            // The notification session's default mail settings must be configured before the mail
            // receiver of the message can be served.
            Assert.True(notification.ConfigureEMailDefault(mail));
            var message = new MessageTO { Sender = Environment.UserName, Title = "Backup finished", Text = "Done" };
            message.AddReceivers(MessageTO.PROTOCOL_EMAIL, new[] { "owner@localhost" });
            // One message carries two receivers: an e-mail address, which goes out through SMTP,
            // and a toast receiver, which is kept for retrieval.
            message.AddReceivers(MessageTO.PROTOCOL_TOAST, new[] { "desk" });
            notification.SendMessage(message);

            Assert.True(received.TryTake(out string second, 10000));
            Assert.Contains("Backup finished", second);
            Assert.True(added.Wait(10000));
            // The first retrieval returns the toast message. The second returns nothing, so
            // retrieving takes messages out of the session.
            Assert.Equal("Backup finished", notification.RetrieveMessagesByProtocol(MessageTO.PROTOCOL_TOAST).Single().Title);
            Assert.Empty(notification.RetrieveMessagesByProtocol(MessageTO.PROTOCOL_TOAST));
        }

        [Fact]
        public void ReminderIsKept()
        {
            using var reminders = new RemindersSessionClient(ClientServiceAccessor.CreateSessionService);
            var message = new MessageTO { Sender = "service@localhost", Title = "Reminder", Text = "Plug in the disk" };
            message.AddReceivers(MessageTO.PROTOCOL_EMAIL, new[] { "owner@localhost" });
            // The reminder is set for a week ahead and only its acceptance is checked.
            Assert.True(reminders.SetReminder(Path.Combine(service.Root, "weekly.hbd"), DateTime.Now.AddDays(7), message));
        }

        public interface ISnapshotTestSession : ISession { }

        /// <summary>
        /// A session type this test registers itself, passing the base constructor's arguments
        /// through unchanged.
        /// </summary>
        public class SnapshotTestSession : AbstractSession, ISnapshotTestSession
        {
            public SnapshotTestSession(Type sessionType, string sessionId, int clientProcessId, string userName, ISessionServiceService sessionService)
                : base(sessionType, sessionId, clientProcessId, userName, sessionService) { }
        }

        [Fact]
        public void SnapshotResumeGoesOnAfterASessionOfAnUnknownType()
        {
            string file = Path.Combine(service.Root, "sessions.snap");
            using (var stream = File.Create(file))
                foreach (var type in new[] { typeof(IRestoreSession), typeof(ISnapshotTestSession) })
                {
                    var info = new MemoryStream();
                    new System.Runtime.Serialization.DataContractSerializer(typeof(SessionInfoTO)).WriteObject(info, new SessionInfoTO { SessionType = type, Name = "job.hbd", UserName = "backup" });
                    GardeNo.Utilities.Serialization.StreamExtension.Write(stream, (int)info.Length);
                    stream.Write(info.ToArray(), 0, (int)info.Length);
                    GardeNo.Utilities.Serialization.StreamExtension.Write(stream, 1);
                    stream.WriteByte(0);
                }

            // A separate SessionService reads the file, not the fixture's. The only type it gets
            // registered is the test session, so the IRestoreSession record comes first with no
            // implementation, and resuming must still reach the second record.
            using var sessions = new SessionService(file);
            sessions.RegisterSessionImplementation<ISnapshotTestSession, SnapshotTestSession>();
            sessions.ResumeFromSnapShot();
            Assert.Equal("job.hbd", sessions.GetAllSessionInfos(TypeName.Create(typeof(ISnapshotTestSession))).Single().Name);
        }

        /// <summary>Accepts SMTP sessions and hands each message's envelope and data on.</summary>
        internal static void SmtpSink(TcpListener listener, System.Collections.Concurrent.BlockingCollection<string> received)
        {
            // The loop never ends. The thread is a background thread, so it ends with the process.
            while (true)
            {
                // Clients are served one at a time. The next client is accepted only after the
                // current one sends QUIT or closes the connection.
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.WriteLine("220 sink");
                    var text = new System.Text.StringBuilder();
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        // The upper-cased text is only used for matching commands. The line itself
                        // is recorded as sent.
                        string command = line.ToUpperInvariant();
                        text.AppendLine(line);
                        // Only a line that is exactly DATA opens the message body. Lines such as
                        // MAIL FROM and RCPT TO get 250 and are recorded as envelope.
                        if (command == "DATA")
                        {
                            writer.WriteLine("354 go on");
                            while ((line = reader.ReadLine()) != null && line != ".") text.AppendLine(line);
                            // The recorded text includes the envelope lines, which is why tests
                            // can find the receiver's address as well as the subject.
                            received.Add(text.ToString());
                        }
                        // After the body, the same reply line sends the 250 that accepts the
                        // message.
                        writer.WriteLine(command == "QUIT" ? "221 bye" : "250 ok");
                        if (command == "QUIT") break;
                    }
                }
            }
        }
    }
}
