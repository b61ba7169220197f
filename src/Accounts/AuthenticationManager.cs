/*
 * Keeps the signed-in user and their OAuth access credentials in memory and mirrors them to a
 * local SQLite Users table through AuthenticationManagerCore and to a shared account store. The
 * constructor restores any saved user. If only a stub could be rebuilt from the saved row, it
 * starts a background refresh. SetSignedInUser persists a new or changed sign-in, replacing any
 * previous user's row, and raises the changing, changed and user-updated events in that order.
 * UpdateUserAsync fetches the user from account services on a pool thread and writes the result
 * back. m_updateUserCancellationTokenSource ensures at most one uncancelled refresh runs at a
 * time.
 */
namespace Lorvinix.Mobile.Accounts
{
	using System;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Sytato.Utility;
	using Sytato.Utility.Data;
	using Sytato.Utility.IfNotNull;
	using Sytato.Utility.Json;
	using Sytato.Utility.Json.Web;
	using Sytato.Utility.Logging;
	using Sytato.Utility.Net;
	using Lorvinix.AccountServices.OAuth.Client.Dtos;
	using Lorvinix.AccountServices.V1.Client.Dtos.Users;

	public sealed class AuthenticationManager : IDisposable
	{
		public static readonly string AuthenticationStateChangingEvent = "AuthenticationStateChanging";
		public static readonly string AuthenticationStateChangedEvent = "AuthenticationStateChanged";
		public static readonly string UserUpdatedEvent = "UserUpdated";

		public event EventHandler AuthenticationStateChanged;

		private event EventHandler AuthenticationStateChanging;

		public event EventHandler UserUpdated;

		/// <summary>
		/// Lazy so the settings provider runs only on first use. The constructor touches it only
		/// when a saved user exists.
		/// </summary>
		private readonly Lazy<AuthenticationManagerSettings> m_settings;
		private readonly IAccountStore m_accountStore;
		private readonly INetworkConnectivityService m_networkConnectivityService;
		/// <summary>
		/// Must be created before LoadUser runs, since loading reads the database through it.
		/// </summary>
		private AuthenticationManagerCore m_core;
		private UserAccessCredentialsDto m_userAccessCredentials;
		private bool m_needsAuthentication;
		private UserDto m_user;
		/// <summary>
		/// Non-null while a refresh is in flight and acts as the "already updating" flag. SetUser
		/// cancels it and clears it when the signed-in user changes.
		/// </summary>
		private CancellationTokenSource m_updateUserCancellationTokenSource;
		
		public AuthenticationManager(IAccountStore accountStore, INetworkConnectivityService networkConnectivityService, Func<AuthenticationManagerSettings> settingsProvider)
		{
			m_accountStore = accountStore;
			m_networkConnectivityService = networkConnectivityService;
			m_settings = new Lazy<AuthenticationManagerSettings>(settingsProvider);
			m_core = new AuthenticationManagerCore();
			// Runs synchronously in the constructor, so IsSignedIn and User reflect the saved
			// state as soon as construction returns.
			LoadUser();
		}

		/// <summary>
		/// Gets a value indicating whether the user is signed in
		/// </summary>
		public bool IsSignedIn
		{
			get
			{
				return m_user != null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the user needs to reauthenticate
		/// </summary>
		public bool NeedsAuthentication
		{
			get
			{
				return m_needsAuthentication;
			}

			private set
			{
				Log.Info(string.Format("Setting NeedsAuthentication to {0}", value));
				m_needsAuthentication = value;
			}
		}

		/// <summary>
		/// Gets the user if the user is signed in or null
		/// </summary>
		public UserDto User
		{
			get
			{
				return m_user;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the user is being impersonated
		/// </summary>
		public bool IsImpersonator
		{
			get
			{
				return m_userAccessCredentials != null && m_userAccessCredentials.ImpersonatorId.HasValue;
			}
		}

		/// <summary>
		/// Gets access credentials for signed in user
		/// </summary>
		public Lorvinix.AccountServices.OAuth.Client.Dtos.CredentialsDto AccessCredentials
		{
			get
			{
				if (m_userAccessCredentials == null)
				{
					return null;
				}

				return m_userAccessCredentials.AccessCredentials;
			}
		}

		/// <summary>
		/// Sets the specified user as signed in
		/// </summary>
		/// <param name="user">The user to sign in</param>
		/// <param name="needsUserUpdate">A value indicating if the user needs updating</param>
		/// <param name="credentials">The user's access credentials</param>
		/// <returns>A value indicating whether the user was updated</returns>
		public bool SetSignedInUser(UserDto user, bool needsUserUpdate, UserAccessCredentialsDto credentials)
		{
			Verify.IsNotNull(user);
			Verify.IsNotNull(credentials);

			// Returns false only when the user id, the credentials' user id, the impersonator, the
			// token and the secret all match the current state. For example, with the same user 42
			// and the same token but a new secret, the method falls through and stores the new
			// pair. With no current user it always stores.
			if (m_user != null)
			{
				if (m_user.Id == user.Id && m_userAccessCredentials != null && m_userAccessCredentials.UserId == credentials.UserId)
				{
					if (m_userAccessCredentials.ImpersonatorId == credentials.ImpersonatorId)
					{
						if (m_userAccessCredentials.AccessCredentials.Token == credentials.AccessCredentials.Token &&
							m_userAccessCredentials.AccessCredentials.Secret == credentials.AccessCredentials.Secret)
						{
							//// Credentials and user are identical, don't update
							return false;
						}
					}
				}
			}

			SetAccessCredentials(user, needsUserUpdate, credentials);

			// If we needed to update the user, update the user now
			if (needsUserUpdate)
			{
				// Fire-and-forget: true is returned before the refresh completes, and UserUpdated
				// is raised again when it succeeds.
				UpdateUserAsync();
			}

			return true;
		}

		/// <summary>
		/// Attempts to get OAuth credentials
		/// </summary>
		/// <returns>OAuth credentials or null if the values are unavailable or invalid</returns>
		public OAuthCredentials GetOAuthCredentials()
		{
			AuthenticationManagerSettings settings = m_settings.Value;

			// The consumer pair always comes from settings. The access pair is filled only while
			// credentials are held; otherwise it is left unset and a warning is logged.
			var oa = new OAuthCredentials
			{
				ConsumerToken = settings.ConsumerToken,
				ConsumerSecret = settings.ConsumerSecret,
			};

			if (this.AccessCredentials != null)
			{
				oa.AccessToken = this.AccessCredentials.Token;
				oa.AccessSecret = this.AccessCredentials.Secret;
			}
			else
			{
				Log.Warn("NO ACCESS CREDENTIALS PRESENT!");
			}

			return oa;
		}

		/// <summary>
		/// Attempts to refresh the signed in user
		/// </summary>
		public void RefreshUser()
		{
			if (this.IsSignedIn)
			{
				this.UpdateUserAsync();
			}
		}

		public void Dispose()
		{
			Sytato.Utility.DisposableUtility.Dispose(ref m_core);
		}

		private void LoadUser()
		{
			AuthenticationManagerCore.SavedUser savedUser = m_core.LoadSavedUser();
			if (savedUser != null)
			{
				m_userAccessCredentials = savedUser.UserAccessCredentials;
				m_user = savedUser.User;

				// LoadedUserDto is false when the stored UserInfo JSON was missing or unreadable.
				// The user is then a stub holding only id and email, so it is refetched.
				if (!savedUser.LoadedUserDto)
				{
					this.UpdateUserAsync();
				}

				int userId = savedUser.UserAccessCredentials.UserId;
				// Registers the restored user with the account store for this application only if
				// the store has no entry with the same user id.
				if (!m_accountStore.GetUserAccounts(m_settings.Value.ApplicationName).Any(x => x.UserId == userId))
				{
					Log.Debug("LoadUser calling SaveUserAccount");
					this.SaveUserAccount(m_user, m_userAccessCredentials);
				}
				else
				{
					Log.Debug("LoadUser already had user account for ApplicationName {0} and id {1}, not saving", m_settings.Value.ApplicationName, userId);
				}
			}
		}

		private void SetAccessCredentials(UserDto user, bool needsUserUpdate, UserAccessCredentialsDto credentials)
		{
			// Changing is raised before any state changes. Changed and UserUpdated are raised
			// after the new user, credentials and NeedsAuthentication are in place.
			this.AuthenticationStateChanging.Raise(this);

			this.SetUser(user, needsUserUpdate, credentials);
			this.NeedsAuthentication = false;

			this.AuthenticationStateChanged.Raise(this);
			this.UserUpdated.Raise(this);
		}

		private void SetUser(UserDto user, bool needsUserUpdate, UserAccessCredentialsDto credentials)
		{
			// One connection is shared by the delete and the insert of a user switch.
			using (IConnector connector = m_core.CreateConnector())
			using (connector.OpenConnection())
			{
				this.SaveUserAccount(user, credentials);

				// The previous user's row is deleted when switching users. This matters because
				// LoadSavedUser restores the first row that has both a token and a secret.
				if (m_user != null && m_user.Id != user.Id)
				{
					this.DeleteUser(connector, m_user.Id);

					// the previous user's refresh must neither overwrite this user nor hold up this user's refresh
					this.m_updateUserCancellationTokenSource?.Cancel();
					this.m_updateUserCancellationTokenSource = null;
				}

				// When an update is pending, UserInfo is stored as null. If the app restarts
				// before the refresh finishes, LoadSavedUser reports LoadedUserDto false and the
				// user is fetched again.
				this.CreateUser(connector, user.Id, user.Email.Value, credentials.ImpersonatorId, credentials.AccessCredentials.Token, credentials.AccessCredentials.Secret, needsUserUpdate ? null : user.ToJson());

				m_user = user;
				m_userAccessCredentials = credentials;
			}
		}

		private void DeleteUser(IConnector connector, int? userId)
		{
			connector.ExecuteNonQuery("delete from Users where UserId = @UserId", "UserId", userId);
		}

		private void CreateUser(IConnector connector, int? userId, string email, int? impersonatorId, string accessToken, string accessSecret, string jsonUserInfo)
		{
			// In SQLite, "insert or replace" overwrites the existing row with the same UserId
			// primary key instead of failing, so signing in the same user again updates it in
			// place.
			connector.ExecuteNonQuery(@"insert or replace into Users (UserId, Email, ImpersonatorId, AccessToken, AccessSecret, UserInfo) values (@UserId, @Email, @ImpersonatorId, @AccessToken, @AccessSecret, @UserInfo)",
				"UserId", userId,
				"Email", email,
				"ImpersonatorId", impersonatorId,
				"AccessToken", accessToken,
				"AccessSecret", accessSecret,
				"UserInfo", jsonUserInfo);
		}

		private async void UpdateUserAsync()
		{
			if (this.m_updateUserCancellationTokenSource != null)
			{
				// already updating
				return;
			}

			// The using disposes the source this call created, even if SetUser has since replaced
			// the field.
			using (this.m_updateUserCancellationTokenSource = new CancellationTokenSource())
			{
				try
				{
					CancellationToken token = this.m_updateUserCancellationTokenSource.Token;

					try
					{
						// The user id is captured before the background call, so the fetch targets
						// the user signed in when the refresh started.
						int userId = this.m_userAccessCredentials.UserId;
						UserDto user = await Task.Run(() => this.GetUser(userId), token);
						// Drops the result of a refresh that was superseded while the fetch was
						// running. It then leaves by the outer catch without touching the
						// database.
						token.ThrowIfCancellationRequested();

						// An id and an email are required because the Email column is not null and
						// SaveUserAccount reads Email.Value.
						if (user != null && user.Id.HasValue && user.Email != null && user.Email.Value != null)
						{
							using (IConnector connector = this.m_core.CreateConnector())
							using (connector.OpenConnection())
							{
								// Only UserInfo and Email are rewritten; the stored token and
								// secret are kept.
								connector.ExecuteNonQuery("update Users set UserInfo = @UserInfo, Email = @Email where UserId = @UserId", "UserId", user.Id, "Email", user.Email.Value, "UserInfo", user.ToJson());

								this.SaveUserAccount(user, this.m_userAccessCredentials);
								this.m_user = user;
							}

							this.UserUpdated.Raise(this);
						}
						else
						{
							Log.Warn("Could not update user: {0}", user != null ? user.ToJson() : null);
						}
					}
					catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
					{
						Log.Warn("Error updating user: {0}", ex);
					}

					// done updating
					this.m_updateUserCancellationTokenSource = null;
				}
				catch (OperationCanceledException)
				{
				}
			}
		}

		private UserDto GetUser(int userId)
		{
			try
			{
				// A new client is created per call. Only WebServiceException is turned into null
				// here; other exceptions reach UpdateUserAsync's handler.
				return this.m_settings.Value.CreateAccountServicesClient().GetUser(userId).OK;
			}
			catch (WebServiceException ex)
			{
				Log.Warn(string.Format("Error getting user {0}: {1}", userId, ex));
				return null;
			}
		}

		private void SaveUserAccount(UserDto user, UserAccessCredentialsDto accessCredentials)
		{
			try
			{
				UserAccount userAccount = new UserAccount
				{
					UserId = accessCredentials.UserId,
					ImpersonatorId = accessCredentials.ImpersonatorId,
					Email = user.Email.Value,
					Alias = user.Alias.IfNotNull(x => x.Value),
					AccessToken = accessCredentials.AccessCredentials.Token,
					AccessSecret = accessCredentials.AccessCredentials.Secret,
					ConsumerToken = this.m_settings.Value.ConsumerToken,
					ApplicationName = this.m_settings.Value.ApplicationName
				};

				m_accountStore.AddOrUpdateUserAccount(userAccount);
			}
			catch (AccountStoreException ex)
			{
				// Store failures are logged and not rethrown, so sign-in and refresh continue
				// without an account-store entry.
				Log.Error("Error saving user account: {0}", ex);
			}
		}

		private static readonly Logger Log = LogManager.GetLogger(typeof(AuthenticationManager).Name);
	}
}
