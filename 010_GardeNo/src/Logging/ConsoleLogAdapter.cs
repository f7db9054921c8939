/*
 * Log target that writes each formatted message as one console line, using the short
 * time-and-level pattern by default.
 */
#region Using Directives


using System;







#endregion


namespace GardeNo.Logging
{
	/// <summary>
	/// Stellt Logausgaben Ã¼ber die Console dar.
	/// </summary>
	public class ConsoleLogAdapter: AbstractLogAdapter, IDisposable
	{


		public static readonly String NAME = typeof(ConsoleLogAdapter).FullName;


		/// <summary>
		/// On first use, registers a default console adapter with the log manager under NAME;
		/// afterwards it returns the registered one.
		/// </summary>
		public static ConsoleLogAdapter Instance
		{
			get
			{
				if (!LogManager.IsInstalled(NAME))
					LogManager.EnsureInstalled(new ConsoleLogAdapter());
				return (ConsoleLogAdapter)LogManager.LogAdapters[NAME];
			}
		}

		public override void Dispose()
		{
		}


		public ConsoleLogAdapter(String name) : base(name)
		{
			MessagePattern = SHORT_MESSAGE_PATTERN;
		}

		public ConsoleLogAdapter() : this(NAME)
		{
		}

		protected override void LogFormattedMessage(String message, LogMessage logMessage)
		{
			Console.WriteLine(message);
		}


	}
}
