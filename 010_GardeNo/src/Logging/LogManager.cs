/*
 * Static entry point that forwards every call for installing, removing and querying log adapters,
 * and for reading or replacing the active LogFilter, to one shared DefaultLogManager.
 */
namespace GardeNo.Logging
{
	using GardeNo.Utilities;

	public static class LogManager
	{
		/// <summary>
		/// Created once when the class is first used. Instance exposes the same object that the
		/// other members forward to.
		/// </summary>
		private static readonly DefaultLogManager logManager = new DefaultLogManager();

		public static DefaultLogManager Instance
		{
			get { return logManager; }
		}

		public static void Install(ILogAdapter logAdapter)
		{
			logManager.Install(logAdapter);
		}

		public static void Uninstall(string adapterName)
		{
			logManager.Uninstall(adapterName);
		}

		public static bool IsInstalled(string adapterName)
		{
			return logManager.IsInstalled(adapterName);
		}

		public static void EnsureInstalled(ILogAdapter logAdapter)
		{
			logManager.EnsureInstalled(logAdapter);
		}

		public static IIndexedTypeReadOnlyProperty<ILogAdapter, string> LogAdapters
		{
			get { return logManager.LogAdapters; }
		}

		/// <summary>
		/// The currently active log filter
		/// </summary>
		public static LogFilter LogFilter
		{
			get { return logManager.LogFilter; }
			set { logManager.LogFilter = value; }
		}
	}
}
