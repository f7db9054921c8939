/*
 * Accumulates how long a source boolean state has been true and how long it has been false.
 * lastChange marks the start of the running interval. Each change of the source, received through
 * AdaptStateValue, credits that interval to the value that just ended. The TrueTime and FalseTime
 * getters add the still-running interval to the current value's total. Stop freezes the totals,
 * Restart resumes them and Start resets them.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.States
{
	public class TimerBooleanStateAdapter : AbstractBooleanStateAdapter
	{
		private TimeSpan trueTime  = TimeSpan.Zero;
		private TimeSpan falseTime = TimeSpan.Zero;

		private  DateTime lastChange = DateTime.Now;
		private Boolean   stopped;
		
		#region Constructors

        public TimerBooleanStateAdapter() : base() { }

        public TimerBooleanStateAdapter(string name) : base(name) { }

        public TimerBooleanStateAdapter(IBooleanState source) : base(source) { }
		
		#endregion

		#region Interface
		
		#region Properties

		public TimeSpan TrueTime
		{
			get {
				// While running and true, the interval since lastChange is not yet in trueTime, so
				// it is added here.
				if (this.Source.Value && !stopped) return trueTime.Add(DateTime.Now.Subtract(this.lastChange));
				else                               return trueTime;
			}
		}

		public TimeSpan FalseTime
		{
			get {
				if (this.Source.Value || stopped) return this.falseTime;
				else                              return this.falseTime.Add(DateTime.Now.Subtract(this.lastChange));
			}
		}

		#endregion
		#region Methods

		public void Start()
		{
			trueTime  = TimeSpan.Zero;
			falseTime = TimeSpan.Zero;
			lastChange = DateTime.Now;

			stopped = false;
		}

		/// <summary>
		/// Resumes from now without clearing the totals, so the time spent stopped is not counted.
		/// Does nothing if already running.
		/// </summary>
		public void Restart()
		{
			if (stopped)
			{
				lastChange = DateTime.Now;
				stopped = false;
			}
		}

		public void Stop()
		{
			if (!stopped)
			{
				var now = DateTime.Now;

				// Credits the running interval to the source's current value before freezing.
				if (this.Source.Value) this.trueTime  = this.trueTime.Add(now.Subtract(this.lastChange));
				else                   this.falseTime = this.falseTime.Add(now.Subtract(this.lastChange));

				this.lastChange = now;

				this.stopped = true;
			}
		}

		#endregion

		#endregion

		#region Overrides of AbstractBooleanStateAdapter

		protected override void AdaptStateValue(Boolean value)
		{
			if (!stopped)
			{
				var now = DateTime.Now;

				// value is the new value, so the interval that just ended belongs to the opposite
				// value: false for 5 seconds, then true, adds 5 seconds to falseTime.
				if (value) this.falseTime = this.falseTime.Add(now.Subtract(this.lastChange));
				else       this.trueTime  = this.trueTime.Add(now.Subtract(this.lastChange));

				this.lastChange = now;
			}
		}

		#endregion
	}
}
