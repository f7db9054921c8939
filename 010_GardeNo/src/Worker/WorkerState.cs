/*
 * Lists a worker's seven lifecycle values, marked Serializable. Many alias names are added, and
 * each one maps onto one of those seven values.
 */
using System;

namespace GardeNo.Worker
{
    [Serializable]
    public enum WorkerState
    {
        Init = 0,
        Running = 1,
        Stopped = 2,
        Paused = 3,
        FinishedSuccessful = 4,
        FinishedWithErrors = 5,
        Failed = 6,
        // Other spellings used by callers.
        Created = Init,
        Finished = FinishedSuccessful,
        /// <summary>
        /// Unknown, NotStarted and NOT_STARTED equal Init (0), which is also the default of any
        /// WorkerState field, so an unset field reads as Init.
        /// </summary>
        Unknown = Init, NotStarted = Init, NOT_STARTED = Init,
        RUNNING = Running,
        /// <summary>
        /// StopRequested shares value 3 with Paused, so a stored stop request and a pause cannot be
        /// told apart.
        /// </summary>
        StopRequested = Paused,
        Success = FinishedSuccessful, OK = FinishedSuccessful, FINISHED = FinishedSuccessful, Disposing_Success = FinishedSuccessful,
        HintsOrInfo = FinishedWithErrors, Alert = FinishedWithErrors, FINISHED_WITH_ERROR = FinishedWithErrors, Disposing_Error = FinishedWithErrors,
        /// <summary>
        /// CANCELED, Error and Disposing_Aborted all equal Failed (6), and ToString on such a value
        /// may return any name sharing it, not necessarily the one assigned.
        /// </summary>
        CANCELED = Failed, Error = Failed, Disposing_Aborted = Failed
    }
}
