using System;

namespace GardeNo.Logging {
    /// <summary>Logger for measuring and logging the duration of an operation.</summary>
    public interface ITimingLogger : IDisposable {
        LogLevel LogLevel { get; }
        string Text { get; }
        object Context { get; set; }
        void SetMessage(string text, params object[] parameters);
        void Restart(string text, params object[] parameters);
        void Cancel();
        void Log();
    }
}
