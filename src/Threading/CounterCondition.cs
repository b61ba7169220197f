/*
 * A counter built on Monitor. WhenZero waits until the count is zero, then runs the action while
 * still holding the lock, so the count cannot rise before the action finishes.
 */
using System;
using System.Threading;

namespace Lorvinix.Mobile.Threading
{
	public sealed class CounterCondition
	{
		public void WhenZero(Action action)
		{
			try
			{
				Monitor.Enter(m_monitorObj);

				while (m_count != 0)
					Monitor.Wait(m_monitorObj);

				action();
			}
			finally
			{
				Monitor.Exit(m_monitorObj);
			}
		}

		public void Increment()
		{
			try
			{
				Monitor.Enter(m_monitorObj);
				m_count += 1;
			}
			finally
			{
				Monitor.Exit(m_monitorObj);
			}
		}

		public void Decrement()
		{
			try
			{
				Monitor.Enter(m_monitorObj);
				// Decrementing at zero throws instead of letting the unsigned count wrap around.
				if (m_count == 0)
					throw new InvalidOperationException();
				m_count -= 1;
				Monitor.PulseAll(m_monitorObj);
			}
			finally
			{
				Monitor.Exit(m_monitorObj);
			}
		}

		readonly object m_monitorObj = new object();
		uint m_count;
	}
}
