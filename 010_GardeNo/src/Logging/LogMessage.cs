/*
 * Immutable record of one log entry: its level, its text, an optional caller stack frame and
 * optional context, stamped with the local time at construction. LogFilter reads its level,
 * MethodSignature and Context to decide whether it is logged.
 */
namespace GardeNo.Logging
{
	using GardeNo.Utilities;
	using System;
	using System.Diagnostics;

	/// <summary>
	/// A log message
	/// </summary>
	public class LogMessage
	{
		/// <summary>
		/// Consturctor
		/// </summary>
		public LogMessage(LogLevel logLevel, string message, StackFrame stackFrame, object context)
		{
			// Only the text is required. The stack frame and the context may be null.
			ArgumentChecker.CheckNotNull(message, "message");

			this.logLevel = logLevel;
			this.message = message;
			this.stackFrame = stackFrame;
			this.context = context;

			// The time is taken when the message is created, not when it is written.
			logTime = DateTime.Now;
		}

		/// <summary>
		/// Returns the log message's <see cref="LogLevel"/>
		/// </summary>
		public LogLevel LogLevel
		{
			get { return logLevel; }
		}

		/// <summary>
		/// Returns the log message's log time
		/// </summary>
		public DateTime LogTime
		{
			get { return logTime; }
		}

		/// <summary>
		/// Returns the log message's message text
		/// </summary>
		public string Message
		{
			get { return message; }
		}

		/// <summary>
		/// Returns the log message's <see cref="StackFrame"/>
		/// </summary>
		public StackFrame StackFrame
		{
			get { return stackFrame; }
		}

		/// <summary>
		/// Returns log message's signature - that is the signature of the logging method's (owning) type and its method name
		/// </summary>
		public string MethodSignature
		{
			get
			{
				// Computed on every access. It gives null when there is no frame, no method, or a
				// method without a declaring type. Otherwise it gives the type's full name, a dot
				// and the method name, so type A.B with method Run gives "A.B.Run".
				if (StackFrame != null)
				{
					var methodInfo = StackFrame.GetMethod();
					if (methodInfo != null && methodInfo.DeclaringType != null)
					{
						return methodInfo.DeclaringType.FullName + "." + StackFrame.GetMethod().Name;
					}
					return null;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Returns the log message's context data
		/// </summary>
		public object Context
		{
			get { return context; }
		}

		private readonly LogLevel logLevel;
		private readonly DateTime logTime;
		private readonly string message;
		private readonly object context;
		private readonly StackFrame stackFrame;
	}
}
