/*
 * Stand-ins for the services that a platform hands in: the app's lifetime, network connectivity,
 * the device's account store, the HTTP handler and user reauthentication.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using MvvmCross.Core.Platform;
using Lorvinix.Mobile.Accounts;
using Lorvinix.Mobile.Lifecycle;

namespace Lorvinix.Mobile.Desktop
{
	/// <summary>
	/// A lifetime that the caller activates and deactivates.
	/// </summary>
	public sealed class DesktopLifetime : IMvxLifetime, IActiveLifetime
	{
		public DesktopLifetime(bool isActive)
		{
			IsActive = isActive;
		}

		public event EventHandler<MvxLifetimeEventArgs> LifetimeChanged;

		public bool IsActive { get; private set; }

		public void Activate()
		{
			IsActive = true;
			LifetimeChanged?.Invoke(this, new MvxLifetimeEventArgs(MvxLifetimeEvent.ActivatedFromMemory));
		}

		public void Deactivate()
		{
			IsActive = false;
			LifetimeChanged?.Invoke(this, new MvxLifetimeEventArgs(MvxLifetimeEvent.Deactivated));
		}
	}

	public sealed class DesktopNetworkConnectivityService : INetworkConnectivityService
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public NetworkConnectivityType ConnectivityType
		{
			get { return m_connectivityType; }
			set
			{
				m_connectivityType = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectivityType)));
			}
		}

		NetworkConnectivityType m_connectivityType = NetworkConnectivityType.Wifi;
	}

	/// <summary>
	/// Keeps the accounts in memory, one for each user and application.
	/// </summary>
	public sealed class InMemoryAccountStore : IAccountStore
	{
		public ReadOnlyCollection<UserAccount> GetUserAccounts(string applicationName)
		{
			lock (m_accounts)
				return m_accounts.Where(x => x.ApplicationName == applicationName).ToList().AsReadOnly();
		}

		public void AddOrUpdateUserAccount(UserAccount userAccount)
		{
			lock (m_accounts)
			{
				m_accounts.RemoveAll(x => x.UserId == userAccount.UserId && x.ApplicationName == userAccount.ApplicationName);
				m_accounts.Add(userAccount);
			}
		}

		readonly List<UserAccount> m_accounts = new List<UserAccount>();
	}

	public sealed class DesktopHttpClientHandler : IPlatformHttpClientHandler
	{
		public HttpMessageHandler Handler { get; } = new HttpClientHandler();
	}

	/// <summary>
	/// Reports the sign-in state of the authentication manager and counts the requests to
	/// reauthenticate, since a desktop run has no sign-in screen to show.
	/// </summary>
	public sealed class DesktopUserReauthenticationService : IUserReauthenticationService
	{
		public DesktopUserReauthenticationService(AuthenticationManager authenticationManager)
		{
			m_authenticationManager = authenticationManager;
		}

		public bool IsSignedIn
		{
			get { return m_authenticationManager.IsSignedIn; }
		}

		public int ReauthenticateCount { get; private set; }

		public void Reauthenticate()
		{
			ReauthenticateCount++;
		}

		readonly AuthenticationManager m_authenticationManager;
	}
}
