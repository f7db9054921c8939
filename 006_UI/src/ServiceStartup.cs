/*
 * Makes sure the backup service can be reached before the UI continues. WaitForService polls the
 * service, and when it stays unreachable asks TryStartServiceOrPrompt to start it or, failing
 * that, shows a message box offering an elevated restart. The retry count is shared static state
 * that can be changed before the wait. If every route fails the process exits with code 12.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Service;
using GardeNo.Logging;

using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;

using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;

public static class ServiceStartup
{
  #region constant and static fields

  /// <summary>
  /// Number of thrown availability checks tolerated in one polling round.
  /// </summary>
  private static int s_maxRetryCount = 5;

  #endregion

  #region static members

  public static int GetMaxRetryCount( )
  {
    return s_maxRetryCount;
  }

  public static void SetMaxRetryCount(int number)
  {
    s_maxRetryCount = number;
  }

  /// <summary>
  /// initializes the client side of the service access. the application will be
  /// closed if the service is not reachable after the defined interval.
  /// </summary>
  /// <param name="waitWhileNotificationMethod">optional method which will be called while service will be accessable.</param>
  public static void WaitForService( Action waitWhileNotificationMethod )
  {
    bool retVal = false, retry = true;
    int tryCounter = 0;
    Logger.Debug( "Checking service availability" );

    while ( retry )
    {
      retry = false;

      // With the default of 5, up to five thrown checks are tried with a 300 ms pause after each,
      // about 1.5 seconds of sleeping per round.
      for ( int timeCounter = 0; !retVal && timeCounter < s_maxRetryCount; )
      {
        try
        {
          if ( ClientServiceAccessor.HardlinkBackupService.CheckIsAvailable() )
          {
            retVal = true;
          }
          else
          {
            // A plain false answer ends the round at once by pushing the counter past the limit,
            // so no further polling is done in this round.
            timeCounter = int.MaxValue;
          }
        }
        catch
        {
          retVal = false;
          timeCounter++;
          System.Threading.Thread.Sleep( 300 );
        }

        // The notification runs after every unsuccessful attempt, including the last one of a
        // round.
        if ( !retVal && waitWhileNotificationMethod != null )
        {
          waitWhileNotificationMethod();
        }
      }

      if ( !retVal )
      {
        // Only the first round tries to start the service directly; later rounds only prompt, and
        // a true result starts another polling round.
        retry = TryStartServiceOrPrompt( tryCounter < 1 );
        tryCounter++;
      }
    }

    if ( !retVal )
    {
      Logger.Fatal( "Service NOT available" );
      Environment.Exit( 12 );
    }
  }

  public static bool TryStartService()
  {
    return TryStartServiceOrPrompt( true );
  }

  /// <returns>ok?</returns>
  public static bool TryStartServiceOrPrompt( bool tryToStart )
  {
    bool retVal = false;

    // If starting fails or is not attempted, the prompt is shown only when not suppressed and a
    // WPF dispatcher exists; otherwise the result stays false.
    if ( tryToStart && ServiceHelper.StartService( "HardlinkBackupService", true ) )
    {
      retVal = true;
    }
    else
      if ( !Program.GetSuppressed() && Application.Current != null && Application.Current.Dispatcher != null )
      {
        if ( Application.Current.Dispatcher.CheckAccess() )
        {
          retVal = showMessageBoxOnTryToStartServiceFailed();
        }
        else
        {
          // The dialog is shown on the dispatcher thread, so calls from other threads go through a
          // blocking Invoke that returns the dialog's result.
          retVal = Application.Current.Dispatcher.Invoke( () => showMessageBoxOnTryToStartServiceFailed() );
        }
      }
    return retVal;
  }

  private static bool showMessageBoxOnTryToStartServiceFailed()
  {
    MessageBoxWindow messageBox = MessageBoxHelper.BuildMessage( MessageBoxType.Error,
      ErrorMessages.ServiceUnavailableTitle(),
      ErrorMessages.ServiceUnavailable(),
      MessageBoxResult.None );
    messageBox.AddButton( ErrorMessages.ServiceUnavailableRestart(), () => { return MessageBoxButton.Repair; } );
    messageBox.AddDefaultMessageButtons( MessageBoxButton.Abort );
    messageBox.ShowDialog();

    // Repair relaunches this assembly elevated with -startservice, and success returns true so the
    // caller polls again; any other result returns false.
    if ( ( MessageBoxButton )messageBox.Result == MessageBoxButton.Repair )
    {
      if ( SystemUtilities.RunElevated( AssemblyHelper.GetAssembly().CodeBase,
        "-startservice", true ) )
      {
        return true;
      }
      else
      {
        MessageBoxHelper.ShowErrorMessage( ErrorMessages.ServiceUnavailableTitle(),
          ErrorMessages.ServiceCouldNotBeStarted() );
        return false;
      }
    }
    return false;
  }

  #endregion
}
