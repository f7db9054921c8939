using System;
using System.Threading;

namespace GardeNo.Utilities {
    /// <summary>Trigger on which threads can wait until it is fired with a result.</summary>
    public interface ITrigger<TResult> {
        void Reset();
        TResult Result { get; }
        bool IsTriggered { get; }
        int WaitCount { get; }
        Thread[] WaitingThreads { get; }
        TResult WaitForTrigger(bool reset = false);
        bool WaitForTrigger(bool reset, TimeSpan timeout);
        void Fire(TResult result = default(TResult));
    }
}
