using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.FileShredder.Presentation;
using GardeNo.HardlinkBackup.FileShredder.Properties;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.States;
using GardeNo.Threading;
using GardeNo.UI.Base;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Utilities.Command;
using Resources = GardeNo.HardlinkBackup.FileShredder.Properties.Resources;

#region -=<< GardeNo.UI.Base.AbstractFeature >>=-

/// <summary>
/// Feature which shreds a file or rebuilds a shredded file.
/// </summary>
public sealed partial class ShredderFeature : AbstractFeature
{
    #region Members

    /// <summary>
    /// The selected file path
    /// </summary>
    private string _filePath;

    /// <summary>
    /// The target file path
    /// </summary>
    private string _targetFilePath;

    /// <summary>
    /// True if the file path is empty
    /// </summary>
    private readonly IBooleanState _filePathEmptyBooleanState;

    /// <summary>
    /// True if the target file path is empty
    /// </summary>
    private readonly IBooleanState _targetFilePathEmptyBooleanState;

    /// <summary>
    /// State of the RebuildMode switch
    /// </summary>
    private readonly MutableBooleanState _rebuildMode = new MutableBooleanState(false);

    /// <summary>
    /// State of the active operation
    /// </summary>
    private readonly MutableBooleanState _runningState = new MutableBooleanState(false);

    /// <summary>
    /// The progress monitor, which contains all progress UI needed info
    /// </summary>
    private readonly DefaultProgressMonitor _progressMonitor = new DefaultProgressMonitor();

    /// <summary>
    /// Timer for the progress notifications
    /// </summary>
    private readonly SingleThreadTimer _progressUpdateTimer = new SingleThreadTimer(@"ProgressUpdateTimer", TimeSpan.FromMilliseconds(300), true);

    /// <summary>
    /// Duration of the last operation
    /// </summary>
    private TimeSpan opTimeSpan = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Action to invoke around progress update
    /// </summary>
    private UpdateProgressDelegate _updateProgressAction;

    /// <summary>
    /// Action to invoke if an error occures.
    /// </summary>
    private Action<Exception> _showErrorAction;

    /// <summary>
    /// Last shred
    /// </summary>
    private ShreddedFile _shreddedFile;

    #endregion
    #region Construction

    public ShredderFeature(IBooleanState filePathEmptyBooleanState, IBooleanState targetFilePathEmptyBooleanState)
    {
        ArgumentChecker.CheckNotNull(filePathEmptyBooleanState, @"filePathEmptyBooleanState");

        _filePathEmptyBooleanState = filePathEmptyBooleanState;
        _targetFilePathEmptyBooleanState = targetFilePathEmptyBooleanState;

        CanStartOperationBooleanState = NOTBooleanState.Create(ORBooleanState.Create(_runningState, filePathEmptyBooleanState, targetFilePathEmptyBooleanState));
        ShredModeNotRunningBooleanState = ANDBooleanState.Create(NOTBooleanState.Create(_rebuildMode), NOTBooleanState.Create(_runningState));
        RebuildModeNotRunningBooleanState = ANDBooleanState.Create(_rebuildMode, NOTBooleanState.Create(_runningState));

        _progressUpdateTimer.Tick += ProgressUpdateTimerOnTick;
    }

    #endregion

    #region Public Members

    public void StartShred(string filePath, string targetFilePath)
    {
        // Start Process
        opTimeSpan = TimeSpan.Zero;
        Task.Factory.StartNew(() => ProgressTrackable.TrackProgressVoid(() => DoStartShredding(filePath, targetFilePath, () => _progressMonitor.IsCancelRequested), _progressMonitor, Resources.TargetFeature_PREPARE_PLEASE_WAIT));
    }

    public void StartRebuild(string filePath, string targetFilePath)
    {
        // Start Process
        Task.Factory.StartNew(() => ProgressTrackable.TrackProgressVoid(() => DoStartRebuild(filePath, targetFilePath, () => _progressMonitor.IsCancelRequested), _progressMonitor, Resources.TargetFeature_PREPARE_PLEASE_WAIT));
    }

    public string FinishedOperationMessage
    {
        get
        {
            if ((opTimeSpan.Ticks > 0) && (_shreddedFile != null))
            {
                return RebuildMode.IsEnabled()
                    ? string.Format(MessageResources.GetRebuildCompletedFormat(), ByteUnitConverter.ConvertByteToByteUnitString(_shreddedFile.Length), DateTimeExtension.ToNiceString(opTimeSpan, true), ByteUnitConverter.ConvertByteToByteUnitString((long)(_shreddedFile.Length / opTimeSpan.TotalSeconds)))
                    : string.Format(MessageResources.GetShredCompletedFormat(), ByteUnitConverter.ConvertByteToByteUnitString(_shreddedFile.Length), DateTimeExtension.ToNiceString(opTimeSpan, true), ByteUnitConverter.ConvertByteToByteUnitString((long)(_shreddedFile.Length / opTimeSpan.TotalSeconds)));
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Cancel the active operation
    /// </summary>
    public void CancelOperation()
    {
        // Request cancellation
        _progressMonitor.RequestCancel();
    }

    /// <summary>
    /// Update the progress
    /// </summary>
    /// <param name="singleThreadTimer"></param>
    private void ProgressUpdateTimerOnTick(SingleThreadTimer singleThreadTimer)
    {
        // Not running and already disposed ?
        if ((_updateProgressAction != null) && (Application.Current != null) && (_progressMonitor.IsRunning))
        {
            Application.Current.Dispatcher.BeginInvoke(_updateProgressAction, _progressMonitor.Progress, _progressMonitor.CurrentTask, _progressMonitor);
        }
    }

    /// <summary>
    /// Show en error by doing the delegate call on the correct dispatcher thread
    /// </summary>
    /// <param name="exception"></param>
    private void ShowError(Exception exception)
    {
        // Not running and already disposed ?
        if ((_showErrorAction != null) && (Application.Current != null))
        {
            Application.Current.Dispatcher.BeginInvoke(_showErrorAction, exception);
        }
    }

    /// <summary>
    /// Delegate for progress update
    /// </summary>
    public UpdateProgressDelegate UpdateProgressAction
    {
        get { return _updateProgressAction; }
        set { _updateProgressAction = value; }
    }

    /// <summary>
    /// Showing the error
    /// </summary>
    public Action<Exception> ShowErrorAction
    {
        get { return _showErrorAction; }
        set { _showErrorAction = value; }
    }

    /// <summary>
    /// True if the file path is empty.
    /// </summary>
    public IBooleanState FilePathEmptyBooleanState
    {
        get { return _filePathEmptyBooleanState; }
    }

    public IBooleanState TargetFilePathEmptyBooleanState
    {
        get { return _targetFilePathEmptyBooleanState; }
    }

    /// <summary>
    /// if true the command is started
    /// </summary>
    public IBooleanState RunningBooleanState
    {
        get { return _runningState; }
    }


    /// <summary>
    /// CanStart Property wird in StartCommand verwendet, um die Button Enabled zu schalten
    /// </summary>
    public IBooleanState CanStartOperationBooleanState { get; }

    /// <summary>
    /// True if the shred mode is active and no operation is running
    /// </summary>
    public IBooleanState ShredModeNotRunningBooleanState { get; }

    /// <summary>
    /// True if the rebuild mode is active and no operation is running
    /// </summary>
    public IBooleanState RebuildModeNotRunningBooleanState { get; }

    /// <summary>
    /// Returns the file path
    /// </summary>
    public string FilePath
    {
        get { return _filePath; }
        set
        {
            if (Equals(value, _filePath))
            {
                return;
            }

            _filePath = value;

            // Check the file name and set to rebuild mode
            if (!string.IsNullOrWhiteSpace(_filePath))
            {
                _rebuildMode.SetValue(ShreddedFile.IsShreddedFile(_filePath));
            }

            if (RebuildMode.IsEnabled())
            {
                TargetFilePath = ShreddedFile.GetOriginalFilePath(value);
            }
            else
            {
                TargetFilePath = ShreddedFile.GetShreddedFilePath(value);
            }


            // Reset statistics if something changes
            ResetStatistics();
            FirePropertyChanged(nameof(FilePath));
            FirePropertyChanged(nameof(HeaderLabelText));
        }
    }

    public string TargetFilePath
    {
        get { return _targetFilePath; }

        set
        {
            if (Equals(value, _targetFilePath))
            {
                return;
            }

            _targetFilePath = value;

            // Reset statistics if something changes
            ResetStatistics();
            FirePropertyChanged(nameof(TargetFilePath));
        }
    }

    /// <summary>
    /// Reset statistics
    /// </summary>
    private void ResetStatistics()
    {
        // Reset values
        opTimeSpan = TimeSpan.Zero;

        // Invoke inside the right dispatcher
        Application.Current.Dispatcher.InvokeIfNeeded(FirePropertyChanged, @"FinishedOperationMessage");
    }

    /// <summary>
    /// Returns the RebuildMode state.
    /// </summary>
    public IBooleanState RebuildMode
    {
        get { return _rebuildMode; }
    }

    /// <summary>
    /// Header label text for the current mode
    /// </summary>
    public string HeaderLabelText
    {
        get
        {
            return RebuildMode.IsEnabled()
                ? MessageResources.GetRebuildHeaderText()
                : MessageResources.GetShredHeaderText();
        }
    }
    #endregion
}

#endregion

/// <summary>
/// Hauptklasse für die Anwendung
/// </summary>
public sealed class Program
{
    /// <summary>
    /// Defines the main entry.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Install log dump
        LogManager.Install(new FileLogAdapter());
        FileLogAdapter.MaintainLogDirectory(10);

        // Map Settings
        LogManager.LogFilter = Settings.Default.LogFilter;

        // Log for verification
        var applicationAssembly = AssemblyHelper.GetAssembly();
        Logger.Info(@"Anwendung startet {0}, Version {1}...", AssemblyHelper.GetAssemblyTitle(applicationAssembly), AssemblyHelper.GetAssemblyVersionAsString(applicationAssembly));

        FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);
        var app = new Application();
        app.Startup += AppOnStartup;
        app.Run();
    }

    /// <summary>
    /// Statrt up time initialisation
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private static void AppOnStartup(object sender, StartupEventArgs e)
    {
        // Wire unbahdled exceptions
        AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

        // Check command line arguments
        Logger.Debug("Checking command line");
        if (!CommandLineOptions.GetInstance().HasValidArguments())
        {
            // Show error dialog as we cannot use the logger in this state
            MessageBoxHelper.ShowErrorMessage(ErrorResources.GetErrorCaption(), CommandLineOptions.GetInstance().GetValidationMessages(ErrorResources.GetResourceManager(), Environment.NewLine));
            Environment.Exit(11);
        }

        // Create and show the main window
        var mainWindow = new MainWindow();
        mainWindow.Show();
    }

    private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
    {
        try
        {
            if ((unhandledExceptionEventArgs != null) && (unhandledExceptionEventArgs.ExceptionObject is Exception))
            {
                var ex = (Exception) unhandledExceptionEventArgs.ExceptionObject;
                Logger.Exception(LogLevel.Fatal, ex, @"Unbehandelte technische Ausnahme im Thread {0}!", Thread.CurrentThread);
                MessageBoxHelper.ShowErrorMessage((Exception) unhandledExceptionEventArgs.ExceptionObject, GardeNo.UI.Resources.CommonResources.ResourceManager);
            }
            else
            {
                Logger.Fatal("!!! Unbehandelte technische Ausnahme !!!");
                Logger.Fatal(unhandledExceptionEventArgs == null ? @"<null>" : unhandledExceptionEventArgs.ExceptionObject.ToString());
                MessageBoxHelper.ShowErrorMessage(GardeNo.UI.Resources.MessageBoxResources.MessageBox_Title_Error, string.Format(GardeNo.UI.Resources.MessageBoxResources.MessageBox_TechnicalError_Text, unhandledExceptionEventArgs == null ? @"<null>" : unhandledExceptionEventArgs.ExceptionObject));
            }
        }
        catch (Exception ex)
        {
            // Last chance, else we receive another unhandled exception!
            Logger.Exception(LogLevel.Fatal, ex, @"Unbehandelte technische Ausnahme in der CurrentDomain_UnhandledException Methode!");
        }

        Logger.Fatal(@"Anwendung beendet sich mit {0}.", 0x0A);
        Environment.Exit(0x0A);
    }
}

/// <summary>
/// Command line arguments of the application
/// </summary>
public sealed class CommandLineOptions : CommandLineArguments
{
    /// <summary>
    /// The file passed on the command line
    /// </summary>
    private string _inputFilePath;

    /// <summary>
    /// The shared instance
    /// </summary>
    private static readonly CommandLineOptions Instance = new CommandLineOptions();

    public CommandLineOptions()
    {
    }

    public CommandLineOptions(string commandLine)
        : base(commandLine)
    {
    }

    /// <summary>
    /// True if the command line arguments are valid
    /// </summary>
    public bool HasValidArguments()
    {
        return IsValid();
    }

    /// <summary>
    /// Returns the shared instance
    /// </summary>
    public static CommandLineOptions GetInstance()
    {
        return Instance;
    }

    /// <summary>
    /// Returns the file passed on the command line
    /// </summary>
    public string GetInputFilePath()
    {
        return _inputFilePath;
    }

    private void SetInputFilePath(string inputFilePath)
    {
        _inputFilePath = inputFilePath;
    }

    protected override void ParseCommandLineArguments(CommandLineArgument[] arguments, int optionCount, int parameterCount)
    {
        SetInputFilePath(null);
        foreach (var argument in arguments)
        {
            if (argument.IsOption)
            {
                // No options are supported
                Invalidate(@"CommandLineArguments_UNKNOW_OPTION", argument.OptionName);
            }
            else if (argument.IsParameter)
            {
                if (GetInputFilePath() != null)
                {
                    // Only one file is supported
                    Invalidate(@"CommandLineArguments_TOO_MANY_FILES", argument.Argument);
                }
                else if (FileSystem.Instance.FileExists(argument.Argument))
                {
                    SetInputFilePath(argument.Argument);
                }
                else
                {
                    Invalidate(@"CommandLineArguments_FILE_NOT_FOUND", argument.Argument);
                }
            }
        }
    }
}
