/*
 * Front end that application code calls to log. Each level method passes its text and format
 * arguments to Logger, which captures the caller's stack frame and forwards everything to the
 * DefaultLogManager. The frame index skips Logger itself, the public method and
 * stackdepthCorrectionLevel - 1 further wrapper frames, so the public methods are marked
 * NoInlining to keep those frames real. An exception is logged as a marker plus the exception
 * message and full text, which AbstractLogAdapter later splits. The timing methods return a
 * TimingLogger when the level is enabled and an EmptyTimingLogger otherwise.
 */
#region Using Directives


using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using GardeNo.Utilities;
using TimingLogger = GardeNo.Utilities.Stopwatch;







#endregion


namespace GardeNo.Logging
{
	/// <summary>
	/// Ist fÃ¼r die Weiterleitung kompletter LogEntries und die Nutzlast der Trace-Informationen verantwortlich.
	/// </summary>
	public class InstanceLogger: ILogger
	{


		#region Constants


		/// <summary>
		/// Prefix that marks a message as exception output; the pattern appends the exception
		/// message and the full exception text, separated by '|'.
		/// </summary>
		public const String EXCEPTION_MARKER = "$$EXCEPTION";
		public const String EXCEPTION_PATTERN = EXCEPTION_MARKER + "{0}|{1}";


		#endregion
		#region Variables


		private readonly DefaultLogManager logManager;
		/// <summary>
		/// Extra frames to skip above the public logging method. 1 records the direct caller of
		/// that method; a wrapper that calls this logger through one more method of its own would
		/// pass 2.
		/// </summary>
		private readonly int stackdepthCorrectionLevel;


		#endregion
		#region Constructors


		public InstanceLogger(DefaultLogManager defaultLogManager, int stackdepthCorrectionLevel = 1)
		{
			ArgumentChecker.CheckNotNull(defaultLogManager, nameof(defaultLogManager));
			// At least 1, so the recorded frame is never the public logging method itself.
			ArgumentChecker.CheckRange(stackdepthCorrectionLevel, 1, Int32.MaxValue, "Stackdepth correction level");

			this.logManager = defaultLogManager;
			this.stackdepthCorrectionLevel = stackdepthCorrectionLevel;
		}



		#endregion


		#region Log


		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Fatal.
		/// </summary>
		/// <param name="text">Textbaustein oder was man halt so loggen will</param>
		/// <param name="parameters">Platzhalter fÃ¼r den Text</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Fatal(String text, params Object[] parameters)
		{
			// The 1 stands for this public method's own frame and is added to
			// stackdepthCorrectionLevel in Logger.
			Logger(LogLevel.Fatal, text, null, 1, parameters);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Error.
		/// </summary>
		/// <param name="text">Textbaustein oder was man halt so loggen will</param>
		/// <param name="parameters">Platzhalter fÃ¼r den Text</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Error(String text, params Object[] parameters)
		{
			Logger(LogLevel.Error, text, null, 1, parameters);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Error fÃ¼r Exceptions.
		/// </summary>
		/// <param name="ex">Die weiterzuleitende Exception Information</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Exception(Exception ex, String text = null, params Object[] parameters)
		{
			// An optional text is logged as its own Error entry before the exception entry, so one
			// call can produce two messages.
			if (text != null)
				Logger(LogLevel.Error, text, null, 1, parameters);

			var stackTrace = ex.ToString();
			// ex.ToString() includes the type, message and stack trace and becomes part {1} of the
			// marker pattern, while ex.Message becomes part {0}; ex must not be null.
			Logger(LogLevel.Error, EXCEPTION_PATTERN, null, 1, new Object[] { ex.Message, stackTrace });
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Error fÃ¼r Exceptions.
		/// </summary>
		/// <param name="ex">Die weiterzuleitende Exception Information</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Exception(LogLevel logLevel, Exception ex, String text = null, params Object[] parameters)
		{
			if (text != null)
				Logger(logLevel, text, null, 1, parameters);

			var stackTrace = ex.ToString();
			// Same two-entry scheme as above, but at the given level instead of Error.
			Logger(logLevel, EXCEPTION_PATTERN, null, 1, new Object[] { ex.Message, stackTrace });
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Warn.
		/// </summary>
		/// <param name="text">Textbaustein oder was man halt so loggen will</param>
		/// <param name="parameters">Platzhalter fÃ¼r den Text</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Warn(String text, params Object[] parameters)
		{
			Logger(LogLevel.Warn, text, null, 1, parameters);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Info.
		/// </summary>
		/// <param name="text">Textbaustein oder was man halt so loggen will</param>
		/// <param name="parameters">Platzhalter fÃ¼r den Text</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Info(String text, params Object[] parameters)
		{
			Logger(LogLevel.Info, text, null, 1, parameters);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Message.
		/// </summary>
		/// <param name="text">Textbaustein oder was man halt so loggen will</param>
		/// <param name="parameters">Platzhalter fÃ¼r den Text</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Message(String text, params Object[] parameters)
		{
			Logger(LogLevel.Message, text, null, 1, parameters);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel ClassMessage.
		/// </summary>
		/// <typeparam name="C">Der Genauigkeitsbereich dieser Nachricht.</typeparam>
		/// <param name="messageClass">Eine Instanz des Typs C.</param>
		/// <param name="text">Der zu loggende Text.</param>
		/// <param name="parameters">Platzhalter fÃ¼r den Text.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Message<C>(C messageClass, String text, params Object[] parameters) where C : struct
		{
			// The struct value is passed as the message context, which the SIGNATURE pattern
			// variable prints through ToString.
			Logger(LogLevel.Message, text, messageClass, 1, parameters);
		}



		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Timing.
		/// </summary>
		public ITimingLogger LogTiming()
		{
			// A TimingLogger is built only when Timing is enabled; otherwise an EmptyTimingLogger
			// with the same level and text is returned, so the call site looks the same either
			// way.
			if (IsEnabled(LogLevel.Timing))
				return new TimingLogger(this, LogLevel.Timing, null);
			return new EmptyTimingLogger(LogLevel.Timing, null);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Timing.
		/// </summary>
		/// <param name="text">Textbaustein oder was man halt so loggen will</param>
		/// <param name="parameters">Platzhalter fÃ¼r den Text</param>
		public ITimingLogger LogTiming(String text, params Object[] parameters)
		{
			if (IsEnabled(LogLevel.Timing))
				return new TimingLogger(this, LogLevel.Timing, text, parameters);
			return new EmptyTimingLogger(LogLevel.Timing, text, parameters);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom angegebenen LogLevel.
		/// </summary>
		public ITimingLogger LogTiming(LogLevel logLevel, String text, params Object[] parameters)
		{
			// Same choice as above, but for the given level.
			if (IsEnabled(logLevel))
				return new TimingLogger(this, logLevel, text, parameters);
			return new EmptyTimingLogger(logLevel, text, parameters);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom LogLevel Debug.
		/// </summary>
		/// <param name="text">Textbaustein oder was man halt so loggen will</param>
		/// <param name="parameters">Platzhalter fÃ¼r den Text</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Debug(String text, params Object[] parameters)
		{
			Logger(LogLevel.Debug, text, null, 1, parameters);
		}

		/// <summary>
		/// Schreibt eine LogEntry vom angegebenen LogLevel.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Log(LogLevel logLevel, String text, params Object[] parameters)
		{
			Logger(logLevel, text, null, 1, parameters);
		}

		/// <summary>
		/// Gibt eine LogMessage zurückm, die dann gelayllert werden kann.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public LogMessage CreateLogMessage(LogLevel logLevel, String text, params Object[] parameters)
		{
			// Captures the caller frame and formats the text like a log call, but returns the
			// message without dispatching it.
			return CreateLogMessage(logLevel, text, null, 1, parameters);
		}


		/// <summary>
		/// Frame example: Warn called from a method Run with the default correction level gives 1 +
		/// 1 = 2. Frame 0 is Logger, frame 1 is Warn and frame 2 is Run, which supplies TYPE and
		/// METHOD in the output. The StackTrace is captured before the manager checks the level.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void Logger(LogLevel logLevel, String message, Object context, int correctionLevel, Object[] parameters)
		{
			ArgumentChecker.CheckNotNull(message, "Message");

			var stackTrace = new StackTrace();
			correctionLevel += stackdepthCorrectionLevel;
			var logFrame = stackTrace.GetFrame(correctionLevel);
			logManager.Log(logLevel, message, logFrame, context, parameters);
		}

		/// <summary>
		/// Same frame arithmetic as Logger; the caller here is the public CreateLogMessage, so
		/// frame 2 is that method's caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private LogMessage CreateLogMessage(LogLevel logLevel, String message, Object context, int correctionLevel, Object[] parameters)
		{
			ArgumentChecker.CheckNotNull(message, "Message");

			var stackTrace = new StackTrace();
			correctionLevel += stackdepthCorrectionLevel;
			var logFrame = stackTrace.GetFrame(correctionLevel);
			return logManager.CreateLogMessage(logLevel, message, logFrame, context, parameters);
		}


		#endregion


		/// <summary>
		/// The manager combines the levels of all installed adapters with the dispatcher's own
		/// filter.
		/// </summary>
		public bool IsEnabled(LogLevel logLevel)
		{
			return LogManager.IsLogLevelEnabled(logLevel);
		}
		
		public DefaultLogManager LogManager => logManager;


	}
}
