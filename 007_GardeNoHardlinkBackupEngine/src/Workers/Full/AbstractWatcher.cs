/*
 * Guards a watcher's start and stop. StartWatching and StopWatching swap a flag under a lock and
 * call OnStartWatching or OnStopWatching only when the flag actually changes, so repeated calls do
 * nothing. The hooks run outside the lock. The IDelegateWorker overloads wrap the same calls and
 * always return true.
 */
using System;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {

	public abstract class AbstractWatcher {

		private bool _isCurrentlyStarted;

		protected AbstractWatcher() {
		}

		public void StartWatching() {
			bool localStarted = false;
			lock ( this ) {
				localStarted = this._isCurrentlyStarted;
				this._isCurrentlyStarted = true;
			}

			if ( !localStarted ) {
				this.OnStartWatching();
			}
		}

		public void StopWatching() {
			bool localStarted = false;
			lock ( this ) {
				localStarted = this._isCurrentlyStarted;
				this._isCurrentlyStarted = false;
			}

			if ( localStarted ) {
				this.OnStopWatching();
			}
		}

		public Boolean IsWatching {
			get {
				return ( this._isCurrentlyStarted );
			}
		}

		protected abstract void OnStartWatching();

		protected abstract void OnStopWatching();

		public Boolean StartWatching( IDelegateWorker worker ) {
			StartWatching();
			return ( true );
		}

		public Boolean StopWatching( IDelegateWorker worker ) {
			StopWatching();
			return ( true );
		}

	}
}
