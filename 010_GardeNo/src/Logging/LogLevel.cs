/*
 * Defines log levels as single-bit flags so they can be combined into masks, plus alias spellings
 * that map onto the same bits.
 */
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
        // Other spellings used by callers.
        None = 0, DEBUG = Debug, Trace = Debug, INFO = Info, Notify = Info, Warning = Warn, WARNING = Warn,
        /// <summary>
        /// Normal is 4 + 8 + 16 + 32 + 64 = 124, which is every level except Debug and Timing.
        /// </summary>
        Important = Warn, ERROR = Error, FATAL = Fatal, Normal = Info | Message | Warn | Error | Fatal,
    }
}
