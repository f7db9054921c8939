/*
 * Entry point and process-wide state for the desktop client. Main sets up logging and settings,
 * connects the service client and applies the UI language, then either runs one command-line task
 * and ends (start the service, register a license token, or write settings) or starts the WPF
 * application. On startup the application hooks fatal-error handling and, behind an optional
 * splash screen, validates parameters, may check for updates, waits for the backup service and
 * opens the main window. License data lives in a lazily built static LicenseRegistry shared by
 * these steps. A separate checker polls the service with retries and otherwise tries to start it
 * or offers a repair.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Media.Effects;

using GardeNo.HardlinkBackup.Service;
using GardeNo.HardlinkBackup.UI.Presentation;
using GardeNo.License;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.States;
using GardeNo.Threading;
using GardeNo.UI.Utilities;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Windows;
using GardeNo.HardlinkBackup.UI.Properties;
using GardeNo.UI.Resources;
using GardeNo.Utilities;

using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;
using SplashScreen = GardeNo.UI.Dialogs.SplashScreen;

namespace GardeNo.HardlinkBackup.UI
{
    /// <summary>
    /// Every member is static, so the class holds state that lasts for the whole process.
    /// </summary>
    public sealed class HardlinkBackup
    {
        /// <summary>
        /// In-process service instance; created only by StartHardlinkBackupService, and stopped in
        /// App_Exit when set.
        /// </summary>
        private static HardlinkBackupService s_BackupService;
        /// <summary>
        /// 0 until the first StartHardlinkBackupService call swaps it to 1; it is never reset, so
        /// the in-process service starts at most once.
        /// </summary>
        private static int s_BackupServiceStarting = 0;

        #region Application (license) registration handling

        /// <summary>
        /// Built on first read of the LicenseRegistry property.
        /// </summary>
        private static LicenseRegistry s_LicenseRegistry = null;
        /// <summary>
        /// These three types are handed to LicenseRegistry as its known types, with FREE_LICENSE
        /// also passed as the initial type.
        /// </summary>
        public static readonly LicenseType FREE_LICENSE = new LicenseType(@"Free", @"HardlinkBackup Free Edition", 0);
        public static readonly LicenseType LIMITED_LICENSE = new LicenseType(@"Tryout", @"HardlinkBackup Tryout Edition", 1);
        public static readonly LicenseType REGULAR_LICENSE = new LicenseType(@"Retail", @"HardlinkBackup Retail Edition", 2);

        /// <summary>
        /// Only this mutable part can be changed; it starts true.
        /// </summary>
        private static readonly MutableBooleanState s_ApplicationIsValidatedState = new MutableBooleanState(true);
        /// <summary>
        /// The external part is fixed at type load from the command line, so the AND is true only
        /// when the run was validated externally and the mutable part is still true.
        /// </summary>
        private static readonly ANDBooleanState s_ApplicationIsValidatedExternally = ANDBooleanState.Create(s_ApplicationIsValidatedState, (ApplicationParameters.Instance.IsValidatedExternally ? ConstantBooleanState.TrueBooleanState : ConstantBooleanState.FalseBooleanState));

        /// <summary>
        /// The setter writes only the mutable part, so setting true has no effect when the run was
        /// not validated externally; setting false turns the value off in every case.
        /// </summary>
        public static bool ApplicationIsValidated
        {
            get
            {
                return s_ApplicationIsValidatedExternally.Value;
            }
            set
            {
                s_ApplicationIsValidatedState.SetValue(value);
            }
        }
        public static IBooleanState ApplicationIsValidatedState { get { return s_ApplicationIsValidatedExternally; } }

        /// <summary>
        /// Set when the first registry save of a new installation ID fails; App_Exit then retries
        /// the save.
        /// </summary>
        private static bool s_UpgradeSettingsFailed = false;
        #endregion

        /// <summary>
        /// Thin wrapper over the process exit code; the Environment.Exit calls in this file pass
        /// their codes directly instead.
        /// </summary>
        public static int ExitCode
        {
            get
            {
                return Environment.ExitCode;
            }
            set
            {
                Environment.ExitCode = value;
            }
        }
        [STAThread]
        public static void Main()
        {
            // The log adapter is installed first so every later step, including failures, can be
            // logged.
            LogManager.Install(new FileLogAdapter());
            FileLogAdapter.MaintainLogDirectory(10);
            LogManager.LogFilter = Settings.Default.LogFilter;
            var assembly = AssemblyHelper.GetAssembly();
            Logger.Info(@"*** {0} {1} starting", AssemblyHelper.GetAssemblyTitle(assembly), AssemblyHelper.GetAssemblyVersionAsString(assembly));
            Engine.Compatibility.Installer.InstallAll();
            Engine.IO.FileSystem.InstallFileSystemAccess(Engine.IO.Alpha.AlphaFileSystemAccess.Factory);

            // ApplicationSettingsBase.Upgrade copies values from the previous settings version;
            // the flag is cleared so this runs once, but if the save fails it is only logged and
            // the upgrade runs again on the next start.
            if (Settings.Default.CallUpgradeSettings)
            {
                Logger.Info(@"Upgrading settings");
                Settings.Default.Upgrade();
                Settings.Default.CallUpgradeSettings = false;
                try { Settings.Default.Save(); } catch (Exception ex) { Logger.Exception(LogLevel.Error, ex, @"Error storing settings"); }
            }

            // Set before Initialize so the client connects using the port choice from the command
            // line.
            Settings.Default.ServiceCommSettings.UseUserPort = ApplicationParameters.Instance.ManualServicePort;
            Engine.Service.Client.ClientServiceAccessor.Initialize(Settings.Default.ServiceCommSettings);
            // Without a separate service, the service runs inside this process on a background
            // thread.
            if (!Settings.Default.ServiceCommSettings.UseService)
            {
                StartHardlinkBackupService();
            }

            // An unknown culture name throws and is ignored, leaving the system culture in place.
            if ( !string.IsNullOrEmpty( Settings.Default.Language ) )
            {
              try
              {
                var ci = System.Globalization.CultureInfo.GetCultureInfo( Settings.Default.Language );
                Logger.Info( @"Set language to {0}", ci );
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
              }
              catch { }
            }
            else
            {
              // Makes UI texts follow the regional culture of the thread.
              try { Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture; } catch { }
              Logger.Info( @"Use system language: {0}", Thread.CurrentThread.CurrentCulture );
            }

            // The modes are exclusive and tested in this order; only the final branch shows any
            // UI, the others end the process when Main returns or Exit is called.
            if (ApplicationParameters.Instance.StartService)
            {
              // Exit code 12 when the service cannot be started; on success Main returns and the
              // process ends.
              if ( !ServiceHelper.StartService( CommonParameters.ServiceName, true ) ) Environment.Exit( 12 );
            }
            else if (ApplicationParameters.Instance.Repair && !string.IsNullOrEmpty(ApplicationParameters.Instance.LicenseToken))
            {
                try
                {
                    // Both registration and the registry save must succeed for a normal return; a
                    // false result or any exception exits with code 11.
                    if (LicenseRegistry.Register(ApplicationParameters.Instance.LicenseToken)
                        && HardlinkBackup.LicenseRegistry.SaveToRegistry(null))
                        return;
                    else
                        Environment.Exit(11);
                }
                catch
                {
                    Environment.Exit(11);
                }
            }
            else if (ApplicationParameters.Instance.ManipulateConfig)
            {
              try
              {
                // Each requested key is handled on its own: valid changes are still saved even if
                // another key failed, and the run then exits with code 11.
                bool hasErrors = false;
                bool hasChanges = false;
                foreach (var kv in ApplicationParameters.Instance.SettingsChanges)
                {
                  var propertyPath = PropertyHelper.FindPropertyPath( Settings.Default, kv.Key, true, true );
                  if ( null != propertyPath)
                  {
                    try
                    {
                      PropertyHelper.SetPropertyAsStringValue( Settings.Default, propertyPath, kv.Value );
                      // The top-level settings group is the part before the first dot; e.g.
                      // "ServiceCommSettings.UseService" gives "ServiceCommSettings", and a path
                      // without a dot is its own group.
                      var groupName = (propertyPath.IndexOf('.') < 0) ? propertyPath : propertyPath.Substring( 0, propertyPath.IndexOf('.') );
                      var tmpGrpSetting = Settings.Default.PropertyValues[groupName];
                      // The value was set inside the group object rather than through the settings
                      // indexer, so the group is flagged dirty for Save to treat it as changed.
                      tmpGrpSetting.IsDirty = true;
                      hasChanges = true;
                    }
                    catch
                    {
                      hasErrors = true;
                    }
                  }
                  else
                    hasErrors = true;
                }
                // Save runs only when at least one key was applied.
                if (hasChanges)
                  Settings.Default.Save();

                if (hasErrors)
                  Environment.Exit(11);
              }
              catch
              {
                Environment.Exit(11);
              }
            }
            else
            {
                // Create the WPF application
                var app = new Application();

                // Handlers are attached before Run, which blocks until the application shuts down.
                app.Exit += new ExitEventHandler( App_Exit );
                app.Startup += new StartupEventHandler(OnApplicationStartup);

                app.Run();
            }
        }

        /// <summary>
        /// Logs the unhandled exception, shows an error box only when the run was not validated
        /// externally, then always ends the process with code 10, even if the handling itself
        /// throws.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                if (null != e && e.ExceptionObject is Exception)
                {
                    var ex = (Exception)e.ExceptionObject;
                    Logger.Exception( LogLevel.Fatal, ex, @"Fatal exception occured: {0}", Thread.CurrentThread);
                    if (!HardlinkBackup.ApplicationIsValidated)
                        MessageBoxHelper.ShowErrorMessage((Exception)e.ExceptionObject, CommonResources.ResourceManager);
                }
                else
                {
                    Logger.Fatal(@"*** Unindentified (not derived from Exception) fatal exception ***");
                    Logger.Fatal( (null == e ) ? @"*** NULL argument ***" : e.ExceptionObject.ToString() );
                    if (!HardlinkBackup.ApplicationIsValidated)
                        MessageBoxHelper.ShowErrorMessage(MessageBoxResources.MessageBox_Title_Error, String.Format(MessageBoxResources.MessageBox_TechnicalError_Text, (null == e) ? @"*** NULL argument ***" : e.ExceptionObject));
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(LogLevel.Fatal, ex, @"*** Fatal exception on handling unhandled exception - don't know what to do anymore ;-( - but exit now ***");
            }
            Logger.Fatal(@"Application termination with exitcode {0}", 10);
            Environment.Exit(10);
        }

        /// <summary>
        /// Handles the Startup event of the Application control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.StartupEventArgs"/> instance containing the event data.</param>
        private static void OnApplicationStartup(object sender, StartupEventArgs e)
        {
            // Handle very unexpected terminations
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
            
            // Handle pixel shader issues
            PixelShader.InvalidPixelShaderEncountered += OnInvalidPixelShaderEncountered;

            // Show a splash screen as long as we solve the license subject
            if (!ApplicationParameters.Instance.IsValidatedExternally)
            {
                // The splash screen shows the license state; an expiry date is included only when
                // registered and the date is earlier than UNRESTRICTED_DATE.
                var splashScreen = new SplashScreen(ResourceHelper.HardlinkBackupAppLogo.ToBitmapSource());
                if (LicenseRegistry.Registered && LicenseRegistry.ExpirationDate.CompareTo(LicenseRegistry.UNRESTRICTED_DATE) < 0)
                    splashScreen.LicenseType = string.Format(MessageBoxResources.LicenseType_RegisteredValidUntil, LicenseRegistry.LicenseType.Name, LicenseRegistry.ExpirationDate);
                else
                    splashScreen.LicenseType = string.Format(MessageBoxResources.LicenseType_Registered, LicenseRegistry.LicenseType.Name);
                if (LicenseRegistry.Registered)
                {
                    splashScreen.SetRegistered(LicenseRegistry.Licensee.FullName, LicenseRegistry.Licensee.Company, LicenseRegistry.Licensee.EMailAddress);
                    splashScreen.SerialNumber = LicenseRegistry.LicenseNumber;
                }
                else
                    splashScreen.SetUnregistered(MessageBoxResources.LicenseType_NotRegistered);

                // ShowDialog blocks while the splash screen runs the initialization action; for an
                // externally validated run the same action runs directly with a display that shows
                // nothing.
                splashScreen.InitializationAsyncAction += OnSplashScreenInitializationAsyncAction;
                splashScreen.ShowDialog();
            }
            else
                OnSplashScreenInitializationAsyncAction( BlindMessageDisplay.DO_NOTHING );
        }

        private static void OnInvalidPixelShaderEncountered(object sender, EventArgs e)
        {
            Logger.Error(@"Unable to handle shader {0}", sender);
        }

        /// <summary>
        /// Performs startup in order; Dispatcher.Invoke runs each UI step on the UI thread and
        /// waits for it, so parameter validation finishes before the service check and the window
        /// opens last.
        /// </summary>
        private static void OnSplashScreenInitializationAsyncAction(IMessageDisplay uiMessageDisplay)
        {
            Logger.Debug(@"OnSplashScreenInitializationAsyncAction");
            uiMessageDisplay.ShowMessage(MessageBoxResources.Splash_Message_CheckingLicense, -1);
            // Despite its name, this step validates the command-line parameters and exits with
            // code 11 when they are invalid.
            Application.Current.Dispatcher.Invoke(new Action(OnCheckHardlinkBackupServiceInstalled));

            // Updates are checked only for an interactive run without a manual port when the
            // startup option is on; a completed update ends the process with code 2.
            if (!ApplicationParameters.Instance.IsValidatedExternally && !ApplicationParameters.Instance.ManualServicePort && TO.OptionsTO.Instance.CheckUpdateOnStartUp) // Update only if application should be started
            {
                Logger.Debug(@"perform update check with URI {0}", GardeNo.HardlinkBackup.UI.Properties.Settings.Default.ApplicationUri);
                bool hadErrors;
                if (UpdateApplication(out hadErrors, uiMessageDisplay))
                    Environment.Exit(2);
            }

            // Blocks until the service answers; with a manual port the waiting callback starts the
            // in-process service, and repeated calls return at once after the first.
            HardlinkBackupServiceChecker.CheckHardlinkBackupServiceInstalled(() =>
                {
                    if (ApplicationParameters.Instance.ManualServicePort)
                        StartHardlinkBackupService();
                });
            HardlinkBackupTrayIcon.EnsureTrayAppRunning();
            uiMessageDisplay.ShowMessage(MessageBoxResources.Splash_Message_StartingApplication, -1);
            Application.Current.Dispatcher.Invoke(new Action(OnStartMainWindow));
            // Clears the splash message once the main window has been created.
            uiMessageDisplay.ClearMessage();
        }

        /// <summary>
        /// Returns true only when an update was applied. When nothing was updated but run data came
        /// back, it is stored in settings and merged into the license registry; the LicenseRegistry
        /// getter merges the stored data again on later starts.
        /// </summary>
        public static bool UpdateApplication(out bool hadErrors, IMessageDisplay uiMessageDisplay)
        {
            if (null == uiMessageDisplay) 
                uiMessageDisplay = BlindMessageDisplay.DO_NOTHING;
            string runData;
            var isUpdated = UpdateProgressAction.CheckForApplicationUpdates(@"HardlinkBackup.UI.exe", GardeNo.HardlinkBackup.UI.Properties.Settings.Default.ApplicationUri, LicenseRegistry, true, uiMessageDisplay, out runData, out hadErrors);
            if (!isUpdated && !string.IsNullOrEmpty(runData))
            {
                GardeNo.HardlinkBackup.UI.Properties.Settings.Default.RunData = runData;
                GardeNo.HardlinkBackup.UI.Properties.Settings.Default.Save();
                HardlinkBackup.LicenseRegistry.AddEnc(runData);
            }

            return isUpdated;
        }

        /// <summary>
        /// For an externally validated run the window is only set to minimized and Show is not
        /// called; the command line is executed in both cases.
        /// </summary>
        private static void OnStartMainWindow()
        {
            Logger.Debug(@"Initialize HardlinkBackupWindow");
            var mainWindow = new HardlinkBackupWindow();
            Logger.Debug(@"Show HardlinkBackupWindow");
            if (HardlinkBackup.ApplicationIsValidated)
                mainWindow.WindowState = WindowState.Minimized;
            else
                mainWindow.Show();
            mainWindow.ExecuteCommandLine();
        }

        /// <summary>
        /// Shows every parameter validation message in one box and exits with code 11; returns
        /// normally when the parameters are valid.
        /// </summary>
        public static void OnCheckHardlinkBackupServiceInstalled()
        {
            if (!ApplicationParameters.Instance.IsValid)
            {
                GardeNo.UI.Utilities.MessageBoxHelper.ShowErrorMessage(MessageBoxResources.CommandLine_ErrorMessage_Title, ApplicationParameters.Instance.GetValidationMessages(DialogCore.AddInParameters.ParameterFileExtension, Environment.NewLine));
                Environment.Exit(11);
            }
        }


        #region ApplicationRegistration

        /// <summary>
        /// First read creates the registry with the three license types, routes local machine
        /// registry writes through the service, loads stored data and merges saved run data.
        /// </summary>
        public static LicenseRegistry LicenseRegistry
        {
            get
            {
                if (null == s_LicenseRegistry)
                {
                    var lt = FREE_LICENSE;
                    s_LicenseRegistry = new LicenseRegistry(typeof(HardlinkBackup).Assembly, lt, FREE_LICENSE, LIMITED_LICENSE, REGULAR_LICENSE);
                    s_LicenseRegistry.SetWindowsRegistryHelper(SetLocalMachineRegistryKeyViaService);
                    s_LicenseRegistry.LoadFromRegistry();

                    // Ensure Data saved from application is part of License data
                    if (!string.IsNullOrEmpty(GardeNo.HardlinkBackup.UI.Properties.Settings.Default.RunData))
                        s_LicenseRegistry.AddEnc(GardeNo.HardlinkBackup.UI.Properties.Settings.Default.RunData);

                    // A new installation gets a fresh ID that is saved under "Client"; a failed
                    // save is logged and flagged so App_Exit retries it. With a manual port this
                    // step is skipped.
                    if (s_LicenseRegistry.InstallationId.Equals(System.Guid.Empty) && !ApplicationParameters.Instance.ManualServicePort)
                    {
                        try
                        {
                            s_LicenseRegistry.InstallationId = System.Guid.NewGuid();
                            s_UpgradeSettingsFailed = false;
                            s_LicenseRegistry.SaveToRegistry(@"Client");
                        }
                        catch (Exception ex )
                        {
                            Logger.Exception(ex, @"Unable to store license registry to registry and get application ID");
                            s_UpgradeSettingsFailed = true;
                        }
                    }
                }
                return s_LicenseRegistry;
            }
        }

        /// <summary>
        /// Writes through the service; a FaultException carrying an ExceptionFault is unwrapped so
        /// the caller sees the exception from its detail, while any other exception passes through
        /// unchanged.
        /// </summary>
        static void SetLocalMachineRegistryKeyViaService( string keyName, string valueName, string valueValue )
        {
            Logger.Warn( @"Write local machine registry key via HardlinkBackup Service =/{0}/{1}", keyName, valueName );
            try
            {
                Engine.Service.Client.ClientServiceAccessor.HardlinkBackupService.SaveLocalMachineRegistryKey( keyName, valueName, valueValue );
            }
            catch (FaultException<ExceptionFault> ex)
            {
                throw ex.Detail.Exception;
            }
        }

        private static void StartHardlinkBackupService()
        {
            // Only the caller that swaps 0 to 1 goes on; every later call, from any thread,
            // returns here.
            if (0 != Interlocked.CompareExchange(ref s_BackupServiceStarting, 1, 0))
                return;
            Logger.Info(@"Starting internal service");
            // The service is created and started on a sub-thread so the caller is not blocked.
            var svcThread = Thread.CurrentThread.StartSubThread(@"HBSTART", () =>
                {
                    s_BackupService = new HardlinkBackupService(false, Settings.Default.ServiceCommSettings.UseUserPort);
                    s_BackupService.StartService();
                });
        }

        /// <summary>
        /// Retries a failed license save, then closes the client service links before stopping any
        /// in-process service.
        /// </summary>
        public static void App_Exit(object sender, ExitEventArgs e)
        {
            Logger.Info(@"HardlinkBackup.App_Exit with exitCode {0}", Environment.ExitCode);
            if (s_UpgradeSettingsFailed)
            {
                try 
                {
                    // The first retry uses the current registry helper, which passes local machine
                    // writes through the service.
                    LicenseRegistry.SaveToRegistry(null);
                }
                catch (Exception ex)
                {
                    GardeNo.Logging.Logger.Exception(ex, @"Unable to upgrade settings. Disabling dynamic service shut down");
                    // With the helper removed, the save under "Client" no longer goes through the
                    // service; if it also fails, the error is only logged and exit continues.
                    LicenseRegistry.SetWindowsRegistryHelper(null);
                    try
                    {
                        LicenseRegistry.SaveToRegistry(@"Client");
                    }
                    catch (Exception innerEx)
                    {
                        Logger.Exception(innerEx, @"Unable to save license registry even on client side =/");
                    }
                }
            }
            Engine.Service.Client.ClientServiceAccessor.CloseServices();

            if (null != s_BackupService)
            {
                s_BackupService.StopService();
            }
        }
        #endregion

    }

    public static class HardlinkBackupServiceChecker
    {
        /// <summary>
        /// Maximum number of failed availability calls per round before the checker tries a start
        /// or a repair; defaults to 5.
        /// </summary>
        public static int RetryCount
        {
            get
            {
                return s_RetryCount;
            }
            set
            {
                s_RetryCount = value;
            }
        }

        static int s_RetryCount = 5;

        /// <summary>
        /// Polls the service in rounds: each thrown call counts as one try and waits 300 ms, so 5
        /// tries spend about 1.5 s sleeping. If no round succeeds and no start or repair is
        /// accepted, the process exits with code 12.
        /// </summary>
        public static void CheckHardlinkBackupServiceInstalled(System.Action actionWhileWaiting)
        {
            bool isServiceAccessible = false;
            bool doItAgain = true;
            int numOfIntervals = 0;
            Logger.Debug(@"Check HardlinkBackup Service - installed");
            do
            {
                doItAgain = false;
                int tryCount = 0;
                do
                {
                    try
                    {
                        // A reply of false means the service answered but is not available, so the
                        // try count jumps to int.MaxValue and the round ends at once.
                        if (Engine.Service.Client.ClientServiceAccessor.HardlinkBackupService.CheckIsAvailable())
                        {
                            isServiceAccessible = true;
                        }
                        else
                            tryCount = int.MaxValue;
                    }
                    catch
                    {
                        isServiceAccessible = false;
                        ++tryCount;
                        Thread.Sleep( 300 );
                    }
                    // The callback runs after every failed try, including the one that ends the
                    // round.
                    if (!isServiceAccessible && null != actionWhileWaiting)
                        actionWhileWaiting();
                }
                while (!isServiceAccessible && tryCount < s_RetryCount);
                if (!isServiceAccessible)
                {
                    // The post-increment makes the argument true only on the first failed round (0
                    // < 1), so a service start is attempted once; later rounds can only offer a
                    // repair.
                    doItAgain = CheckServiceAggressive(numOfIntervals++ < 1);
                }
            }
            while (!isServiceAccessible && doItAgain); // try again from the very beginning - who knows whats going on

            if (!isServiceAccessible)
            {
                Logger.Fatal(@"HardlinkBackup Service not available - cannot continue");
                Environment.Exit(12);
            }
        }

        public static bool CheckServiceAggressive()
        {
            return CheckServiceAggressive(true);
        }

        /// <summary>
        /// Returns true when the service was started or a repair was launched. The repair prompt
        /// appears only when the run was not validated externally and a WPF application with a
        /// dispatcher exists.
        /// </summary>
        public static bool CheckServiceAggressive(bool allowStart)
        {
            bool isOk = false;
            if (allowStart && ServiceHelper.StartService(CommonParameters.ServiceName, true))
                isOk = true;
            else if (!HardlinkBackup.ApplicationIsValidated && null != System.Windows.Application.Current && null != System.Windows.Application.Current.Dispatcher)
            {
                // Calls the prompt directly on the UI thread, otherwise marshals it there with
                // Invoke and waits for its result.
                if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                    isOk = AskInstallHardlinkBackupService();
                else
                    isOk = (bool)System.Windows.Application.Current.Dispatcher.Invoke(new Func<bool>(AskInstallHardlinkBackupService));
            }
            return isOk;
        }

        /// <summary>
        /// Offers Repair and Ok; Repair relaunches this executable elevated with the repair command
        /// and returns true if that succeeds, otherwise shows an error. Ok or a failed relaunch
        /// returns false.
        /// </summary>
        static bool AskInstallHardlinkBackupService()
        {
            var mb = MessageBoxHelper.BuildMessage(MessageBoxType.Error, MessageBoxResources.ServiceStart_ErrorMessage_Title, MessageBoxResources.ServiceStart_ErrorMessage_Text, MessageBoxResult.None);
            mb.AddButton(MessageBoxResources.Button_Repair, null, () => MessageBoxButton.Reinstall);
            mb.AddDefaultMessageButtons(MessageBoxButton.Ok);
            mb.ShowDialog();
            if (MessageBoxButton.Reinstall == (MessageBoxButton)mb.Result)
            {
                if (SystemUtilities.RunElevated(AssemblyHelper.GetAssembly().CodeBase, CommonParameters.RepairCommand, true))
                {
                    return true;
                }
                else
                    MessageBoxHelper.ShowErrorMessage(MessageBoxResources.ServiceStart_ErrorMessage_Title, MessageBoxResources.ServiceStart_RepairInstallationFailed_Text);
            }
            return false;
        }
    }
}
