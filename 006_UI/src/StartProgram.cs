/*
 * Boots the desktop client. Main sets up logging, file-system access, settings migration, client
 * service access and the thread culture, then either handles a one-shot command-line mode (start
 * the service, register a key, set properties) and returns or exits, or starts a WPF Application.
 * On startup a splash screen (or, in silent mode, nothing) drives UpdatesInitializeInOpRun, which
 * validates the arguments, may check for updates, waits for the service and then builds the main
 * window on the dispatcher thread. The lazily built license registry, the suppression state and
 * the in-process service are static and shared by these steps, and OnExit retries a failed
 * installation-id save and then shuts the services down. StatisticsFormatView turns operation
 * statistics into localized strings for data binding.
 */
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Service;
using GardeNo.HardlinkBackup.UI;
using GardeNo.HardlinkBackup.UI.Presentation;
using GardeNo.HardlinkBackup.UI.Properties;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.License;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.States;
using GardeNo.Threading;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Resources;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Worker.Statistics;
using System;
using System.Configuration;
using System.Globalization;
using System.Security.Permissions;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SplashScreen = GardeNo.UI.Dialogs.SplashScreen;

[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
public sealed class Program
{

  /// <summary>
  /// Built on the first GetLicenseRegistry call; OnExit uses the field directly, which works
  /// because _RetryInstallationId can only become true inside that first call.
  /// </summary>
  private static LicenseRegistry _LicenseRegistry;
  /// <summary>
  /// Assigned on the sub-thread started by StartServicesLocally and stays null when the engine runs
  /// in a separate service, so OnExit stops it only when set.
  /// </summary>
  private static HardlinkBackupService _Service = null;
  /// <summary>
  /// Stays 0 until StartServicesLocally claims it with Interlocked.CompareExchange; it is never
  /// reset, so local services are started at most once per process.
  /// </summary>
  private static int _ServiceStarting = 0;
  /// <summary>
  /// Becomes true only when saving a newly generated installation id throws in GetLicenseRegistry;
  /// OnExit then tries the save again.
  /// </summary>
  private static bool _RetryInstallationId = false;


  public static readonly LicenseType CommunityLicense = new LicenseType("C", "Community", 0);
  public static readonly LicenseType ProfessionalLicense = new LicenseType("P", "Professional", 1);
  public static readonly LicenseType EnterpriseLicense = new LicenseType("E", "Enterprise", 2);


  private static MutableBooleanState _IsSuppressed = new MutableBooleanState(true);
  /// <summary>
  /// Combines the mutable flag with a constant chosen from SilentMode once, at type initialization,
  /// so only _IsSuppressed can change during the run.
  /// </summary>
  private static ANDBooleanState _MinimizeInTrayState = ANDBooleanState.Create(
    _IsSuppressed,
    HardlinkBackupCmdLineArguments.Current.SilentMode
      ? ConstantBooleanState.TrueBooleanState
      : ConstantBooleanState.FalseBooleanState
    );

  /// <summary>
  /// Reads the combined state rather than _IsSuppressed alone; this result decides whether the main
  /// window is only minimized and whether error dialogs are shown.
  /// </summary>
  public static bool GetSuppressed()
  {
    return GetSuppressionState().Value;
  }

  public static void SetSuppressed(bool value)
  {
    _IsSuppressed.SetValue(value);
  }

  public static IBooleanState GetSuppressionState()
  {
    return _MinimizeInTrayState;
  }

  public static int GetExitCode()
  {
    return Environment.ExitCode;
  }

  public static void SetExitCode(int value)
  {
    Environment.ExitCode = value;
  }

  public static LicenseRegistry GetLicenseRegistry()
  {
    if (_LicenseRegistry == null)
    {
      _LicenseRegistry = new LicenseRegistry(
        typeof(Program).Assembly,
        CommunityLicense,
        new LicenseType[] { CommunityLicense, ProfessionalLicense, EnterpriseLicense }
      );
      // Installed before any load or save, so registry writes made by LicenseRegistry go through
      // SaveLocalMachineRegistryKey to the service.
      _LicenseRegistry.SetWindowsRegistryHelper(SaveLocalMachineRegistryKey);
      _LicenseRegistry.LoadFromRegistry();
      // RunData stored in user settings by CheckForUpdates is added to the registry on every
      // start.
      if (!string.IsNullOrEmpty(Settings.Default.RunData))
      {
        _LicenseRegistry.AddEnc(Settings.Default.RunData);
      }
      // A new installation id is created only for installed (non-portable) runs that have none
      // yet; portable runs leave it empty.
      if (_LicenseRegistry.InstallationId.Equals(Guid.Empty)
        && !HardlinkBackupCmdLineArguments.Current.PortableMode)
      {
        try
        {
          _LicenseRegistry.InstallationId = Guid.NewGuid();
          // Cleared before the save so that a successful save leaves nothing for OnExit to retry.
          _RetryInstallationId = false;
          _LicenseRegistry.SaveToRegistry("-register ");
        }
        catch (Exception e)
        {
          Logger.Exception(e, "Could not update registry for update installation-id (first try).");
          // OnExit sees this flag and retries the save, first through the service helper and then
          // without it.
          _RetryInstallationId = true;
        }
      }
    }
    return _LicenseRegistry;
  }
  
  [STAThread()]
  public static void Main()
  {
    // Logging is installed first so that every later step, including settings migration, can log.
    LogManager.Install(new FileLogAdapter());

    FileLogAdapter.MaintainLogDirectory(10);

    LogManager.LogFilter = Settings.Default.LogFilter;

    System.Reflection.Assembly assembly = AssemblyHelper.GetAssembly();

    Logger.Info("Starting {0} Version {1}", AssemblyHelper.GetAssemblyTitle(assembly), AssemblyHelper.GetAssemblyVersionAsString(assembly));

    GardeNo.HardlinkBackup.Engine.Compatibility.Installer.InstallAll();

    FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);

    // Runs once after an upgrade: previous user settings are copied and the flag is cleared and
    // saved; if that save fails it is only logged, the stored flag stays true, and migration runs
    // again on the next start.
    if (Settings.Default.CallUpgradeSettings)
    {
      Logger.Info("Migrating user settings from previous version");
      Settings.Default.Upgrade();
      Settings.Default.CallUpgradeSettings = false;
      try
      {
        Settings.Default.Save();
      }
      catch (Exception e)
      {
        Logger.Exception(LogLevel.Error, e,
          "Error saving settings.");
      }
    }

    // Must be set before ClientServiceAccessor.Initialize, which receives these settings; portable
    // mode selects the user port.
    Settings.Default.ServiceCommSettings.UseUserPort = HardlinkBackupCmdLineArguments.Current.PortableMode;
    ClientServiceAccessor.Initialize(Settings.Default.ServiceCommSettings);

    // Without a Windows service the engine is hosted inside this process; the guard in
    // StartServicesLocally makes the later portable-mode call a no-op.
    if (!Settings.Default.ServiceCommSettings.UseService)
      StartServicesLocally();

    // An invalid configured language throws and is silently ignored, leaving both thread cultures
    // unchanged and skipping the log line.
    if (!string.IsNullOrEmpty(Settings.Default.Language))
    {
      try
      {
        System.Globalization.CultureInfo ci = CultureInfo.GetCultureInfo(Settings.Default.Language);
        Logger.Info("Using user language {0}", ci);
        Thread.CurrentThread.CurrentCulture = ci;
        Thread.CurrentThread.CurrentUICulture = ci;
      }
      catch
      {
      }
    }
    else
    {
      try
      {
        // With no configured language, UI resources follow the formatting culture.
        Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
      }
      catch
      {
      }
      Logger.Info("Using operating system language {0}", Thread.CurrentThread.CurrentCulture);
    }

    // Special commands are given....
    if (HardlinkBackupCmdLineArguments.Current.StartService)
    {
      // Just start the service...
      if (ServiceHelper.StartService("HardlinkBackupService", true))
        return;
      // Reached only when the service did not start, ending the process with exit code 12.
      Environment.Exit(12);
    }
    else if (HardlinkBackupCmdLineArguments.Current.RegisterMode && !string.IsNullOrEmpty(HardlinkBackupCmdLineArguments.Current.RegistrationKey))
    {
      try
      {
        // Returns normally only if both registration and saving report true; a false result or any
        // exception ends with exit code 11.
        if (GetLicenseRegistry().Register(HardlinkBackupCmdLineArguments.Current.RegistrationKey)
          && _LicenseRegistry.SaveToRegistry())
          return;
        Environment.Exit(11);
      }
      catch
      {
        Environment.Exit(11);
      }
    }
    else if (HardlinkBackupCmdLineArguments.Current.PropertyMode)
    {
      try
      {
        bool hasErrors = false;
        bool modified = false;
        // Every pair is processed: an unknown key or a failed conversion sets hasErrors, but the
        // loop carries on with the remaining pairs.
        foreach (var kvp in HardlinkBackupCmdLineArguments.Current.PropertiesToSet)
        {

          string path = PropertyHelper.FindPropertyPath(Settings.Default, kvp.Key, true, true);

          if (path != null)
          {
            try
            {
              PropertyHelper.SetPropertyAsStringValue(Settings.Default, path, kvp.Value);
              // Only a top-level setting can be marked dirty: for a path such as
              // ServiceCommSettings.UseUserPort the root is ServiceCommSettings, and marking it
              // dirty makes Save write the changed nested object.
              string rootPath = path.IndexOf('.') < 0 ? path : path.Substring(0, path.IndexOf('.'));
              SettingsPropertyValue sv = Settings.Default.PropertyValues[rootPath];
              sv.IsDirty = true;
              modified = true;
            }
            catch
            {
              hasErrors = true;
            }
          }
          else
          {
            hasErrors = true;
          }
        }
        // Valid values are saved even when other keys failed; exit code 11 then reports the
        // failures.
        if (modified)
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
      RunApplication();
    }
  }

  /// <summary>
  /// Runs the WPF application; kept apart from Main so the modes above run without WPF (Mono compiles whole methods).
  /// </summary>
  private static void RunApplication()
  {
    // run application....
    Application app = new Application();
    app.Exit += new ExitEventHandler(OnExit);
    // Startup runs the rest of initialization once the dispatcher is running; Run blocks until the
    // application shuts down.
    app.Startup += new System.Windows.StartupEventHandler(App_Startup);
    app.Run();
  }

  /// <summary>
  /// Last-chance handler: it logs, shows a dialog unless suppressed, and then always terminates
  /// with exit code 10, even when logging or the dialog itself throws.
  /// </summary>
  static void App_StartupUnhandledException(object sender, UnhandledExceptionEventArgs e)
  {
    try
    {
      // A null argument or a thrown object that is not an Exception takes the second branch, which
      // logs and shows the object's text.
      if (e != null && e.ExceptionObject is Exception)
      {
        var ex = (Exception)e.ExceptionObject;
        Logger.Exception(LogLevel.Fatal, ex, "An unhandled exception occurred in thread \"{0}\":", Thread.CurrentThread);
        if (!GetSuppressed())
          MessageBoxHelper.ShowErrorMessage((Exception)e.ExceptionObject, CommonResources.ResourceManager, false);
      }
      else
      {
        Logger.Fatal("An unhandled unknown error occurred:");
        Logger.Fatal(e == null ? "No error object given" : e.ExceptionObject.ToString());
        if (!GetSuppressed())
          MessageBoxHelper.ShowErrorMessage(MessageBoxResources.MessageBox_Title_Error, string.Format(MessageBoxResources.MessageBox_TechnicalError_Text, e == null ? "No error object given" : e.ExceptionObject));
      }
    }
    catch (Exception ex)
    {
      Logger.Exception(LogLevel.Fatal, ex, "Exception occurred during exception handling");
    }
    Logger.Fatal("Application will exit with error code {0}.", 10);
    Environment.Exit(10);
  }

  private static void App_Startup(object sender, StartupEventArgs e)
  {
    // Hooked at startup so failures during the splash screen and initialization reach the handler.
    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(App_StartupUnhandledException);

    // Activate pixel shader debugging
    PixelShader.InvalidPixelShaderEncountered += new EventHandler(PixelShader_InvalidPixelShaderEncountered);

    if (!HardlinkBackupCmdLineArguments.Current.SilentMode)
    {

      SplashScreen ss = new SplashScreen(GlobalStrings.Hardlinkbackup64Bitmap().ToBitmapSource());

      // The expiration pattern is used only for registered licenses whose expiration date lies
      // before UNRESTRICTED_DATE; otherwise only the license type name is shown.
      if (GetLicenseRegistry().Registered
        && GetLicenseRegistry().ExpirationDate.CompareTo(LicenseRegistry.UNRESTRICTED_DATE) < 0)
        ss.LicenseType = string.Format(GlobalStrings.LicensePatternExpiration(), GetLicenseRegistry().LicenseType.Name, GetLicenseRegistry().ExpirationDate);
      else
        ss.LicenseType = string.Format(GlobalStrings.LicensePattern(), GetLicenseRegistry().LicenseType.Name);

      if (GetLicenseRegistry().Registered)
      {
        ss.SetRegistered(GetLicenseRegistry().Licensee.FullName, GetLicenseRegistry().Licensee.Company, GetLicenseRegistry().Licensee.EMailAddress);
        ss.SerialNumber = GetLicenseRegistry().LicenseNumber;
      }
      else
      {
        ss.SetUnregistered(GlobalStrings.UnregisteredMessage());
      }

      // Action to be called after (!) splash screen has been displayed
      ss.InitializationAsyncAction += UpdatesInitializeInOpRun;

      ss.ShowDialog();
    }
    else
    {
      // Silent mode skips the splash screen and runs the same initialization directly on this
      // thread with a display that discards its messages.
      UpdatesInitializeInOpRun(BlindMessageDisplay.DO_NOTHING);
    }
  }

  /// <summary>
  /// Only logs the problem; the UI keeps running.
  /// </summary>
  private static void PixelShader_InvalidPixelShaderEncountered(object sender, EventArgs e)
  {
    Logger.Error("An invalid Pixel Shader was encountered (at {0}). There might be some unusual effects at the UI.", sender);
  }

  /// <summary>
  /// Checks the command line and updates, then shows the main window on the dispatcher thread.
  /// </summary>
  private static void UpdatesInitializeInOpRun(IMessageDisplay display)
  {
    Logger.Debug("Check command line arguments");

    display.ShowMessage(GlobalStrings.SplashMessageCheckCmdLineArgs(), -1);

    // Validation may show a message box, so it is marshalled to the dispatcher thread; Invoke
    // blocks until it is done, and an invalid command line ends the process there with code 11.
    Application.Current.Dispatcher.Invoke(new Action(ValidateCommandLine));

    // Updates are checked only in interactive, installed runs with the option enabled; a true
    // result exits with code 2 before any UI is built.
    if (!HardlinkBackupCmdLineArguments.Current.SilentMode
      && !HardlinkBackupCmdLineArguments.Current.PortableMode
      && OptionsTO.Instance.CheckUpdateOnStartUp)
    {
      Logger.Debug("Check for application updates at {0}", Settings.Default.ApplicationUri);
      bool applicationRestarting;
      if (CheckForUpdates(out applicationRestarting, display))
        Environment.Exit(2);
    }

    // In portable mode the engine is started in-process from this callback; because of the
    // Interlocked guard, an earlier start from Main makes this call a no-op.
    ServiceStartup.WaitForService(() =>
      {
        if (HardlinkBackupCmdLineArguments.Current.PortableMode)
          StartServicesLocally();
      });

    HardlinkBackupTrayIcon.EnsureTrayAppRunning();

    display.ShowMessage(GlobalStrings.SplashMessageInitializeUi(), -1);

    // The FULL UI
    Application.Current.Dispatcher.Invoke(new Action(UpdatesInitializeInLocalOpRun));

    // Clears the splash text once the main window has been created on the dispatcher.
    display.ClearMessage();
  }

  /// <summary>
  /// Checks for application updates
  /// </summary>
  /// <returns>true, if application is about to restart after update</returns>
  /// 
  public static bool CheckForUpdates(out bool applicationRestarting, IMessageDisplay display)
  {
    // A null display is replaced by the no-op display so the update check can always report
    // progress.
    if (display == null)
      display = BlindMessageDisplay.DO_NOTHING;
    string currentValue;
    bool eventuallyChanged = UpdateProgressAction.CheckForApplicationUpdates(
      "HardlinkBackup",
      Settings.Default.ApplicationUri,
      GetLicenseRegistry(),
      true,
      display,
      out currentValue,
      out applicationRestarting);
    // When no change is pending and the check returned a value, it is stored in RunData for
    // GetLicenseRegistry on later starts and also added to the live registry for this session.
    if (!eventuallyChanged && !String.IsNullOrEmpty(currentValue))
    {
      Settings.Default.RunData = currentValue;
      Settings.Default.Save();
      GetLicenseRegistry().AddEnc(currentValue);
    }
    // Callers act on this return value; applicationRestarting is only passed out to them.
    return eventuallyChanged;
  }

  /// <summary>
  /// The application specific start of the application on dispatcher thread.
  /// </summary>
  /// 
  private static void UpdatesInitializeInLocalOpRun()
  {
    Logger.Debug("Initialize UI");
    HardlinkBackupWindow window = new HardlinkBackupWindow();
    Application.Current.MainWindow = window;

    Logger.Debug("Show UI");

    // When suppressed, the window is only minimized and never shown here.
    if (GetSuppressed())
      window.WindowState = WindowState.Minimized;
    else
      window.Show();

    // Runs after the window exists and is assigned as MainWindow, so command-line actions can use
    // it.
    window.ExecuteCommandLine();
  }

  public static void ValidateCommandLine()
  {
    // All validation messages are joined with newlines into one dialog, after which the process
    // exits with code 11.
    if (!HardlinkBackupCmdLineArguments.Current.Valid)
    {
      MessageBoxHelper.ShowErrorMessage(
          GlobalStrings.CommandLineErrorTitle(),
          HardlinkBackupCmdLineArguments.Current.GetValidationMessages(GlobalStrings.GetResourceManager(), Environment.NewLine));
      Environment.Exit(11);
    }
  }

  /// <summary>
  /// Called by <see cref="LicenseRegistry"/> when saving to the registry.
  /// </summary>
  private static void SaveLocalMachineRegistryKey(string path, string name, string value)
  {
    // Logs the path and name at warning level; the value itself is not logged.
    Logger.Warn("SaveLocalMachineRegistryKey({0},{1})", path, name);
    try
    {
      // The registry write is performed by the service through ClientServiceAccessor rather than
      // by this process.
      ClientServiceAccessor.HardlinkBackupService.SaveLocalMachineRegistryKey(path, name, value);
    }
    catch (FaultException<ExceptionFault> fe)
    {
      // Rethrows the exception carried in the fault detail, so LicenseRegistry sees the
      // service-side exception instead of the WCF fault.
      throw fe.Detail.Exception;
    }
  }

  /// <summary>
  /// Main thread: starts our services.
  /// </summary>
  ///
  private static void StartServicesLocally()
  {
    // Only the first caller swaps 0 to 1 and continues; both Main and the portable-mode callback
    // in UpdatesInitializeInOpRun call this method.
    if (Interlocked.CompareExchange(ref _ServiceStarting, 1, 0) != 0)
      return;
    Logger.Info("Starting services locally within client process");
    // The service is created and started on a sub-thread, so this method returns before the
    // service is running.
    Thread myThread = Thread.CurrentThread.StartSubThread("HardlinkBackupService-Thread", delegate {
      _Service = new HardlinkBackupService(false, Settings.Default.ServiceCommSettings.UseUserPort);
      _Service.StartService();
    });

  }

  public static void OnExit(object sender, ExitEventArgs e)
  {
    Logger.Info("Shutting down application (exitcode is {0})", Environment.ExitCode);
    // Retries the installation-id save: first through the service helper, then, if that throws,
    // with the helper removed and the same argument as the first attempt; a failure on the last
    // try is only logged.
    if (_RetryInstallationId)
    {
      try
      {
        _LicenseRegistry.SaveToRegistry();
      }
      catch (Exception ex)
      {
        Logger.Exception(ex, "Could not update registry for update installation-id (second try).");
        _LicenseRegistry.SetWindowsRegistryHelper(null);
        try
        {
          _LicenseRegistry.SaveToRegistry("-register ");
        }
        catch (Exception ex2)
        {
          Logger.Exception(ex2, "Could not update registry for update installation-id (third try).");
        }
      }
    }
    // Client connections are closed before the in-process service, if any, is stopped.
    ClientServiceAccessor.CloseServices();
    if (_Service != null)
      _Service.StopService();
  }
}

/// <summary>
/// Provides methods to view and update progress displays.
/// </summary>
///
public sealed class StatisticsFormatView : DelegateOperationView
{

  public StatisticsFormatView() : base() { }

  public StatisticsFormatView(IOperationView parent) : base(parent) { }

  /// <summary>
  /// Raises change notifications for every formatted property after the base updates, so bindings
  /// re-read all six values.
  /// </summary>
  public override void FireUpdates()
  {
    base.FireUpdates();
    FirePropertyChanged("FileSize");
    FirePropertyChanged("Speed");
    FirePropertyChanged("CountSpeed");
    FirePropertyChanged("ShredCountSpeed");
    FirePropertyChanged("FilesCount");
    FirePropertyChanged("ShredsCount");
  }

  /// <summary>
  /// Returns formatted total size.
  /// </summary>
  public string FileSize
  {
    get { return FormatFileSize(Size); }
  }

  /// <summary>
  /// Returns averaged speed in Bytes per second, or "-" if not measurable yet.
  /// </summary>

  public string Speed
  {
    get
    {
      return FormatSpeed(AverageSizePerSecond);
    }
  }

  /// <summary>
  /// Returns averaged speed in counts per second, or "-" if not measurable yet.
  /// </summary>
  public string CountSpeed
  {
    get
    {
      // CountSpeed and ShredCountSpeed both read AverageCountPerSecond; only the unit pattern
      // differs.
      return FormatCountPerSecond(AverageCountPerSecond, GlobalStrings.Files());
    }
  }

  /// <summary>
  /// Returns averaged speed in counts per second, or "-" if not measurable yet.
  /// </summary>
  public string ShredCountSpeed
  {
    get
    {
      return FormatCountPerSecond(AverageCountPerSecond, GlobalStrings.Shreds());
    }
  }

  /// <summary>
  /// Returns formatted total operation count
  /// </summary>
  public string FilesCount
  {
    get
    {
      return FormatFilesCount(Count);
    }
  }

  /// <summary>
  /// Returns formatted total operation count
  /// </summary>
  public string ShredsCount
  {
    get
    {
      return FormatShredsCount(Count);
    }
  }
  

  #region Locale fomat methods


  /// <summary>
  /// Returns a language specific representation of file size
  /// for use in status bar.
  /// </summary>
  public static string FormatFileSize(ulong size)
  {
    // The ulong is cast to long before conversion.
    return ByteUnitConverter.ConvertByteToByteUnitString((long)size, true);
  }

  /// <summary>
  /// Returns language specific representation of file count
  /// for use in status bar.
  /// </summary>
  public static string FormatFilesCount(ulong count)
  {
    // The count is shown with group separators, followed by the localized unit pattern, which is
    // formatted with count minus one as its argument.
    return string.Format("{0:N0} {1}", count, string.Format(GlobalStrings.Files(), count - 1));
  }

  /// <summary>
  /// Returns language specific representation of directory count
  /// for use in status bar.
  /// </summary>
  public static string FormatDirectoriesCount(ulong count)
  {
    return string.Format("{0:N0} {1}", count, string.Format(GlobalStrings.Directories(), count - 1));
  }

  /// <summary>
  /// Returns language specific representation of count in directories
  /// for use in status bar.
  /// </summary>
  public static string FormatInDirectoriesCount(ulong count)
  {
    return string.Format("{0:N0} {1}", count, string.Format(GlobalStrings.InDirectories(), count - 1));
  }

  /// <summary>
  /// Returns language specific representation of shred count
  /// for use in status bar.
  /// </summary>
  public static string FormatShredsCount(ulong count)
  {
    return string.Format("{0:N0} {1}", count, string.Format(GlobalStrings.Shreds(), count - 1));
  }

  /// <summary>
  /// Returns a language specific representation of file size
  /// for use in status bar.
  /// </summary>
  public static string FormatSpeed(double speed)
  {
    // Zero or negative speed yields "-"; otherwise the value is truncated to whole bytes (1536.9
    // becomes 1536) before unit conversion.
    if (speed <= 0.0)
    {
      return "-";
    }
    else
    {
      return string.Format(CommonResources.Throughput_sec, ByteUnitConverter.ConvertByteToByteUnitString((long)speed, true));
    }
  }

  public static string FormatCountPerSecond(double speed, string unitFormat)
  {
    // The pattern begins with {0:N0}, which receives an already formatted string, so the precision
    // chosen below is what appears.
    string pattern = "{0:N0} " + string.Format(CommonResources.Throughput_sec, string.Format(unitFormat, speed - 1.0));
    if (speed <= 0.0)
    {
      return "-";
    }
    else if (speed > 100.0 || Math.Round(speed) == speed)
    {
      // Whole numbers and values above 100 get no decimals: 150.7 shows as 151 and 5.0 as 5.
      return string.Format(pattern, speed.ToString("N0"));
    }
    else if (speed > 10.0)
    {
      // Values above 10 and up to 100 get one decimal, so 42.57 shows as 42.6.
      return string.Format(pattern, speed.ToString("N1"));
    }
    else
    {
      // Values above 0 and up to 10 get two decimals, so 3.256 shows as 3.26.
      return string.Format(pattern, speed.ToString("N2"));
    }
  }


  #endregion

}
