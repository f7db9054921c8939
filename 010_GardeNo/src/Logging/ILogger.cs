/*
 * Declares the logging front end: one method per level, exception logging with an optional level,
 * messages tagged with a message class, and timing loggers that measure an operation. Each text is
 * passed together with params arguments.
 */
using System;

namespace GardeNo.Logging {
    /// <summary>Logger interface.</summary>
    public interface ILogger {
        void Fatal(string text, params object[] parameters);
        void Error(string text, params object[] parameters);
        void Exception(Exception ex, string text = null, params object[] parameters);
        void Exception(LogLevel logLevel, Exception ex, string text = null, params object[] parameters);
        void Warn(string text, params object[] parameters);
        void Info(string text, params object[] parameters);
        /// <summary>
        /// The struct constraint allows only value types, such as an enum, as the message class.
        /// </summary>
        void Message<C>(C messageClass, string text, params object[] parameters) where C : struct;
        void Message(string text, params object[] parameters);
        ITimingLogger LogTiming();
        ITimingLogger LogTiming(string text, params object[] parameters);
        ITimingLogger LogTiming(LogLevel logLevel, string text, params object[] parameters);
        void Debug(string text, params object[] parameters);
        void Log(LogLevel logLevel, string text, params object[] parameters);
        LogMessage CreateLogMessage(LogLevel logLevel, string text, params object[] parameters);
        bool IsEnabled(LogLevel logLevel);
    }
}
