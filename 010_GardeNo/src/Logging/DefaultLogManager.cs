/*
 * Central entry point that owns one DispatchingLogAdapter and forwards adapter management,
 * filtering and flushing to it. Loggers call Log, which checks the level against the combined
 * effective level before building the LogMessage, so disabled levels never pay for formatting.
 * CreateLogMessage applies String.Format to the text only when parameters are given.
 */
#region Using Directives


using System;
using System.Diagnostics;

using GardeNo.Utilities;







#endregion


namespace GardeNo.Logging
{
	/// <summary>
	/// KÃ¼mmert sich um den ZusammenhÃ¤ngenden reibungslosen Ablauf des
	/// Loggings und wird daher zentral verwaltet.
	/// </summary>
	public class DefaultLogManager: IDisposable
	{


		#region Variables


		private readonly DispatchingLogAdapter logAdapter;


		#endregion
		#region Constructors


		public DefaultLogManager()
		{
			logAdapter = new DispatchingLogAdapter(DispatchingLogAdapter.NAME);
		}



		#endregion


		public void Dispose()
		{
			logAdapter.Dispose();
		}

		public void Flush()
		{
			logAdapter.Flush();
		}

		#region Adapter


		public void Install(ILogAdapter logAdapter)
		{
			this.logAdapter.Install(logAdapter);
		}

		public void Uninstall(String adapterName)
		{
			logAdapter.Uninstall(adapterName);
		}

		public bool IsInstalled(String adapterName)
		{
			return logAdapter.IsInstalled(adapterName);
		}

		public void EnsureInstalled(ILogAdapter logAdapter)
		{
			this.logAdapter.EnsureInstalled(logAdapter);
		}

		public LogFilter LogFilter
		{
			get
			{
				return logAdapter.LogFilter;
			}
			set
			{
				ArgumentChecker.CheckNotNull(value, "Value");

				logAdapter.LogFilter = value;
			}
		}

		public IIndexedTypeReadOnlyProperty<ILogAdapter, string> LogAdapters => logAdapter.LogAdapters;


		public LogLevel EffectiveLogLevel => logAdapter.EffectiveLogLevel;

		/// <summary>
		/// Sagt aus, ob ein log-Level gesetzt ist.
		/// </summary>
		/// <param name="logLevel">Das zu testende Log-Level</param>
		/// <returns>true, falls es gesetzt ist</returns>
		public bool IsLogLevelEnabled(LogLevel logLevel)
		{
			// Requires every bit of logLevel to be set. With an effective level of Error|Warn,
			// Error returns true but Error|Info returns false.
			return (EffectiveLogLevel & logLevel) == logLevel;
		}

		#endregion


		#region Methods


		#region Log


		internal LogMessage CreateLogMessage(LogLevel logLevel, String message, StackFrame stackFrame, Object context, Object[] parameters)
		{
			// If formatting fails, for example because a placeholder has no argument, the
			// unformatted text is kept instead of throwing out of a log call.
			if ((parameters != null) && (parameters.Length > 0))
				try
				{
					message = String.Format(message, parameters);
				}
				catch { }
			return new LogMessage(logLevel, message, stackFrame, context);
		}

		internal void Log(LogLevel logLevel, String message, StackFrame stackFrame, Object context, Object[] parameters)
		{
			// The level is checked first, so the message object is only created and formatted when
			// some adapter would accept the level.
			if (IsLogLevelEnabled(logLevel))
				logAdapter.LogMessage(CreateLogMessage(logLevel, message, stackFrame, context, parameters));
		}

		internal void Log(LogMessage logMessage)
		{
			ArgumentChecker.CheckNotNull(logMessage, nameof(logMessage));

			// A prebuilt message is checked only against the dispatcher's own filter, not against
			// the combined effective level.
			if (logAdapter.LogFilter.IsLogLevelEnabled(logMessage.LogLevel))
				logAdapter.LogMessage(logMessage);
		}


		#endregion


		#endregion


	}
}
