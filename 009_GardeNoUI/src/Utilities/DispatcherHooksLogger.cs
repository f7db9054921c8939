/*
 * Writes a debug log line for each operation posted, completed or aborted on one dispatcher, and
 * each time that dispatcher goes inactive. It subscribes to the dispatcher's hooks in the
 * constructor and unsubscribes in Dispose. IsLogging mutes output without detaching the handlers.
 */
#region

using System;
using System.Reflection;
using System.Windows.Threading;

using GardeNo.Logging;
using GardeNo.Utilities;

#endregion

namespace GardeNo.UI.Utilities
{
   public class DispatcherHooksLogger : IDisposable
   {
      private readonly Dispatcher dispatcher;
      /// <summary>
      /// Read by reflection because DispatcherOperation does not expose its description publicly;
      /// the lookup is done once and shared by all instances.
      /// </summary>
      private static readonly PropertyInfo descriptionProperty = 
         typeof(DispatcherOperation).GetProperty("Description", BindingFlags.Instance | BindingFlags.NonPublic);
      private bool isLogging;
      public bool IsLogging
      {
         get { return isLogging; }
         set { isLogging = value; }
      }

      public DispatcherHooksLogger(Dispatcher dispatcher)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         this.dispatcher = dispatcher;
         this.dispatcher.Hooks.DispatcherInactive += OnDispatcherInactive;
         this.dispatcher.Hooks.OperationPosted += OnOperationPosted;
         this.dispatcher.Hooks.OperationCompleted += OnOperationCompleted;
         this.dispatcher.Hooks.OperationAborted += OnOperationAborted;
         // Logging is on from construction; while IsLogging is false the handlers stay attached
         // and just skip the log call.
         IsLogging = true;
      }

      private string GetDescription(DispatcherOperation operation)
      {
         return (string) descriptionProperty.GetValue(operation, null);
      }

      private void OnDispatcherInactive(object sender, EventArgs e)
      {
         if (IsLogging)
         {
            Logger.Debug($"OnDispatcherInactive");
         }
      }

      private void OnOperationPosted(object sender, DispatcherHookEventArgs e)
      {
         if (IsLogging)
         {
            Logger.Debug("OnOperationPosted: {0}", GetDescription(e.Operation));
         }
      }

      private void OnOperationCompleted(object sender, DispatcherHookEventArgs e)
      {
         if (IsLogging)
         {
            Logger.Debug("OnOperationCompleted: {0}", GetDescription(e.Operation));
         }
      }

      private void OnOperationAborted(object sender, DispatcherHookEventArgs e)
      {
         if (IsLogging)
         {
            Logger.Debug("OnOperationAborted: {0}", GetDescription(e.Operation));
         }
      }
   
      /// <summary>
      /// Detaches the same four handlers; until this runs, the dispatcher's hooks keep this
      /// instance reachable through the handler delegates.
      /// </summary>
      public void Dispose()
      {
         dispatcher.Hooks.DispatcherInactive -= OnDispatcherInactive;
         dispatcher.Hooks.OperationPosted -= OnOperationPosted;
         dispatcher.Hooks.OperationCompleted -= OnOperationCompleted;
         dispatcher.Hooks.OperationAborted -= OnOperationAborted;
      }
   }
}
