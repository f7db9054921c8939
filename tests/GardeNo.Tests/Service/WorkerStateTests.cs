/*
 * Runs long backups through a backup session to check the worker states a client reads from it.
 * One test checks that an abort ends the session as aborted. The other checks that a pause is
 * reported while paused and that a resume runs on to success. StartBackup builds the source tree
 * and starts the backup. Event handlers collect every reported state and signal when the session
 * terminates, so each test can wait on them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.Worker;
using Xunit;

namespace GardeNo.Tests.Service
{
    /// <summary>Worker states as 006's BackupController reads them from a backup session.</summary>
    [Collection("service")]
    public class WorkerStateTests
    {
        private readonly ServiceFixture service;

        public WorkerStateTests(ServiceFixture service) { this.service = service; }

        /// <summary>Starts a backup of a tree big enough to be paused or aborted while it runs.</summary>
        private BackupSessionClient StartBackup(string name, ConcurrentQueue<WorkerState> states, ManualResetEventSlim ended)
        {
            // Both tests use the same "many" folder under the shared root. A second call only
            // writes the files again, while targets stay apart by name.
            string source = Path.Combine(service.Root, "many");
            Directory.CreateDirectory(source);
            // 1500 files of 50000 one-byte characters come to about 75 MB. That keeps the backup
            // running long enough to be paused or aborted midway.
            for (int i = 0; i < 1500; i++)
                File.WriteAllText(Path.Combine(source, "f" + i), new string('x', 50000));
            var definition = new BackupDefinitionTO { BackupMode = BackupMode.Hardlink, FileName = Path.Combine(service.Root, name + ".hbd"), TargetDirectories = new[] { Path.Combine(service.Root, name) } };
            definition.SourceDirectories.Add(new SourceDirectoryTO(source, "Many"));
            var client = new BackupSessionClient(ClientServiceAccessor.CreateSessionService) { DispatchAction = null };
            client.WorkerStateChanged += (s, state) => states.Enqueue(state);
            client.SessionStateChanged += (s, state) => { if (state == SessionState.Terminated) ended.Set(); };
            // ExecuteBackup returns while the backup runs. The caller waits on the queue and the
            // event.
            client.ExecuteBackup(new BackupRunDefinitionTO(definition), new BackupSettingsTO());
            return client;
        }

        [Fact]
        public void SessionStaysOpenUntilAnAbortEndsItAsCancel()
        {
            var states = new ConcurrentQueue<WorkerState>();
            var ended = new ManualResetEventSlim();
            using var client = StartBackup("aborted", states, ended);
            // The abort comes only after Running has been seen, so it hits a backup that is under
            // way.
            Assert.True(SpinWait.SpinUntil(() => states.Contains(WorkerState.Running), 30000));
            // 006 closes its session on these states (BackupController.GetBackupSessionClient)
            Assert.DoesNotContain(states, s => s == WorkerState.Disposing_Error || s == WorkerState.Disposing_Aborted || s == WorkerState.Disposing_Success);

            client.Abort("Aborted by user");
            Assert.True(ended.Wait(60000));
            // After termination the client's last state must be Disposing_Aborted, the state the
            // comment above lists among those that close a session.
            Assert.Equal(WorkerState.Disposing_Aborted, client.WorkerState);
        }

        [Fact]
        public void PausedIsReportedWhilePaused()
        {
            var states = new ConcurrentQueue<WorkerState>();
            var ended = new ManualResetEventSlim();
            using var client = StartBackup("paused", states, ended);
            Assert.True(SpinWait.SpinUntil(() => states.Contains(WorkerState.Running), 30000));

            client.PauseExecution("Paused by user");
            // The pause may take effect only after the current work, so this polls for up to two
            // minutes.
            Assert.True(SpinWait.SpinUntil(() => client.WorkerState == WorkerState.Paused, 120000));
            // The state queried directly from the service must match the state the client took
            // from callbacks.
            Assert.Equal(WorkerState.Paused, client.QueryWorkerStatus().WorkerState);

            client.ResumeExecution();
            Assert.True(ended.Wait(120000));
            // After the resume, the same backup must run to the end and finish successfully.
            Assert.Equal(WorkerState.FinishedSuccessful, client.WorkerState);
        }
    }
}
