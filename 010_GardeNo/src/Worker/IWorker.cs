/*
 * Defines the contract shared by workers: identity and naming, a parent link set through
 * RegisterParent and UnregisterParent, a logger, an error protocol, progress reporting and an
 * observable state. A worker is started through Run or RunAsync and steered while running by
 * Abort, the pause request and the stop condition. The Wait methods block until state changes, and
 * SaveState and RestoreState move state through a Stream.
 */
namespace GardeNo.Worker
{
    using System; // Object
    using System.Collections.Generic; // Dictionary<>
    using System.IO; // Stream

    using GardeNo.Logging; // ILogger
    using GardeNo.Progress;
    using GardeNo.States; // IState<,> IConditionalContainerBooleanState 
    using GardeNo.Utilities; // INamed
    using GardeNo.Worker.Error; // IErrorProtocol
    using GardeNo.Worker.Progress; // IProgressCalculator 

    public interface IWorker : INamed
    {
        String FullName { get; }
        String Id { get; }
        Object Tag { get; set; }
        T GetTag<T>();
        WorkerState WorkerState { get; }
        IState<WorkerState> State { get; }
        IWorker Parent { get; }
        String ParentRole { get; }
        ILogger Logger { get; set; }
        IErrorProtocol ErrorProtocol { get; }
        IProgressCalculator ProgressCalculator { get; }
        TProgressCalculator GetProgressCalculator<TProgressCalculator>()
            where TProgressCalculator : IProgressCalculator;
        IBooleanState CancelEnabled { get; }
        MutableConditionalBooleanState PauseRequested { get; }
        IConditionalContainerBooleanState StopCondition { get; }
        /// <summary>
        /// The where clause limits TInfoType to WorkerStatus or a type derived from it, so a caller
        /// picks a richer status type by its generic argument.
        /// </summary>
        TInfoType QueryStatusInfo<TInfoType>()
          where TInfoType : WorkerStatus;
        void RegisterParent(ParentSettings settings);
        void UnregisterParent(ParentSettings settings);

        Boolean AbortRequested { get; }
        void Abort(String reason = null);
        void Reset();
        Boolean Run(Boolean returnOnStop);
        /// <summary>
        /// onAsyncFinished is optional and defaults to null, so RunAsync can be started without a
        /// completion callback.
        /// </summary>
        void RunAsync(Boolean returnOnStop,
           Action<IWorker, Boolean> onAsyncFinished = null);
        Boolean WaitToStop();
        Boolean WaitToFinishInitialization();
        Boolean WaitToFinishOrFail();
        void SaveState(Stream stream);
        void RestoreState(Stream stream);
    }
}
