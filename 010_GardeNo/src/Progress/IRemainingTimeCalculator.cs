using System;

namespace GardeNo.Progress {
    /// <summary>Estimation of the remaining time, based on the progress in the past.</summary>
    public interface IRemainingTimeCalculator {
        /// <summary>Resets the remainingTime calculation and setting all internal values to null.</summary>
        void Reset();
        /// <summary>Updates the progress calculation. It adds the actual elapsed time and the respective progress.</summary>
        /// <param name="progress">The current progress.</param>
        void Update(float progress);
        /// <summary>Start or restart the remining time calculation. After a pause the task starts
        /// where the calculation was stopped with pause.</summary>
        void Start();
        /// <summary>Pause the remining time calculation, which will not take the elapsed
        /// time in this status into account.</summary>
        void Pause();

        /// <summary>Remaining time, that will go over until the progress if finished.</summary>
        TimeSpan RemainingTime { get; }
        /// <summary>The estimated finishing time of the progress.</summary>
        DateTime EstimatedFinishTime { get; }
        /// <summary>The remaining time calculation is running.</summary>
        bool IsAvailable { get; }
    }
}
