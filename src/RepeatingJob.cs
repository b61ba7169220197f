/*
 * Calls the abstract Run in a loop, with a fixed delay between passes, on a long-running
 * background task. Each Start cancels the previous loop's token and starts a new loop, so the
 * earlier loop ends at its next delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Sytato.Utility.Logging;

namespace Lorvinix.Mobile
{
	public abstract class RepeatingJob
	{
		public async Task Start()
		{
			// The token swap runs under a lock, so overlapping Start calls each cancel the one
			// before them.
			var token = await GetCancellationToken();

			// start this job on another thread
			Task.Factory.StartNew(() => RunUntilCancelled(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		protected RepeatingJob(TimeSpan delay)
		{
			m_delay = delay;
		}

		private Task<CancellationToken> GetCancellationToken()
		{
			return Task.Run(() =>
			{
				lock (m_lockObject)
				{
					m_cancellationTokenSource?.Cancel();
					m_cancellationTokenSource = new CancellationTokenSource();
					return m_cancellationTokenSource.Token;
				}
			});
		}

		protected abstract Task Run(CancellationToken token);

		/// <summary>
		/// In an async void method, exceptions cannot reach a caller, so they are logged here, and
		/// cancellation ends the loop quietly.
		/// </summary>
		private async void RunUntilCancelled(CancellationToken token)
		{
			try
			{
				while (true)
				{
					await Run(token);
					await Task.Delay(m_delay, token);
				}
			}
			catch (TaskCanceledException)
			{
			}
			catch (Exception x)
			{
				Log.Error("{0}", x);
			}
		}

		private static readonly Logger Log = LogManager.GetLogger(typeof(RepeatingJob).Name);
		private readonly object m_lockObject = new object();
		private readonly TimeSpan m_delay;
		private CancellationTokenSource m_cancellationTokenSource;
	}
}
