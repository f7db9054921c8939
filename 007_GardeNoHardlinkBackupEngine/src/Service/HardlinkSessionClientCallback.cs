/*
 * Fans each client notification out to every callback channel attached to one backup session, so
 * several clients can watch the same session. The channels are kept in an array field that is
 * replaced under a lock whenever one is attached or removed. Each notification reads the current
 * array and its emptiness under that lock, then calls each channel outside it. A channel whose
 * call throws is removed, so later notifications skip it, and the remaining channels are still
 * called.
 */
using System;
using System.ServiceModel;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Net;
using GardeNo.Utilities;
using ErrorEntry = GardeNo.Worker.Error.ErrorEntry;

namespace GardeNo.HardlinkBackup.Engine.Service
{
   public class HardlinkSessionClientCallback : IHardlinkSessionClient
   {
      #region Fields

      /// <summary>
      /// Holds no array until the constructor attaches the first channel; it is read and replaced
      /// only under lock(this).
      /// </summary>
      private IHardlinkSessionClient[] clientList;

      #endregion

      /// <summary>
      /// Instance started with one initial callback channel.
      /// </summary>
      public HardlinkSessionClientCallback(IHardlinkSessionClient callback)
      {
         ArgumentChecker.CheckNotNull(callback, "Callback: must be specified.");
         // The instance starts with the given channel already attached.
         this.AttachCallback(callback);
      }

      /// <summary>
      /// Attach a specified callback channel to this client session.
      /// </summary>
      public void AttachCallback(IHardlinkSessionClient callback)
      {
         ArgumentChecker.CheckNotNull(callback, "Callback: must be specified.");

         lock (this)
         {
            // The field is assigned the result of Add rather than being changed in place. The
            // assignment happens under the lock, so concurrent attaches and removes cannot
            // overwrite each other's result.
            this.clientList = this.clientList.Add(callback);
         }
      }

      /// <summary>
      /// Remove a specified callback channel from this client session.
      /// </summary>
      public void RemoveCallback(IHardlinkSessionClient callback)
      {
         ArgumentChecker.CheckNotNull(callback, "Callback: must be specified.");

         lock (this)
         {
            // Called both by clients disconnecting and by DisconnectCallback after a failed
            // notification.
            this.clientList = this.clientList.Remove(callback);
         }
      }

      /// <summary>
      /// Return the current client session state.
      /// </summary>
      public bool IsAlive
      {
         get
         {
            lock (this)
            {
               // False when no channel is attached, for example after every channel has failed and
               // been removed.
               return (this.clientList != null) && (clientList.Length > 0);
            }
         }
      }

      /// <summary>
      /// Get the current client session instance array and returns if the client session array is empty or not.
      /// </summary>
      /// <param name="clientSessionInstances">the clients array.</param>
      /// <returns>true if clients available, otherwise false.</returns>
      private bool GetClientSessions(out IHardlinkSessionClient[] clientSessionInstances)
      {
         lock (this)
         {
            clientSessionInstances = this.clientList;
            // Returns the array reference and the emptiness check from one locked read, so the two
            // agree even if another thread changes the list right afterwards.
            return (this.clientList != null) && (clientList.Length > 0);
         }
      }

      private void DisconnectCallback(IHardlinkSessionClient proxy, Exception e)
      {
         // The exception is not used; any failure counts as a dead channel.
         this.RemoveCallback(proxy);
      }

      #region operation methods

      public void BackupSessionStateChanged(BackupSessionState backupSessionState)
      {
         IHardlinkSessionClient[] clientSessionInstances;

         if (!GetClientSessions(out clientSessionInstances))
         {
            return;
         }

         // Loops over the array reference taken before the lock was released. DisconnectCallback
         // may reassign the field during the loop, but the loop keeps using the reference it
         // already has.
         foreach (IHardlinkSessionClient clientSession in clientSessionInstances)
         {
            try
            {
               clientSession.BackupSessionStateChanged(backupSessionState);
            }
            catch (Exception e)
            {
               // A failing channel is dropped without stopping delivery to the others, and the
               // failure is not reported to the caller.
               DisconnectCallback(clientSession, e);
            }
         }
      }

      public void RecordErrorEntry(ErrorEntry errorEntry)
      {
         IHardlinkSessionClient[] clientSessionInstances;

         if (!GetClientSessions(out clientSessionInstances))
         {
            return;
         }

         foreach (IHardlinkSessionClient clientSession in clientSessionInstances)
         {
            try
            {
               clientSession.RecordErrorEntry(errorEntry);
            }
            catch (Exception e)
            {
               // Same per-channel failure handling as BackupSessionStateChanged.
               DisconnectCallback(clientSession, e);
            }
         }
      }

      public void CancelEnabledChanged(bool enableCancel)
      {
         IHardlinkSessionClient[] clientSessionInstances;

         if (!GetClientSessions(out clientSessionInstances))
         {
            return;
         }

         foreach (IHardlinkSessionClient clientSession in clientSessionInstances)
         {
            try
            {
               clientSession.CancelEnabledChanged(enableCancel);
            }
            catch (Exception e)
            {
               // Same per-channel failure handling as BackupSessionStateChanged.
               DisconnectCallback(clientSession, e);
            }
         }
      }

      public void BackupFinishActionChanged(BackupFinishAction backupFinishAction)
      {
         IHardlinkSessionClient[] clientSessionInstances;

         if (!GetClientSessions(out clientSessionInstances))
         {
            return;
         }

         foreach (IHardlinkSessionClient clientSession in clientSessionInstances)
         {
            try
            {
               clientSession.BackupFinishActionChanged(backupFinishAction);
            }
            catch (Exception e)
            {
               // Same per-channel failure handling as BackupSessionStateChanged.
               DisconnectCallback(clientSession, e);
            }
         }
      }

      public void TargetBackupSetChanged(int backupTargetIndex, BackupSetTO backupSet)
      {
         IHardlinkSessionClient[] clientSessionInstances;

         if (!GetClientSessions(out clientSessionInstances))
         {
            return;
         }

         foreach (IHardlinkSessionClient clientSession in clientSessionInstances)
         {
            try
            {
               // Passes the target index and backup set to each channel as received; a failing
               // channel is removed as in the other notifications.
               clientSession.TargetBackupSetChanged(backupTargetIndex, backupSet);
            }
            catch (Exception e)
            {
               DisconnectCallback(clientSession, e);
            }
         }
      }

      #endregion

   }
}
