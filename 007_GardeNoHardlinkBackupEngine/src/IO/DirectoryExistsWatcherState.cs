/*
 * Tracks whether a directory currently exists and exposes it as a boolean state. CheckOnline
 * probes FileSystem.DirectoryExists on a shared scheduler that runs at most four probes at once. A
 * probe that throws or takes longer than 60 seconds counts as offline. Concurrent callers never
 * start a second probe: they wait for the running one and then read the state. A 30-second recheck
 * timer runs while listeners are attached, and PreValueAccess probes on reads when asked to or
 * when the timer is off. OnStateChanged raises DirectoryExistsChanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GardeNo.Threading;
using GardeNo.Utilities;
using static GardeNo.Utilities.AsyncCallUtilities;
using GardeNo.States;

namespace GardeNo.HardlinkBackup.Engine.IO
{
	public class DirectoryExistsWatcherState : AbstractBooleanState, IConditionalBooleanState
	{
		public DirectoryExistsWatcherState(string name, string directoryPath, FileSystem fileSystem = null) : base(name, false)
		{
			ArgumentChecker.CheckNotNull(directoryPath, "directoryPath");
			this.directoryPath = directoryPath;
			if (fileSystem == null)
			{
				this.fileSystem = FileSystem.Instance;
			}
			else
			{
				this.fileSystem = fileSystem;
			}

			// The timer calls CheckOnline each time it ticks, but only after Start has been
			// called.
			this.recheckTimer = new SingleThreadTimer("Recheck Timer for Path '" + directoryPath + "'", DirectoryExistsWatcherState.RECHECK_INTERVAL, false);
			this.recheckTimer.Tick += e => { this.CheckOnline(); };
		}

		public DirectoryExistsWatcherState(string directoryPath, FileSystem fileSystem = null) : this(null, directoryPath, fileSystem)
		{
		}

		/// <summary>
		/// The add and remove accessors are lock-free: they rebuild the delegate and swap it in
		/// with CompareExchange, looping until no other thread has changed the field in between.
		/// </summary>
		public event Action<DirectoryExistsWatcherState> DirectoryExistsChanged
		{
			add
			{
				var current = this.directoryExistsChanged;
				Action<DirectoryExistsWatcherState> expected;
				do
				{
					expected = current;
					var combined = (Action<DirectoryExistsWatcherState>) System.Delegate.Combine(expected, value);
					current = Interlocked.CompareExchange(ref this.directoryExistsChanged, combined, expected);
				} while (current != expected);
			}
			remove
			{
				var current = this.directoryExistsChanged;
				Action<DirectoryExistsWatcherState> expected;
				do
				{
					expected = current;
					var remaining = (Action<DirectoryExistsWatcherState>) System.Delegate.Remove(expected, value);
					current = Interlocked.CompareExchange(ref this.directoryExistsChanged, remaining, expected);
				} while (current != expected);
			}
		}

		public string DirectoryPath
		{
			get
			{
				return this.directoryPath;
			}
		}

		public FileSystem FileSystem
		{
			get
			{
				return this.fileSystem;
			}
		}

		public bool IsOnline
		{
			get
			{
				return this.Value;
			}
		}

		/// <summary>
		/// Fire-and-forget; the result and any exception from the task are not observed.
		/// </summary>
		public void CheckOnlineAsync()
		{
			Task.Factory.StartNew<bool>(this.CheckOnline);
		}

		/// <summary>
		/// The quick unlocked-path check lets callers join a running probe without building a
		/// CallHandler. The locked section below decides who actually starts the probe.
		/// </summary>
		public bool CheckOnline()
		{
			var lockObject = this.syncRoot;
			bool lockTaken = false;
			CallHandler runningCall;
			try {
				Monitor.Enter(lockObject, ref lockTaken);
				runningCall = this.currentCall;
			} finally {
				if (lockTaken) {
					Monitor.Exit(lockObject);
				}
			}
			if (runningCall != null && runningCall.State == CallState.Running)
			{
				runningCall.WaitToProcessingFinished();
				return this.GetValue(false);
			}

			var newCall = new CallHandler(new Func<FileSystem, string, bool>((fs, path) =>
			{
				try
				{
					return fs.DirectoryExists(path);
				}
				catch
				{
					return false;
				}
			}), false, new object[] { this.FileSystem, this.DirectoryPath });

			try
			{
				var lockObject2 = this.syncRoot;
				bool lockTaken2 = false;
				try
				{
					Monitor.Enter(lockObject2, ref lockTaken2);
					runningCall = this.currentCall;
					// Another caller may have started a probe since the check above; a probe still
					// queued counts as started.
					if (runningCall == null || (runningCall.State != CallState.Submitted && runningCall.State != CallState.Running))
					{
						// Clearing runningCall marks this caller as the probe owner for the code
						// after the lock.
						runningCall = null;
						this.currentCall = newCall;
						newCall.StartNew(DirectoryExistsWatcherState.CheckTaskFactory);
					}
				}
				finally
				{
					if (lockTaken2)
					{
						Monitor.Exit(lockObject2);
					}
				}

				if (runningCall != null)
				{
					runningCall.WaitToProcessingFinished();
					return this.GetValue(false);
				}

				newCall.WaitToStart();
				var online = false;
				// The result is read only if execution finished within CheckTimeout; a timeout or
				// a null result leaves online false.
				if (newCall.WaitToFinishExecution(DirectoryExistsWatcherState.CheckTimeout))
				{
					online = newCall.Result != null && (bool) newCall.Result;
				}

				this.SetValue(online);
				// The value is set before this signal, so waiters that were joined through
				// WaitToProcessingFinished then read the new value.
				newCall.SignalProcessingFinished();
				lockObject2 = this.syncRoot;
				lockTaken2 = false;
				try
				{
					Monitor.Enter(lockObject2, ref lockTaken2);
					// The field is cleared only if it still refers to this probe.
					if (this.currentCall == newCall)
					{
						this.currentCall = null;
					}
				}
				finally
				{
					if (lockTaken2)
					{
						Monitor.Exit(lockObject2);
					}
				}

				return online;
			}
			finally
			{
				// The handler is disposed even when this caller only joined another probe and
				// never started its own.
				newCall.Dispose();
			}
		}

		public void Start()
		{
			if (!this.recheckTimer.IsRunning)
			{
				this.recheckTimer.Start(true);
			}
		}

		public void Stop()
		{
			this.recheckTimer.Stop();
		}

		public override void Dispose()
		{
			this.Stop();
			base.Dispose();
		}

		/// <summary>
		/// A read probes the disk when the caller asks for an actual value or when no timer keeps
		/// the value fresh.
		/// </summary>
		protected override void PreValueAccess(bool currentState, bool checkActual)
		{
			if (checkActual || !this.recheckTimer.IsRunning)
			{
				this.CheckOnline();
			}
		}

		protected override void OnListenersAdded()
		{
			this.Start();
		}

		protected override void OnListenersRemoved()
		{
			this.Stop();
		}

		protected override void OnStateChanged(bool oldValue, bool newValue)
		{
			var handler = this.directoryExistsChanged;
			if (handler != null)
			{
				handler(this);
			}

			base.OnStateChanged(oldValue, newValue);
		}

		public void Check()
		{
			this.CheckOnline();
		}

		public string Reason
		{
			get
			{
				return this.reason;
			}
			set
			{
				this.reason = value;
			}
		}

		private readonly string directoryPath;
		private readonly FileSystem fileSystem;
		private readonly SingleThreadTimer recheckTimer;
		private readonly Object syncRoot = new Object();
		private string reason;
		private CallHandler currentCall;
		private Action<DirectoryExistsWatcherState> directoryExistsChanged;
		private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(60.0);
		public static readonly TimeSpan RECHECK_INTERVAL = TimeSpan.FromSeconds(30.0);
		private static readonly TaskFactory CheckTaskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(4));
	}
}
