using System;

namespace GardeNo.Logging {
    /// <summary>Adapter writing log messages to a target.</summary>
    public interface ILogAdapter : IDisposable {
        string Name { get; }
        void LogMessage(LogMessage logMessage);
        void Flush();
    }
}
