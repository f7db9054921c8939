/*
 * Base class for sequential workers that act on a FileSystem, using the shared FileSystem.Instance
 * when none is passed. Initialize saves the current thread's standby setting, blocks standby, and
 * applies the file system's impersonator permanently if one exists. Finalize undoes that
 * impersonation and allows standby again only if it was allowed before. HandleError logs at a
 * level taken from CalculateErrorServerityForException and adds the exception to ErrorProtocol.
 * Initialize and Finalize share lastAllowStandby, so Finalize must run on the same instance after
 * Initialize.
 */
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers {
   public abstract class AbstractFileSystemSequentiellWorker<T> : AbstractSequentialWorker<T>
      where T : class, IWorker {

      private readonly FileSystem _fileSystem;

      /// <summary>
      /// Holds the thread's standby setting captured in Initialize so that Finalize can restore it;
      /// it stays false until Initialize runs.
      /// </summary>
      private bool lastAllowStandby = false;

      #region === Construction ===

      protected AbstractFileSystemSequentiellWorker(string name = null, FileSystem fileSystem = null) : base(name) {
         if (fileSystem == null)
            _fileSystem = FileSystem.Instance;
         else
            _fileSystem = fileSystem;
      }

      protected AbstractFileSystemSequentiellWorker(FileSystem fileSystem = null) : this(null, fileSystem) {

      }

      #endregion

      public FileSystem FileSystem { get { return _fileSystem; } }


      /// <summary>
      /// A null operation is logged as "unknown operation", and the location appears in the log
      /// message only when it is given.
      /// </summary>
      protected virtual void HandleError(Exception exception, string location = null, string operation = null) {
         var severity = CalculateErrorServerityForException(exception);
         operation = operation ?? "unknown operation";
         if (location != null)
            Logger.Log(severity.ToLogLevel(), "Error while writing protocol to {0} during {1}", location, operation);
         else
            Logger.Log(severity.ToLogLevel(), "Error while writing protocol during {0}", operation);
         ErrorProtocol.Add(severity, exception);
      }

      /// <summary>
      /// calculate the severity of an error
      /// </summary>
      /// <param name="exception"></param>
      /// <returns></returns>
      protected virtual ErrorSeverity CalculateErrorServerityForException(Exception exception) {
         // By default every exception is a normal error; subclasses override this to grade
         // severity differently.
         return ErrorSeverity.Normalerror;
      }

      protected override void Initialize() {
         base.Initialize();

         // prevent standby in the current thread because the worker is typically used in a background task which normaly don't require any UI
         lastAllowStandby = SystemUtilities.GetAllowStandbyInCurrentThread();
         SystemUtilities.SetAllowStandbyInCurrentThread(false);

         // apply impersonation
         if (FileSystem.Impersonator != null) {
            Logger.Debug("applying impersonation for thread: {0} - {1}", System.Threading.Thread.CurrentThread.ManagedThreadId, System.Threading.Thread.CurrentThread.Name);
            FileSystem.Impersonator.ImpersonatePermanent();
         }
      }

      protected override void Finalize(bool failed) {
         // undo
         if (FileSystem.Impersonator != null) {
            FileSystem.Impersonator.UndoImpersonationPermanent();
         }
         // If standby was already disallowed before Initialize, it stays disallowed.
         if (lastAllowStandby)
            SystemUtilities.SetAllowStandbyInCurrentThread(true);
      }

   }
}
