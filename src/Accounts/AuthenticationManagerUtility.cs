/*
 * Runs an action immediately when signed in, or else on the next AuthenticationStateChanged. The
 * handler unsubscribes itself first, so the action runs once.
 */
namespace Lorvinix.Mobile.Accounts
{
	using System;

	public static class AuthenticationManagerUtility
	{
		public static void WhenSignedIn(this AuthenticationManager authenticationManager, Action whenSignedInAction)
		{
			if (authenticationManager.IsSignedIn)
			{
				whenSignedInAction();
			}
			else
			{
				EventHandler handler = null;
				// The handler is declared as null first so the lambda can refer to itself when
				// unsubscribing.
				handler = (sender, e) =>
				{
					authenticationManager.AuthenticationStateChanged -= handler;
					whenSignedInAction();
				};
				authenticationManager.AuthenticationStateChanged += handler;
			}
		}
	}
}
