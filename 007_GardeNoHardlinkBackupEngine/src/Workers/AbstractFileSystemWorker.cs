/*
 * Base for workers that touch the file system: it holds a file system (the shared
 * FileSystem.Instance when none is passed), logs errors and records them in the error protocol,
 * and wraps a run between Initialize and Finalize. Initialize saves the thread's standby setting,
 * turns standby off and, if an impersonator is configured, starts permanent impersonation.
 * Finalize undoes the impersonation and turns standby back on only if it was allowed before.
 */
using System;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Error;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
    public abstract class AbstractFileSystemWorker : AbstractSimpleWorker
    {
        private readonly FileSystem fileSystem;
        /// <summary>
        /// Set in Initialize from the thread's standby setting before it is turned off, so Finalize
        /// re-enables standby only when it was allowed to begin with.
        /// </summary>
        private bool normalThreadBehaviour;

        protected AbstractFileSystemWorker(string name = null, FileSystem fileSystem = null) : base(name)
        {
            this.fileSystem = fileSystem ?? FileSystem.Instance;
        }

        protected AbstractFileSystemWorker(FileSystem fileSystem = null) : this(null, fileSystem)
        {
        }

        public FileSystem FileSystem
        {
            get { return fileSystem; }
        }

        protected virtual void HandleError(Exception exception, string location = null, string operation = null)
        {
            // The severity decides both the log level and the protocol entry; a null operation is
            // logged as "processing".
            ErrorSeverity errorSeverity = CalculateErrorServerityForException(exception);
            if (operation == null)
                operation = "processing";
            if (location != null)
                Logger.Log(errorSeverity.ToLogLevel(), "Error while {1} file \"{0}\"", location, operation);
            else
                Logger.Log(errorSeverity.ToLogLevel(), "Error while {0}", operation);
            ErrorProtocol.Add(errorSeverity, exception);
        }

        protected virtual ErrorSeverity CalculateErrorServerityForException(Exception exception)
        {
            // By default every exception is treated as a skipped entry; subclasses override this
            // to raise or lower the severity.
            return ErrorSeverity.SkippedEntry;
        }

        protected void CheckErrorOnStopRequested(Exception exception)
        {
            // An error raised while a stop is pending becomes a WorkerStoppedException carrying
            // the original exception, so the run ends instead of going on to the next entry.
            if (CheckIsStopRequested(false, true))
                throw new WorkerStoppedException(this, exception);
        }

        protected override void Initialize()
        {
            // Must be read before the next line changes the setting, or Finalize could not tell
            // whether to restore it.
            normalThreadBehaviour = SystemUtilities.GetAllowStandbyInCurrentThread();
            SystemUtilities.SetAllowStandbyInCurrentThread(false);
            if (FileSystem.Impersonator != null)
            {
                Logger.Debug("Impersonate user");
                FileSystem.Impersonator.ImpersonatePermanent();
            }
        }

        protected override void Finalize(bool failed)
        {
            // Relies on Impersonator still being the object that Initialize impersonated with.
            if (FileSystem.Impersonator != null)
                FileSystem.Impersonator.UndoImpersonationPermanent();
            if (normalThreadBehaviour)
                SystemUtilities.SetAllowStandbyInCurrentThread(true);
        }
    }
}
