/*
 * Keeps a server-side session open for a client. Init stores the service holder, opens a session
 * with the configured timeout and starts a timer that touches that session at half the timeout.
 * Dispose stops the timer before closing the session. SessionId and ServiceHolder stay null until
 * Init has run, so subclasses call Init in their constructors.
 */
using GardeNo.Strings.Message;
using GardeNo.Threading;
using GardeNo.Utilities;
using System;

namespace GardeNo.Net.Services.Client
{
	public abstract class AbstractSessionServiceClient<TService> : IDisposable
		where TService : ISessionService
	{
		private readonly TimeSpan sessionTimeout;
		private IServiceHolder<TService> serviceHolder;

		private string sessionId;
		private readonly SingleThreadTimer sessionTimer;

		protected AbstractSessionServiceClient(TimeSpan sessionTimeout)
		{
			this.sessionTimeout = sessionTimeout;
			// The tick interval is half the session timeout. For example, a 30 s timeout gives a
			// touch every 15 s, so the session is renewed before it can lapse.
			this.sessionTimer = new SingleThreadTimer(Messages.REFRESH_SERVICE, TimeSpan.FromTicks(sessionTimeout.Ticks / 2), false);
			this.sessionTimer.Tick += this.sessionTimerTick;
		}

		public void Init(IServiceHolder<TService> serviceHolder)
		{
			ArgumentChecker.CheckNotNull(serviceHolder, Messages.SERVICE_NULL);

			this.serviceHolder = serviceHolder;

			this.sessionId = this.serviceHolder.Service.OpenSession(this.sessionTimeout);

			this.sessionTimer.Start(false);
		}

		public void Dispose()
		{
			// Stop the timer for keeping our session alive to ensure the
			// server session close will not be kept alive by this client
			this.sessionTimer.Stop();

			// Close our session on the server
			try
			{
				this.serviceHolder.Service.DisposeSession(this.sessionId);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Any exception from TouchSession is swallowed here, so a failed renewal does not
		/// propagate out of the timer callback.
		/// </summary>
		private void sessionTimerTick(SingleThreadTimer timer)
		{
			try
			{
				// Extend our servers session validity
				this.ServiceHolder.Service.TouchSession(this.sessionId);
			}
			catch
			{
			}
		}


		protected string SessionId
		{
			get
			{
				return this.sessionId;
			}
		}

		protected TimeSpan SessionTimeout
		{
			get
			{
				return this.sessionTimeout;
			}
		}

		public IServiceHolder<TService> ServiceHolder
		{
			get
			{
				return this.serviceHolder;
			}
		}
	}
}
