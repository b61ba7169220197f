/*
 * A repeating job that skips its work once the app has been inactive for longer than the job's
 * repeat delay. Lifecycle events record the deactivation time under a lock, because the job reads
 * that time from its background thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Sytato.Utility;
using Lorvinix.Mobile.Lifecycle;

namespace Lorvinix.Mobile
{
	public abstract class LimitedInactivityRepeatingJob : RepeatingJob
	{
		protected LimitedInactivityRepeatingJob(TimeSpan delay, IApplicationLifecycle applicationLifecycle) : base(delay)
		{
			m_lock = new object();
			m_delay = delay;

			if (applicationLifecycle.IsActive == false)
			{
				m_deactivatedTime = DateTime.UtcNow;
			}

			applicationLifecycle.ApplicationDeactivated += (sender, args) =>
			{
				lock (m_lock)
				{
					m_deactivatedTime = DateTime.UtcNow;
				}
			};

			applicationLifecycle.ApplicationActivated += (sender, args) =>
			{
				lock (m_lock)
				{
					m_deactivatedTime = null;
				}
			};
		}

		protected sealed override async Task Run(CancellationToken token)
		{
			DateTime? deactivatedTime;
			lock (m_lock)
			{
				deactivatedTime = m_deactivatedTime;
			}

			// Example: with a 5-minute delay, a tick 3 minutes after deactivation still runs
			// RunCore, while a tick at 6 minutes skips it; the loop itself keeps ticking.
			if (deactivatedTime == null || DateTime.UtcNow - deactivatedTime.Value < m_delay)
			{
				await RunCore(token);
			}
		}

		protected abstract Task RunCore(CancellationToken token);

		readonly object m_lock;
		readonly TimeSpan m_delay;
		DateTime? m_deactivatedTime;
	}
}
