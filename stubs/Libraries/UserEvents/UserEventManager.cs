/*
 * Stand-in for the Lorvinix.UserEvents.Manager engine, which is not rebuilt: it runs the update
 * action it is given.
 */
using System;

namespace Lorvinix.UserEvents.Manager
{
	public sealed class UserEventManager
	{
		public UserEventManager(Action update = null)
		{
			m_update = update;
		}

		public bool IsBackgroundUpdateEnabled { get; set; }

		public void UpdateNow()
		{
			m_update?.Invoke();
		}

		readonly Action m_update;
	}
}
