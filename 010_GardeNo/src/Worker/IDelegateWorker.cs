/*
 * Extends IWorker and INamed with what code running inside a worker uses. That covers polling for
 * a stop, recording a work task with its total work and optional named arguments, a work-based
 * progress calculator, a cancellation token and the current status.
 */
using System;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.Worker
{
    public interface IDelegateWorker : IWorker, INamed
    {
        bool CheckIsStopRequested();
        /// <summary>
        /// Each name/value pair is optional and defaults to null, so RecordTask("copy", 100,
        /// "path", p) fills only the first pair and leaves the other nine null.
        /// </summary>
        IWorkTask RecordTask(String taskId,
         Int64 totalWork,
         String argName1 = null, Object argValue1 = null,
         String argName2 = null, Object argValue2 = null,
         String argName3 = null, Object argValue3 = null,
         String argName4 = null, Object argValue4 = null,
         String argName5 = null, Object argValue5 = null,
         String argName6 = null, Object argValue6 = null,
         String argName7 = null, Object argValue7 = null,
         String argName8 = null, Object argValue8 = null,
         String argName9 = null, Object argValue9 = null,
         String argName10 = null, Object argValue10 = null);
        /// <summary>
        /// Redeclares the inherited ProgressCalculator with the narrower IWorkProgressCalculator
        /// type, so holders of an IDelegateWorker reach the work-counting members without a cast.
        /// </summary>
        Worker.Progress.IWorkProgressCalculator ProgressCalculator { get; }
        System.Threading.CancellationToken StopAbortCancellationToken { get; }
        WorkerStatus WorkerStatus { get; }
    }
}
