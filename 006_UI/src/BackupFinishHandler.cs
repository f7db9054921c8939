/*
 * Runs the action chosen for the end of a backup, optionally after a delay that is read from the
 * options each time it is needed. The action can be nothing, closing the application, logging off,
 * standby, hibernate or shutdown. With a countdown, ExecuteFinishAction shows a cancellable
 * warning dialog through notifyRemainingSeconds, which calls PerformFinishAction when the result
 * is not Cancel. Without one, it sleeps on the application dispatcher for the delay and then
 * performs the action, unless the window's IsVisibleChanged handler has meanwhile scheduled
 * continueWaiting, which turns the rest of the wait into a countdown dialog and clears the waiting
 * flag. Completion is recorded in a lock-guarded flag that IsActionDone reads, and the
 * close-after-action setting adds an application close once PerformFinishAction ends.
 */
using GardeNo.Logging;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Engine = GardeNo.HardlinkBackup.Engine;
using UI = GardeNo.HardlinkBackup.UI;
using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;

/// <summary>
/// Handler for backup finish action
/// </summary>
public sealed class BackupFinishHandler
{
    #region properties
    /// <summary>
    /// Get or set action after finishing the backup
    /// </summary>
    public Engine.TO.BackupDefinition.BackupFinishAction FinishAction
    {
        get;
        set;
    }

    /// <summary>
    /// Hosting window
    /// </summary>
    private Window finishActionWindow;
    /// <summary>
    /// Returns the window given to the constructor; closeApplication routes the Close command to
    /// it, and the visibility handler uses its IsVisible and Dispatcher.
    /// </summary>
    public Window GetWindow()
    {
        return finishActionWindow;
    }

    private void setWindow(Window value)
    {
        finishActionWindow = value;
    }

    /// <summary>
    /// Time of start of waiting for finish action
    /// </summary>
    private DateTime waitingStartedTime = DateTime.MinValue;

    /// <summary>
    /// True while waiting for the finish action to start
    /// </summary>
    private bool isWaitingForFinishAction = false;

    /// <summary>
    /// Flag for executed finish action
    /// </summary>
    private bool finishActionExecuted = false;

    /// <summary>
    /// Flag for close application after executing finish action
    /// </summary>
    private bool closeApplicationAfterFinishAction = false;

    public bool GetCloseAfterAction()
    {
        return closeApplicationAfterFinishAction;
    }

    /// <summary>
    /// A true value makes PerformFinishAction close the application after any action other than
    /// Close, even when that action threw; for Close no second close is requested.
    /// </summary>
    public void SetCloseAfterAction(bool value)
    {
        closeApplicationAfterFinishAction = value;
    }

    /// <summary>
    /// Sleep action while waiting for finish action
    /// </summary>
    private Action sleepAction = null;

    /// <summary>
    /// Flag for external executed finish action
    /// </summary>
    public bool IsActionDone()
    {
        // Locks the same object as the two writers in ExecuteFinishAction and PerformFinishAction,
        // so a caller on another thread sees the flag once either has set it.
        lock (this)
        {
            return finishActionExecuted;
        }
    }
    #endregion

    #region constructor
    /// <summary>
    /// Constructor of handler
    /// </summary>
    /// <param name="window">parent window</param>
    /// <param name="finishAction">backup finish action</param>
    public BackupFinishHandler(Window window, Engine.TO.BackupDefinition.BackupFinishAction finishAction)
    {
        // The window is required because the visibility handler and closeApplication dereference
        // it without further checks.
        ArgumentChecker.CheckNotNull(window, "window");

        FinishAction = finishAction;

        setWindow(window);

        // Only a window becoming visible during a non-countdown wait matters; the work is posted
        // with BeginInvoke, so continueWaiting runs after the visibility change has been handled
        // rather than inside the event.
        window.IsVisibleChanged += (_, __) =>
        {
            if (GetWindow().IsVisible && isWaitingForFinishAction)
            {
                GetWindow().Dispatcher.BeginInvoke((Action)continueWaiting);
            }
        };
    }
    #endregion

    #region methods
    /// <summary>
    /// Turns a pending silent wait into a countdown dialog for the time still left. Example: with a
    /// 30 s delay and the window shown 12 s after the wait began, timeLeft is 18 s and the dialog
    /// starts at 18; 17.8 s would show 17 because the cast truncates. With less than one second
    /// left nothing happens and the flag stays set, so the sleeping ExecuteFinishAction performs
    /// the action itself.
    /// </summary>
    private void continueWaiting()
    {
        TimeSpan timeLeft = TimeSpan.FromSeconds(UI.TO.OptionsTO.Instance.FinishActionDelay)
            .Subtract(DateTime.Now.Subtract(waitingStartedTime));
        if (timeLeft.TotalSeconds >= 1)
        {
            // Cleared before the dialog so that, when the dispatcher sleep in ExecuteFinishAction
            // returns, its isWaitingForFinishAction check fails and the action is not performed a
            // second time; the dialog result decides instead.
            isWaitingForFinishAction = false;

            notifyRemainingSeconds((int)timeLeft.TotalSeconds);

            // The field is filled only by the callback passed to DispatcherExtension.Sleep, so it
            // stays null if no sleep was started; it is invoked after notifyRemainingSeconds
            // returns.
            Action action = sleepAction;
            if (action != null)
            {
                action();
            }
        }
    }

    /// <summary>
    /// Executes finish action after the configured delay
    /// </summary>
    /// <param name="showCountdown">true, if the countdown message is shown at once</param>
    public void ExecuteFinishAction(bool showCountdown)
    {
        // Resets any wait left from an earlier call before a path is chosen.
        isWaitingForFinishAction = false;

        if (showCountdown)
        {
            // With nothing to do, the action counts as executed at once and no dialog is shown.
            if (FinishAction == Engine.TO.BackupDefinition.BackupFinishAction.Nothing)
            {
                lock (this)
                {
                    finishActionExecuted = true;
                }
            }
            else
            {
                waitingStartedTime = DateTime.Now;
                // Shows the full configured delay; if the user does not cancel,
                // notifyRemainingSeconds performs the action with error dialogs enabled.
                notifyRemainingSeconds(GetFinishActionDelay());
            }
        }
        else
        {
            // A delay of zero or less, or the Nothing action, skips the wait and performs
            // directly; for Nothing that only logs, sets the executed flag and applies the
            // close-after-action setting.
            if (UI.TO.OptionsTO.Instance.FinishActionDelay > 0
                && FinishAction != Engine.TO.BackupDefinition.BackupFinishAction.Nothing)
            {
                waitingStartedTime = DateTime.Now;
                // Set before sleeping so the visibility handler can take over the wait;
                // continueWaiting clears it when it does.
                isWaitingForFinishAction = true;

                // Without a running WPF application there is no dispatcher to sleep on, so the
                // action follows at once if the flag is still set.
                if (Application.Current != null)
                {
                    DispatcherExtension.Sleep(Application.Current.Dispatcher,
                        TimeSpan.FromSeconds(GetFinishActionDelay()),
                        action => { sleepAction = action; });
                }

                // Still true only if continueWaiting did not run or found less than a second left;
                // otherwise the countdown dialog has already decided.
                if (isWaitingForFinishAction)
                {
                    PerformFinishAction(false);
                }
            }
            else
            {
                PerformFinishAction(false);
            }
        }
    }

    /// <summary>
    /// Shows the countdown dialog for FinishAction and performs the action, with error dialogs,
    /// unless the dialog returns Cancel. Nothing returns before any dialog, and an enum value
    /// without a case keeps the initial Cancel, so nothing is performed.
    /// </summary>
    private void notifyRemainingSeconds(int remainingSeconds)
    {
        MessageBoxButton result = MessageBoxButton.Cancel;
        switch (FinishAction)
        {
            case Engine.TO.BackupDefinition.BackupFinishAction.Nothing:
                {
                    return;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.Close:
                {
                    result = ShowCloseMessage(remainingSeconds);
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.LogOff:
                {
                    result = ShowLogOffMessage(remainingSeconds);
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.Standby:
                {
                    result = ShowSuspendMessage(remainingSeconds);
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.Hibernate:
                {
                    result = ShowHibernateMessage(remainingSeconds);
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.Shutdown:
                {
                    result = ShowShutDownMessage(remainingSeconds);
                    break;
                }
        }

        if (result != MessageBoxButton.Cancel)
        {
            //execute finish action
            PerformFinishAction(true);
        }
    }

    /// <summary>
    /// Runs ApplicationCommands.Close against the hosting window on the application's dispatcher
    /// thread. When called from another thread it re-posts itself with BeginInvoke and returns at
    /// once, so the close happens later; an exception from the command is logged and not rethrown.
    /// </summary>
    private void closeApplication()
    {
        if (Application.Current != null && Application.Current.Dispatcher != null
            && !Application.Current.Dispatcher.CheckAccess())
        {
            Application.Current.Dispatcher.BeginInvoke((Action)delegate ()
            {
                closeApplication();
            });
        }
        else
        {
            try
            {
                ApplicationCommands.Close.Execute(null, GetWindow());
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Error on closing application:");
            }
        }
    }

    /// <summary>
    /// Wait for finish action start
    /// </summary>
    public int GetFinishActionDelay()
    {
        // Read from the options instance on every call, so a changed setting affects later waits;
        // the value is taken as seconds by TimeSpan.FromSeconds.
        return UI.TO.OptionsTO.Instance.FinishActionDelay;
    }

    /// <summary>
    /// Maps FinishAction to its display text for logs and error messages; an unknown value falls
    /// back to the text for Nothing.
    /// </summary>
    public string GetFinishActionName()
    {
        string result;
        switch (FinishAction)
        {
            case Engine.TO.BackupDefinition.BackupFinishAction.Nothing:
                {
                    result = GlobalStrings.BackupFinishActionNothing();
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.Close:
                {
                    result = GlobalStrings.BackupFinishActionClose();
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.LogOff:
                {
                    result = GlobalStrings.BackupFinishActionLogOff();
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.Standby:
                {
                    result = GlobalStrings.BackupFinishActionStandby();
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.Hibernate:
                {
                    result = GlobalStrings.BackupFinishActionHibernate();
                    break;
                }
            case Engine.TO.BackupDefinition.BackupFinishAction.Shutdown:
                {
                    result = GlobalStrings.BackupFinishActionShutdown();
                    break;
                }
            default:
                {
                    result = GlobalStrings.BackupFinishActionNothing();
                    break;
                }
        }

        return result;
    }

    /// <summary>
    /// Performs finish action
    /// </summary>
    /// <param name="showExceptions">true, if shows exceptions at showing UI</param>
    public void PerformFinishAction(bool showExceptions)
    {
        // Read before the try so the catch and finally blocks can name the action.
        string finishActionText = GetFinishActionName();

        try
        {
            Logger.Info("Performing backup finish action \"{0}\"", finishActionText);

            switch (FinishAction)
            {
                case Engine.TO.BackupDefinition.BackupFinishAction.Nothing:
                    {
                        break;
                    }
                case Engine.TO.BackupDefinition.BackupFinishAction.Close:
                    {
                        closeApplication();
                        break;
                    }
                case Engine.TO.BackupDefinition.BackupFinishAction.LogOff:
                    {
                        SystemUtilities.LogOffCurrentUser();
                        break;
                    }
                case Engine.TO.BackupDefinition.BackupFinishAction.Standby:
                    {
                        SystemUtilities.SuspendComputer();
                        break;
                    }
                case Engine.TO.BackupDefinition.BackupFinishAction.Hibernate:
                    {
                        SystemUtilities.HibernateComputer();
                        break;
                    }
                case Engine.TO.BackupDefinition.BackupFinishAction.Shutdown:
                    {
                        SystemUtilities.ShutDownComputer();
                        break;
                    }
            }

            // Reached only when the switch returned normally, so a throwing system call leaves
            // IsActionDone false; for Close the flag may be set before a re-posted close has run.
            lock (this)
            {
                finishActionExecuted = true;
            }
        }
        catch (Exception e)
        {
            Logger.Exception(e, "Error on executing backup finish action \"{0}\":", finishActionText);
            // Within this class only the user-confirmed countdown path passes true; the silent
            // paths pass false and only log.
            if (showExceptions)
            {
                MessageBoxHelper.ShowErrorMessage(GardeNo.UI.Resources.MessageBoxResources.MessageBox_Title_Error,
                    string.Format(ErrorMessages.PerformFinishAction(), finishActionText, e));
            }
        }
        finally
        {
            // Runs whether the action succeeded or threw.
            if (closeApplicationAfterFinishAction
                && FinishAction != Engine.TO.BackupDefinition.BackupFinishAction.Close)
            {
                Logger.Info("Close application additionally after performing finish action \"{0}\"", finishActionText);

                closeApplication();
            }
        }
    }

    /// <summary>
    /// Each Show method builds the same warning dialog from four localized strings of its action
    /// (title, message, button text, countdown text) plus the seconds to count down, and returns
    /// the chosen button; notifyRemainingSeconds treats anything but Cancel as confirmation.
    /// </summary>
    public MessageBoxButton ShowSuspendMessage(int remainingSeconds)
    {
        return MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.Warning,
            GlobalStrings.BackupFinishActionStandbyTitle(), GlobalStrings.BackupFinishActionStandbyMessage(),
            GlobalStrings.BackupFinishActionStandbyButton(), GlobalStrings.BackupFinishActionStandbyCountdown(),
            remainingSeconds);
    }

    public MessageBoxButton ShowHibernateMessage(int remainingSeconds)
    {
        return MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.Warning,
            GlobalStrings.BackupFinishActionHibernateTitle(), GlobalStrings.BackupFinishActionHibernateMessage(),
            GlobalStrings.BackupFinishActionHibernateButton(), GlobalStrings.BackupFinishActionHibernateCountdown(),
            remainingSeconds);
    }

    public MessageBoxButton ShowLogOffMessage(int remainingSeconds)
    {
        return MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.Warning,
            GlobalStrings.BackupFinishActionLogOffTitle(), GlobalStrings.BackupFinishActionLogOffMessage(),
            GlobalStrings.BackupFinishActionLogOffButton(), GlobalStrings.BackupFinishActionLogOffCountdown(),
            remainingSeconds);
    }

    public MessageBoxButton ShowShutDownMessage(int remainingSeconds)
    {
        return MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.Warning,
            GlobalStrings.BackupFinishActionShutdownTitle(), GlobalStrings.BackupFinishActionShutdownMessage(),
            GlobalStrings.BackupFinishActionShutdownButton(), GlobalStrings.BackupFinishActionShutdownCountdown(),
            remainingSeconds);
    }

    /// <summary>
    /// Used for the Close action, whose confirmation leads PerformFinishAction to closeApplication
    /// instead of a SystemUtilities call.
    /// </summary>
    public MessageBoxButton ShowCloseMessage(int remainingSeconds)
    {
        return MessageBoxHelper.ShowActionCancelMessage(MessageBoxType.Warning,
            GlobalStrings.BackupFinishActionCloseTitle(), GlobalStrings.BackupFinishActionCloseMessage(),
            GlobalStrings.BackupFinishActionCloseButton(), GlobalStrings.BackupFinishActionCloseCountdown(),
            remainingSeconds);
    }
    #endregion
}
