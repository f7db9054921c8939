/*
 * Main sets up the process in a fixed order: file logging, long-path file access, display culture,
 * then the service client. It then runs a WPF application whose only window is invisible. The
 * Startup handler installs the process-wide exception handler and creates the tray icon. Closing
 * the window ends the process with code 0, and an unhandled exception after startup ends it with
 * code 10.
 */
using System;
using System.Windows;
using GardeNo.Logging;
using GardeNo.HardlinkBackup.UI.Properties;
using System.Diagnostics;
using GardeNo.HardlinkBackup.UI.Presentation;
using GardeNo.Utilities;
using System.Threading;
using System.Globalization;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.Engine.IO;

namespace GardeNo.HardlinkBackup.Tray
{
    public sealed class HardlinkBackupTray
    {


        public HardlinkBackupTray()
        {

        }

        /// <summary>
        /// WPF requires its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Initialize logging first so that every Logger.Info method call can be provided with the assembly.
            LogManager.Install(new FileLogAdapter());
            FileLogAdapter.MaintainLogDirectory(10, null, null);
            LogManager.LogFilter = Settings.Default.LogFilter;

            var trayAssembly = AssemblyHelper.GetAssembly();
            Logger.Info(Strings.Txt_LoggingStarted, AssemblyHelper.GetAssemblyTitle(trayAssembly), AssemblyHelper.GetAssemblyVersionAsString(trayAssembly));
            
            // Install the alpha feature FileSystemAccess instance
            FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);
            
            // If GetCultureInfo rejects the code, the exception is swallowed, the thread keeps its
            // current culture and nothing is logged.
            if (!String.IsNullOrEmpty(Settings.Default.Language))
                try
                {
                    CultureInfo ci = CultureInfo.GetCultureInfo(Settings.Default.Language);
                    Logger.Info(Strings.Msg_LanguageChanged, ci);
                    Thread.CurrentThread.CurrentCulture = ci;
                    Thread.CurrentThread.CurrentUICulture = ci;
                }
                catch { /* Ignore problems with language code */ }
            else
                Logger.Info(Strings.Msg_LanguageFound, Thread.CurrentThread.CurrentCulture);



            // Fix port number if user defined
            Settings.Default.ServiceCommSettings.UseUserPort = UserPort.Default.Enabled;
            // UseUserPort is set first because Initialize receives this same settings object.
            ClientServiceAccessor.Initialize(Settings.Default.ServiceCommSettings);


            Application trayWindow = new Application();
            trayWindow.Startup += new StartupEventHandler(trayWindow_Startup);

            // The window is zero-sized, placed off-screen, minimized and kept out of the taskbar,
            // so the user never sees it. It still gives Run a main window, which keeps the message
            // loop alive.
            Window mainWindow = new Window()
            {
                Width = 0.0,
                Height = 0.0,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -10,
                Top = -10,
                Visibility = Visibility.Hidden,
                ShowInTaskbar = false,
                WindowState = WindowState.Minimized
            };

            mainWindow.Closed += (s, e) =>
            {
                Logger.Info(Strings.Msg_TrayQuit);

                // Environment.Exit ends the whole process at once, so Run never returns normally.
                Environment.Exit(0);
            };
            trayWindow.Run(mainWindow);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                // If args is set but ExceptionObject is null, the ToString call in the else branch
                // throws, and the catch below logs that.
                if(args != null && args.ExceptionObject is Exception)
                {
                    Exception ex = (Exception)args.ExceptionObject;
                    Logger.Exception(LogLevel.Fatal, ex, Strings.Msg_UnhandledApplicationException, Thread.CurrentThread);
                }
                else
                {
                    Logger.Fatal(Strings.Msg_ErrApplicationNSTerminating);
                    Logger.Fatal(args == null ? "" : args.ExceptionObject.ToString());
                }
            }
            catch(Exception ex)
            {
                Logger.Exception(LogLevel.Debug, ex, Strings.Msg_UnhandledApplicationException2);
            }
            
            // Every path, including a failure while logging, ends here with exit code 10.
            Logger.Fatal(Strings.Msg_ErrApplicationTerminating, 10);
            Environment.Exit(10);
        }

        static void trayWindow_Startup(object sender, StartupEventArgs e)
        {
            // The handler is registered only once Run has started the application, so failures
            // earlier in Main do not reach it.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            new HardlinkBackupTrayIcon();
        }

    }
}
