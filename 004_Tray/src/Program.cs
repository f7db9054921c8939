/*
 * Starts the tray process in a fixed order. It installs file logging and the file system access,
 * applies the configured UI culture, and enables the user port for the service client when the
 * command-line option is present. It then runs WPF with an invisible main window. The Startup
 * handler creates the tray icon and hooks an unhandled-exception handler that logs the error and
 * ends the process with exit code 10.
 */
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.UI.Presentation;
using GardeNo.Logging;
using GardeNo.Utilities;
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using GardeNo.HardlinkBackup.UI;
using System.Reflection;
using GardeNo.HardlinkBackup.UI.Properties;

public sealed class Program
{
    [STAThread]
    public static void Main()
    {
        // Logging is set up before anything else so that every later step can write to the log.
        LogManager.Install(new FileLogAdapter());
        FileLogAdapter.MaintainLogDirectory(10);
        LogManager.LogFilter = Settings.Default.LogFilter;
        Assembly assembly = AssemblyHelper.GetAssembly();
        Logger.Info(Logs.Jalnovia_3, AssemblyHelper.GetAssemblyTitle(assembly), AssemblyHelper.GetAssemblyVersionAsString(assembly));

        FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);

        // An unknown culture name makes GetCultureInfo throw, and the empty catch then leaves both
        // thread cultures at their defaults.
        if (!String.IsNullOrEmpty(Settings.Default.Language))
        {
            try
            {
                CultureInfo cultureInfo = CultureInfo.GetCultureInfo(Settings.Default.Language);
                Logger.Info(Logs.Jalnovia_1, cultureInfo);
                System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
            }
            catch { }
        }
        else Logger.Info(Logs.Jalnovia_2, Thread.CurrentThread.CurrentCulture);

        StartupArguments commandLineArgs = StartupArguments.GetDefault();
        // The flag has to be stored in the shared settings before Initialize receives them;
        // without the option it is false.
        Settings.Default.ServiceCommSettings.UseUserPort = commandLineArgs.IsUserPortRequested();
        ClientServiceAccessor.Initialize(Settings.Default.ServiceCommSettings);

        Application app = new Application();
        app.Startup += new StartupEventHandler(ApplicationStartup);
        // Run needs a main window, so this one has zero size, sits off-screen, stays hidden and is
        // kept out of the taskbar.
        Window mainWindow = new Window
        {
            Width = 0,
            Height = 0,
            WindowStyle = WindowStyle.None,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -10,
            Top = -10,
            Visibility = Visibility.Hidden,
            ShowInTaskbar = false,
            WindowState = WindowState.Minimized
        };

        mainWindow.Closed += new EventHandler(delegate { });
        app.Run(mainWindow); // The application doesn't use the main window, but we have to define one
    }

    private static void ApplicationUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // An exception object that is not an Exception is logged through ToString, and if
            // logging itself throws, the catch records that failure instead.
            if (e != null
                && e.ExceptionObject is Exception)
            {
                Logger.Exception(LogLevel.Fatal, e.ExceptionObject as Exception, Logs.Jalnovia_4, Thread.CurrentThread);
            }
            else
            {
                Logger.Fatal(Logs.Jalnovia_5);
                Logger.Fatal(e == null ? Logs.Jalnovia_6 : e.ExceptionObject.ToString());
            }
        }
        catch(Exception ex)
        {
            Logger.Exception(LogLevel.Fatal, ex, Logs.Jalnovia_7);
        }
        // This runs on every path, so any unhandled exception ends the process with exit code 10.
        Logger.Fatal(Logs.Jalnovia_8, 10);
        // Exit the application process - much better than letting the process hang
        Environment.Exit(10);
    }

    private static void ApplicationStartup(Object sender, StartupEventArgs startupEventArgs)
    {
        // The handler is hooked here in Startup, so exceptions thrown before the application
        // starts are not routed to it.
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ApplicationUnhandledException);

        new HardlinkBackupTrayIcon();
    }
}
