/*
 * Fan-out adapter that forwards every accepted LogMessage unchanged to each installed adapter.
 * Each of those adapters then applies its own filter, de-duplication and pattern. Install,
 * Uninstall and Clear assign a new adapter array instead of editing the old one, and dispatch and
 * flush iterate over whichever array they read. EffectiveLogLevel caches the union of the
 * installed adapters' levels, masked by this adapter's own filter; installing an adapter or
 * setting the filter marks the cache stale.
 */
#region Using Directives


using System;
using System.Linq;

using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;







#endregion


namespace GardeNo.Logging
{
	/// <summary>
	/// Leitet Log-Informationen an verschiedene LogAdapter weiter.
	/// </summary>
	public class DispatchingLogAdapter: AbstractLogAdapter
	{


		#region Constants


		public static readonly String NAME = typeof(DispatchingLogAdapter).FullName;


		#endregion
		#region Variables


		private ILogAdapter[] logAdapters = new ILogAdapter[] { };
		private readonly object syncRoot = new object();
		/// <summary>
		/// Indexed read-only view over the adapters, built from Count, Get and a lookup by name
		/// that returns -1 when the name is absent; there is no setter.
		/// </summary>
		private readonly DelegateIndexedTypeProperty<ILogAdapter, String> logAdaptersProperty;

		/// <summary>
		/// Cached union of the installed adapters' levels, valid only while effectiveLogLevelValid
		/// is true.
		/// </summary>
		LogLevel effectiveLogLevel;
		bool effectiveLogLevelValid;


		#endregion
		#region Constructors


		public DispatchingLogAdapter(String name): base(name)
		{
			logAdaptersProperty = new DelegateIndexedTypeProperty<ILogAdapter, String>(
				Count,     // count
				Get,     // get
				adapterName =>     // indexOf
				{
					lock (syncRoot)
					{
						for (int i = 0; i < logAdapters.Length; ++i)
							if (logAdapters[i].Name.Equals(adapterName))
								return i;
						return -1;
					}
				},
				null     // set
			);
		}

		public DispatchingLogAdapter(): this(NAME)
		{
		}



		#endregion

		public override void Dispose()
		{
			Clear();
		}

		#region LogFilter


		public override LogFilter LogFilter
		{
			get
			{
				return base.LogFilter;
			}
			set
			{
				base.LogFilter = value;
				// The filter takes part in EffectiveLogLevel, so the cached value must be rebuilt.
				effectiveLogLevelValid = false;
			}
		}

		public bool IsLogLevelEnabled(LogLevel logLevel)
		{
			return (EffectiveLogLevel & logLevel) == logLevel;
		}

		public LogLevel EffectiveLogLevel
		{
			get
			{
				lock (syncRoot)
				if (!effectiveLogLevelValid)
				{
					// Adapters of neither kind contribute no levels. Example: a file adapter
					// filtering Error|Warn plus a console adapter filtering Info give
					// Error|Warn|Info, which is then masked by this adapter's own filter.
					var levels = (LogLevel.None);

					foreach (var adapter in LogAdapters)
						if (adapter is AbstractLogAdapter)
							levels |= ((AbstractLogAdapter)adapter).LogFilter.LogLevels;
						else if (adapter is LogManagerLogAdapter)
							levels |= ((LogManagerLogAdapter)adapter).LogManager.LogFilter.LogLevels;

					effectiveLogLevel = levels;
					effectiveLogLevelValid = true;
				}
				return (effectiveLogLevel & this.LogFilter.LogLevels);
			}
		}


		#endregion

		public override void LogMessage(LogMessage logMessage)
		{
			// No formatting happens here; each target formats with its own pattern inside its own
			// LogMessage.
			if (LogFilter.IsLoggingEnabled(logMessage) && (!IsMessageLogged(logMessage, true)))
				foreach (var logAdapter in logAdapters)
					logAdapter.LogMessage(logMessage);
		}

		protected override void LogFormattedMessage(String message, LogMessage logMessage)
		{
			// Never reached from LogMessage above, which dispatches without formatting.
			throw new NotSupportedException();
		}

		public override void Flush()
		{
			foreach (var logAdapter in logAdapters)
				logAdapter.Flush();
		}

		#region Adapter


		public void Install(ILogAdapter logAdapter)
		{
			ArgumentChecker.CheckNotNull(logAdapter, nameof(logAdapter));
			ArgumentChecker.CheckNotNull(logAdapter.Name, "logAdapter.Name");

			lock (syncRoot)
			{
				if (IsInstalled(logAdapter.Name))
					ArgumentChecker.Fail("LogAdapter already installed!", new object[] { });

				// Duplicate names are rejected above, so names stay unique and a lookup by name
				// finds at most one adapter.
				logAdapters = logAdapters.Add(logAdapter, -1);
				effectiveLogLevelValid = false;
			}
		}

		public void Clear()
		{
			lock (syncRoot)
			{
				// Every installed adapter is disposed, not just detached.
				foreach (var adapter in logAdapters)
					adapter.Dispose();
				logAdapters = new ILogAdapter[] { };
				effectiveLogLevelValid = false;
			}
		}

		public void Uninstall(String adapterName)
		{
			ArgumentChecker.CheckNotNull(adapterName, nameof(adapterName));

			lock (syncRoot)
			{
				foreach (var adapter in logAdapters)
					if (adapter.Name.Equals(adapterName))
					{
						// Only the first adapter with a matching name is removed and disposed, and
						// the method returns immediately.
						logAdapters = logAdapters.Remove(adapter);
						effectiveLogLevelValid = false;
						adapter.Dispose();
						return;
					}
				effectiveLogLevelValid = false;
			}
		}

		public bool IsInstalled(String adapterName)
		{
			ArgumentChecker.CheckNotNull(adapterName, nameof(adapterName));

			lock (syncRoot)
			{
				return Enumerable.Any(logAdapters, adapter => adapter.Name.Equals(adapterName));
			}
		}

		public void EnsureInstalled(ILogAdapter logAdapter)
		{
			ArgumentChecker.CheckNotNull(logAdapter, nameof(logAdapter));
			ArgumentChecker.CheckNotNull(logAdapter.Name, "logAdapter.Name");

			lock (syncRoot)
			{
				// C# locks are re-entrant, so the nested lock that Install takes on the same
				// thread does not block.
				if (!IsInstalled(logAdapter.Name))
					Install(logAdapter);
			}
		}

		public IIndexedTypeReadOnlyProperty<ILogAdapter, String> LogAdapters => logAdaptersProperty;


		#endregion


		#region Helper


		private int Count()
		{
			lock (syncRoot)
			{
				return logAdapters.Length;
			}
		}

		private ILogAdapter Get(int index)
		{
			lock (syncRoot)
			{
				return logAdapters[index];
			}
		}

		#endregion
	}
}
