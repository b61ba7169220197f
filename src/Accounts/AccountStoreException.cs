using System;

namespace Lorvinix.Mobile.Accounts
{
	/// <summary>
	/// Thrown by an <see cref="IAccountStore"/> when it can't save a user account.
	/// </summary>
	public sealed class AccountStoreException : Exception
	{
		public AccountStoreException(string message, Exception innerException = null)
			: base(message, innerException)
		{
		}
	}
}
