/*
 * Base for log output targets: LogMessage checks the LogFilter, drops a message whose hash matches
 * one of the last eight accepted messages, expands MessagePattern into text and hands the result
 * to the subclass's LogFormattedMessage. Pattern expansion resolves TIME, LOGLEVEL, MESSAGE,
 * SIGNATURE and stack-frame variables from the message. Exception-marked messages are rewritten
 * through the stack-trace switch, so either only the exception message or its full text is
 * printed. Subclasses use LockObject to serialise their own output.
 */
#region Using Directives


using System;
using System.Diagnostics;
using System.Globalization;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;






#endregion


namespace GardeNo.Logging
{
	/// <summary>
	/// Basisklasse fÃ¼r die Darstellung von Log-Informationen.
	/// </summary>
	public abstract class AbstractLogAdapter: ILogAdapter, IDisposable
	{


		#region Constants


		public const string DEFAULT_MESSAGE_PATTERN = "[{TIME:yyyy-MM-dd HH:mm:ss.ff}] {LOGLEVEL:5}: {MESSAGE} at {TYPE}.{SIGNATURE}";
		public const string SHORT_MESSAGE_PATTERN = "[{TIME:HH:mm:ss.ff}] {LOGLEVEL:3}: {MESSAGE}";
		public const string FULL_TIME_SHORT_MESSAGE_PATTERN = "[{TIME:yyyy-MM-dd HH:mm:ss.ff}] {LOGLEVEL:3}: {MESSAGE}";
		public const string TIME_INVARIANT_MESSAGE_PATTERN = "{LOGLEVEL:3}: {MESSAGE}";
		/// <summary>
		/// Format strings applied to the two parts of an exception-marked message: {1} selects the
		/// second part (the full exception text), {0} the first (the exception message).
		/// </summary>
		public const string STACKTRACE_ERROR_FORMAT = "{1}";
		public const string MESSAGE_ERROR_FORMAT = "{0}";

		private readonly string name;


		#endregion
		#region Variables


		private string messagePattern = DEFAULT_MESSAGE_PATTERN;
		private LogFilter logFilter = new LogFilter();
		private readonly object lockObject = new object();


		/// <summary>
		/// Ring buffer holding the hash codes of the last eight accepted messages, used for
		/// de-duplication.
		/// </summary>
		private readonly int[] recentMessages = new int[8];
		/// <summary>
		/// Slot that was written last; it is advanced before each write, so the first hash goes
		/// into slot 1 and the index wraps from 7 back to 0.
		/// </summary>
		private int recentMessagesInsertIndex;

		/// <summary>
		/// Holds one of the two error format constants; LogExceptionStackTrace reads and writes it
		/// as a flag.
		/// </summary>
		private string logExceptionStackTrace = STACKTRACE_ERROR_FORMAT;



		#endregion
		#region Constructors


		protected AbstractLogAdapter(string name)
		{
			ArgumentChecker.CheckNotNull(name, nameof(name));

			this.name = name;
		}



		#endregion
		#region Methods


		public abstract void Dispose();

		protected abstract void LogFormattedMessage(string message, LogMessage logMessage);

		/// <summary>
		/// Returns true when the message's hash equals any of the eight remembered hashes, so a
		/// repeat within the last eight accepted messages counts as a duplicate. When mark is set
		/// and the message is new, its hash overwrites the oldest slot. Equality rests entirely on
		/// LogMessage.GetHashCode.
		/// </summary>
		protected bool IsMessageLogged(LogMessage logMessage, bool mark)
		{
			ArgumentChecker.CheckNotNull(logMessage, nameof(logMessage));


			int hashValue = logMessage.GetHashCode();
			for (int i = 0; i < recentMessages.Length; i++)
			{
				if (recentMessages[i] == hashValue)
					return true;
			}

			if (mark)
			{
				// With the index at 7, (7 + 1) % 8 = 0, so writing wraps around and replaces the
				// oldest entry.
				recentMessagesInsertIndex = (recentMessagesInsertIndex + 1) % recentMessages.Length;

				recentMessages[recentMessagesInsertIndex] = hashValue;
			}
			return false;
		}


		#endregion
		#region Properties


		public virtual LogFilter LogFilter
		{
			get
			{
				return logFilter;
			}
			set
			{
				ArgumentChecker.CheckNotNull(value, "Value");

				logFilter = value;
			}
		}

		public String Name => name;

		public String MessagePattern
		{
			get
			{
				return messagePattern;
			}
			set
			{
				ArgumentChecker.CheckNotNull(messagePattern, nameof(value));

				messagePattern = value;
			}
		}

		public bool LogExceptionStackTrace
		{
			get
			{
				// True only while the stack-trace format {1} is selected.
				return logExceptionStackTrace.Equals(STACKTRACE_ERROR_FORMAT);
			}
			set
			{
				if (value)
				{
					logExceptionStackTrace = STACKTRACE_ERROR_FORMAT;
				}
				else
				{
					logExceptionStackTrace = MESSAGE_ERROR_FORMAT;
				}
			}
		}


		#endregion
		#region Helper


		protected object LockObject => lockObject;



		#endregion


		public virtual void LogMessage(LogMessage logMessage)
		{
			// The filter runs before the duplicate check, so rejected messages never take up a
			// ring slot.
			if (LogFilter.IsLoggingEnabled(logMessage) && (!IsMessageLogged(logMessage, true)))
				LogFormattedMessage(FormatLogMessage(logMessage), logMessage);
		}

		protected string FormatLogMessage(LogMessage logMessage)
		{
			// Expands MessagePattern using the callback below; logMessage is passed as the
			// context, and the callback reads it back from controller.Context.
			return (MessagePattern.ReplaceVariables(
				"{",
				"}",
				":",
				".",
				(variable, controller) =>
				{
					var m = (LogMessage)controller.Context;
					switch (variable.Name)
					{
						case "TIME":
							// Without a format extension, the time is rendered with the invariant
							// culture's default format; otherwise the extension, such as
							// yyyy-MM-dd HH:mm:ss.ff, is used as the DateTime format string.
							if (String.IsNullOrWhiteSpace(variable.Extension))
								return m.LogTime.ToString(CultureInfo.InvariantCulture);
							return m.LogTime.ToString(variable.Extension);

						case "LOGLEVEL":
							// If the first argument is present and numeric, it is passed to
							// ToLogString; otherwise -1 is passed.
							Int32 i = -1;
							if (variable.Arguments.Length > 0)
								try
								{
									i = Int32.Parse(variable.Arguments[0]);
								}
								catch { }
							return LogLevelExtension.ToLogString(m.LogLevel, i);

						case "MESSAGE":
							// Messages built by InstanceLogger.Exception start with the marker,
							// followed by message|text. The remainder is split on '|' and the
							// parts are fed to the selected error format.
							if (m.Message.StartsWith(InstanceLogger.EXCEPTION_MARKER))
							{
								var parts = m.Message.Substring(InstanceLogger.EXCEPTION_MARKER.Length).Split('|');
								return String.Format(logExceptionStackTrace, parts);
							}
							return m.Message;

						case "SIGNATURE":
							if (m.Context != null)
								return m.Context.ToString();
							return String.Empty;

						// All other names are resolved from the method of the captured stack
						// frame. An unknown name yields null; a missing frame or method yields an
						// empty string.
						default:
							if (m.StackFrame != null)
							{
								var method = m.StackFrame.GetMethod();
								if (method != null && method.DeclaringType != null)
									switch (variable.Name)
									{
										case "TYPE":
											return method.DeclaringType.FullName;
										case "SHORTTYPE":
											return method.DeclaringType.Name;
										case "NAMESPACE":
											return method.DeclaringType.Namespace;
										case "METHOD":
											return method.Name;
										case "SIGNATURE":
											return method.ToString();
										case "STACKFRAME":
											return m.StackFrame.GetFileName();
										case "FRAMEWORKMETHOD":
											return method.ToString();
										case "METHODSIGNATURE":
											return method.ToString();
										default:
											return null;
									}
								else
									return String.Empty;
							}
							return String.Empty;
					}
				}, logMessage));
		}

		/// <summary>
		/// No buffering at this level; adapters that buffer override this.
		/// </summary>
		public virtual void Flush()
		{
		}

	}
}
