using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using GardeNo.HardlinkBackup.UI.Services;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.Net;
using GardeNo.Net.Services;
using GardeNo.Net.Services.Client;
using GardeNo.Net.Services.Server;
using Xunit;

namespace GardeNo.Tests.Tray
{
    /// <summary>What the tray gets from the main program: its TrayIconTO through the service, and the removable-drive option.</summary>
    public class TrayStatusTests : IDisposable
    {
        // Its own port, apart from the service tests' and the tests in other worktrees.
        private const int PORT = 45321;

        // The callback session service as HardlinkBackupServiceFactory hosts it.
        private readonly SingleServiceServer<ICallbackSessionService> server = new SingleServiceServer<ICallbackSessionService>(new TcpServiceHostFactory(PORT), new CallbackSessionService());

        public TrayStatusTests() { server.Start(); }

        public void Dispose() { server.Stop(); }

        private static CallbackSessionClient Connect() =>
            new CallbackSessionClient(callback => new SingleServiceClient<ICallbackSessionService>(new TcpClientChannelFactory(PORT), callback) { OperationTimeout = TimeSpan.FromSeconds(10) });

        /// <summary>The main program's side, as TrayIconInfoProvider's constructor shares its TrayIconTO.</summary>
        private static CallbackSessionClient ShareTrayIcon(out string objectId)
        {
            var main = Connect();
            var provider = new Provider { TrayIcon = new TrayIconTO { IsUIMode = true, TooltipText = "HardlinkBackup - Daily" } };
            objectId = provider.ObjectId = main.AddSharedObject(provider.TrayIcon);
            main.AddTarget<ITrayIconInfoProvider>(provider);
            return main;
        }

        [Fact]
        public void ServiceHandsOutTheSharedTrayIconByItsId()
        {
            using var main = ShareTrayIcon(out string objectId);

            // The request the tray's GetSharedObject sends; asked on the owner's own channel, which Mono can answer.
            byte[] data = main.ServiceHolder.Service.GetObject(objectId);
            var trayIcon = (TrayIconTO)new BinaryFormatter().Deserialize(new MemoryStream(data));

            Assert.Equal("HardlinkBackup - Daily", trayIcon.TooltipText);
            Assert.True(trayIcon.IsUIMode);
        }

        [Fact(Skip = "Mono's service channel takes a callback's reply from another session's channel as a new request ('*' requires Invoker), so calls from the tray into the main program's session time out here")]
        public void TrayFetchesTheMainProgramsTrayIcon()
        {
            using var main = ShareTrayIcon(out _);

            // The tray's side, as HardlinkBackupTrayIcon.FindBestSession and SelectSession do it.
            using var tray = Connect();
            string sessionId = tray.GetAllActiveSessionIds().Single(id => tray.HasRemoteInterface<ITrayIconInfoProvider>(id));
            var remote = tray.CreateRemoteProxy<ITrayIconInfoProvider>(sessionId);
            Assert.True(remote.CanConnect(Environment.UserName, false));
            var trayIcon = tray.GetSharedObject<TrayIconTO>(remote.GetTaskIconObjectId());

            Assert.Equal("HardlinkBackup - Daily", trayIcon.TooltipText);
            Assert.True(trayIcon.IsUIMode);
        }

        [Fact]
        public void TrayReadsTheRemovableDriveOptionTheMainProgramSaves()
        {
            foreach (bool value in new[] { false, true })
            {
                OptionsTO.Instance.DetectOnlyRemovableDrives = value;
                OptionsTO.Instance.Save();
                // The tray, another program, sees what was saved, not this program's options in memory.
                OptionsTO.Instance.DetectOnlyRemovableDrives = !value;
                Assert.Equal(value, OptionsTO.DetectOnlyRemovableDrivesFromRegistry);
            }
            OptionsTO.Instance.DetectOnlyRemovableDrives = true;
        }

        /// <summary>Answers the tray's calls as TrayIconInfoProvider does, without its window.</summary>
        private sealed class Provider : ITrayIconInfoProvider
        {
            public TrayIconTO TrayIcon;
            public string ObjectId;
            public bool IsUIMode => TrayIcon.IsUIMode;
            public bool CanConnect(string userName, bool forceUIModeOnly) => Environment.UserName.Equals(userName) && (!forceUIModeOnly || IsUIMode);
            public string GetTaskIconObjectId() => ObjectId;
            public void OpenHardlinkBackupWindow() { }
            public void CloseHardlinkBackup() { }
        }
    }
}
