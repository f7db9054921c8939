/*
 * Maps each error severity to the log level of the same name, and any other severity value to
 * Info.
 */
using GardeNo.Logging;
using GardeNo.Utilities;

namespace GardeNo.Worker.Error
{
	public static class ErrorSeverityExtension
	{
		public static LogLevel ToLogLevel(this ErrorSeverity severity)
		{
			switch (severity)
			{
				case ErrorSeverity.Warning:
					return LogLevel.Warn;
				case ErrorSeverity.Error:
					return LogLevel.Error;
				case ErrorSeverity.Fatal:
					return LogLevel.Fatal;
				default:
					return LogLevel.Info;
			}
		}
	}
}
