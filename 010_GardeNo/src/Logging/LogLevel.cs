using System;

namespace GardeNo.Logging {
    /// <summary>Log levels.</summary>
    [Flags]
    public enum LogLevel : byte {
        Debug = 1,
        Timing = 2,
        Info = 4,
        Message = 8,
        Warn = 16,
        Error = 32,
        Fatal = 64,
    }
}
