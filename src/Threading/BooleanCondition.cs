/*
 * A gate built on Monitor. WhenNotSet waits while the flag is set, then runs the function under
 * the lock, so Set and Clear block until it returns. Clear wakes every waiter, and each one
 * rechecks the flag.
 */
using System;
using System.Threading;

namespace Lorvinix.Mobile.Threading
{
	public sealed class BooleanCondition
	{
		public T WhenNotSet<T>(Func<T> func)
		{
			try
			{
				Monitor.Enter(m_monitorObj);

				while (m_isSet)
					Monitor.Wait(m_monitorObj);

				return func();
			}
			finally
			{
				Monitor.Exit(m_monitorObj);
			}
		}

		public void Set()
		{
			try
			{
				Monitor.Enter(m_monitorObj);
				m_isSet = true;
			}
			finally
			{
				Monitor.Exit(m_monitorObj);
			}
		}

		public void Clear()
		{
			try
			{
				Monitor.Enter(m_monitorObj);
				m_isSet = false;
				Monitor.PulseAll(m_monitorObj);
			}
			finally
			{
				Monitor.Exit(m_monitorObj);
			}
		}

		readonly object m_monitorObj = new object();
		bool m_isSet;
	}
}
