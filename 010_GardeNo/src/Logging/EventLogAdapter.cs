/*
 * Log target that writes formatted messages to the Windows event log under one event source,
 * creating that source in the Application log at construction if needed. If checking or creating
 * the source fails, the adapter stays installed but drops every message. Fatal and Error become
 * error entries, Warn becomes a warning, and Info, Message and Emphasized become information
 * entries; any other level is not written.
 */
#region Using Directives


using System;
using System.Diagnostics;

using GardeNo.Utilities;







#endregion


namespace GardeNo.Logging
{
	/// <summary>
	/// Stellt Logausgaben Ã¼ber EventLog dar.
	/// </summary>
	public class EventLogAdapter: AbstractLogAdapter
	{


		#region Constants


		public static readonly String NAME = typeof(EventLogAdapter).FullName;


		#endregion
		#region Variables


		private readonly String eventLogSource;
		private readonly bool eventLogSourceExists;


		#endregion
		#region Constructors


		public EventLogAdapter(String name, String eventLogSource): base(name)
		{
			ArgumentChecker.CheckNotNull(eventLogSource, nameof(eventLogSource));

			this.eventLogSource = eventLogSource;

			// Creating an event source normally requires administrative rights, so failures here
			// are caught and only switch output off.
			try
			{
				if (!EventLog.SourceExists(eventLogSource))
					EventLog.CreateEventSource(eventLogSource, "Application");
				eventLogSourceExists = true;
			}
			catch (Exception)
			{
				eventLogSourceExists = false;
			}
		}

		public EventLogAdapter(String eventLogSource) : this(NAME, eventLogSource)
		{
		}

		/// <summary>
		/// Uses the assembly product name as the event source.
		/// </summary>
		public EventLogAdapter() : this(NAME, AssemblyHelper.AssemblyProduct)
		{
		}



		#endregion

		public override void Dispose()
		{
		}

		#region Helper


		public static EventLogAdapter Instance
		{
			get
			{
				if (!LogManager.IsInstalled(NAME))
					LogManager.EnsureInstalled(new EventLogAdapter());

				return (EventLogAdapter)LogManager.LogAdapters[NAME];
			}
		}

		public String EventLogSource => eventLogSource;



		#endregion


		protected override void LogFormattedMessage(String message, LogMessage logMessage)
		{
			if (eventLogSourceExists)
			{
				lock (LockObject)
				{

					switch (logMessage.LogLevel)
					{
						case LogLevel.Fatal:
						case LogLevel.Error:
							LogMessage(eventLogSource, message, EventLogEntryType.Error);
							break;
						case LogLevel.Warn:
							LogMessage(eventLogSource, message, EventLogEntryType.Warning);
							break;
						case LogLevel.Info:
						case LogLevel.Message:
							LogMessage(eventLogSource, message, EventLogEntryType.Information);
							break;
					}
				}
			}
		}

		/// <summary>
		/// A failing write is swallowed, so a logging call never throws to its caller.
		/// </summary>
		private static void LogMessage(String eventLogSource, String message, EventLogEntryType type)
		{
			try
			{
				EventLog.WriteEntry(eventLogSource, message, type);
			}
			catch { }
		}


	}
}
