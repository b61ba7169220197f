using System;
using System.ComponentModel;
using System.Linq;
using Lorvinix.Mobile.Accounts;
using Lorvinix.Mobile.Lifecycle;
using Lorvinix.Sync.Client;
using Sytato.Utility.Logging;
using Lorvinix.UserEvents.Manager;

namespace Lorvinix.Mobile.Sync
{
	/// <summary>
	/// Manages initialization and timing of the SyncManager to coordinate with other events in the app and keep it from overloading quotas.
	/// </summary>
	public sealed class AppSyncManager
	{
		/// <summary>
		/// Create a new application sync manager.
		/// </summary>
		/// <param name="applicationLifecycle">Object representing the lifecycle of the app on this platform.</param>
		/// <param name="authenticationManager">Manager of authentication with the webservice.</param>
		/// <param name="networkConnectivityService">Provides information about network availability.</param>
		/// <param name="fnGetSyncManager">Called to get the SyncManager. Useful to avoid lengthy SyncManager constructs during early startup.</param>
		/// <param name="fnGetUserEventManager">Called to get the UserEventManager. Useful to avoid lengthy UserEventManager constructs during early startup.</param>
		public AppSyncManager(IApplicationLifecycle applicationLifecycle, AuthenticationManager authenticationManager, INetworkConnectivityService networkConnectivityService, Func<SyncManager> fnGetSyncManager, Func<UserEventManager> fnGetUserEventManager)
		{
			m_applicationLifecycle = applicationLifecycle;
			m_authenticationManager = authenticationManager;
			m_fnGetSyncManager = fnGetSyncManager;
			m_fnGetUserEventManager = fnGetUserEventManager;
			m_networkConnectivityService = networkConnectivityService;
			if (m_networkConnectivityService != null)
			{
				SetConnectivityType(m_networkConnectivityService.ConnectivityType);
				m_networkConnectivityService.PropertyChanged += OnConnectivityServicePropertyChanged;
			}
			else
			{
				// assume it's always wifi if the configuration doesn't supply a service
				SetConnectivityType(NetworkConnectivityType.Wifi);
			}
		}

		/// <summary>
		/// Begins initializing the sync manager.
		/// This is designed to allow account setup to begin making network requests immediately when the app is activated, even before the UI is guaranteed to be responsive.
		/// </summary>
		public void SetupSyncManager()
		{
			m_authenticationManager.WhenSignedIn(StartSyncManager);
		}

		private void StartSyncManager()
		{
			m_syncManager = m_fnGetSyncManager();
			m_userEventManager = m_fnGetUserEventManager();

			// configure lifecycle events
			m_applicationLifecycle.ApplicationActivated += (sender, args) => ActivateSyncManager(args.Value);
			m_applicationLifecycle.ApplicationDeactivated += (sender, args) => DeactivateSyncManager();

			// simple logging for other object state
			m_syncManager.StateChanged += SyncManagerStateChanged;
			m_syncManager.ExceptionHandled += SyncManagerExceptionHandled;

			// set download interval
			if (m_applicationLifecycle.IsActive && m_hasNetworkConnectivity)
				m_syncManager.SyncDownloadInterval = SyncManager.DefaultSyncDownloadInterval;
			else
				m_syncManager.SyncDownloadInterval = null;

			// impersonators will never have a library
			// we will be notified of updates
			// but we block anything being uploaded from them (would cause unexpected conflicts)
			if (m_authenticationManager.IsImpersonator)
			{
				Log.Info("Impersonator - setting SyncRestrictions.DisallowUpload");
				m_syncManager.Restrictions = SyncRestrictions.DisallowUpload;
			}
			else
			{
				Log.Info("Not impersonator - allowing normal sync");
			}

			m_syncManager.Start();

			// if we have a network connection at startup, trigger a sync up/down and start full user events update immediately
			// note that at startup on iOS, connectivity will not be available; we will get another chance at this when sync state changes
			if (m_hasNetworkConnectivity)
			{
				m_syncManager.SyncNow(SyncPurpose.FirstSync);
				m_userEventManager.IsBackgroundUpdateEnabled = m_applicationLifecycle.IsActive;
				m_userEventManager.UpdateNow();
			}
		}

		private void ActivateSyncManager(bool isNewSession)
		{
			var state = m_syncManager == null ? SyncManagerState.Disabled : m_syncManager.State;
			Log.Info("ActivateSyncManager, state {0}, isNewSession {1}, hasNetworkConnectivity {2}",
				state, isNewSession, m_hasNetworkConnectivity);

			if ((state != SyncManagerState.Disabled) && (m_hasNetworkConnectivity))
			{
				// clear any failure state
				m_syncManager.ResetFailedClients();

				// update user event manager
				m_userEventManager.IsBackgroundUpdateEnabled = true;

				// restart download
				m_syncManager.SyncDownloadInterval = SyncManager.DefaultSyncDownloadInterval;

				// do any re-sync
				if (m_firstSyncFinished)
				{
					Log.Debug("OnApplicationActivated triggering sync");

					var syncPurpose = SyncPurpose.SilentDownload;
					if (isNewSession && (state == SyncManagerState.Idle ||
						state == SyncManagerState.DisabledByError ||
						state == SyncManagerState.CriticalError))
					{
						// need to redo first sync (will also include local memory cache cleanup that wasn't possible last time)
						syncPurpose = SyncPurpose.FirstSync;
						m_firstSyncStarted = false;
						m_firstSyncFinished = false;
					}

					m_userEventManager.UpdateNow();
					m_syncManager.SyncNow(syncPurpose);
				}
			}
		}

		private void DeactivateSyncManager()
		{
			var state = m_syncManager == null ? SyncManagerState.Disabled : m_syncManager.State;
			Log.Info("DeactivateSyncManager, state {0}, hasNetworkConnectivity {1}", state, m_hasNetworkConnectivity);

			if (state != SyncManagerState.Disabled)
			{
				if (m_hasNetworkConnectivity)
				{
					// upload pending changes now, there are no Impersonator tests here so this 
					// will attempt the upload even if the user is an impersonator, which should raise an 
					// exception on the uploading thread rather than just silently not uploading forever
					m_syncManager.SyncNow(SyncPurpose.Deactivate);
				}

				// don't download until reactivated
				m_syncManager.SyncDownloadInterval = null;

				// stop getting user event updates
				m_userEventManager.IsBackgroundUpdateEnabled = false;
			}
		}

		private void SyncManagerStateChanged(object sender, Sytato.Utility.GenericEventArgs<SyncManagerState> e)
		{
			// track first sync, for impersonation purposes
			Log.Debug("SyncManagerState now {0}, m_firstSyncStarted was {1}, m_firstSyncFinished was {2}",
				e.Value, m_firstSyncStarted, m_firstSyncFinished);
			if ((e.Value == SyncManagerState.Sync) && (!m_firstSyncFinished) && (!m_firstSyncStarted))
			{
				m_firstSyncStarted = true;
			}
			else if ((m_firstSyncStarted) &&
				((e.Value == SyncManagerState.Idle) ||
				 (e.Value == SyncManagerState.DisabledByError) ||
				 (e.Value == SyncManagerState.CriticalError)))
			{
				// first sync is now done
				if (!m_firstSyncFinished)
				{
					m_firstSyncFinished = true;
					m_firstSyncStarted = false;

					// if it didn't work, repeat it
					// Note: for offline startup on iOS, we always get here, no matter what,
					// because we have to perform a sync restart to force the library to notice
					// that the tables were originally not found
					if (e.Value == SyncManagerState.DisabledByError)
					{
						Log.Info("Startup sync had errors; retrying {0}. hasNetworkConnectivity: {1}", m_hasNetworkConnectivity ? "now" : "later", m_hasNetworkConnectivity);
						if (m_hasNetworkConnectivity)
						{
							m_userEventManager.UpdateNow();
							m_syncManager.SyncNow(SyncPurpose.FirstSyncRetry);
						}
					}
				}
			}
		}

		private void SyncManagerExceptionHandled(object sender, Sytato.Utility.GenericEventArgs<Exception> e)
		{
			Log.Warn("SyncManagerExceptionHandled {0}", e.Value);

			var syncClientException = e.Value as SyncClientException;
			if (syncClientException != null)
			{
				if (syncClientException.ErrorKind == SyncClientExceptionErrorKind.AuthenticationLost)
				{
					AuthenticationLostUtility.HandleAuthenticationLost();
				}
				else
				{
					// let sync manager find out about authentication error from web service exception
					AuthenticationLostUtility.ValidateAuthentication(syncClientException.InnerException as Sytato.Utility.Net.WebServiceException);
				}
			}
		}

		static readonly Logger Log = LogManager.GetLogger(typeof(AppSyncManager).Name);

		static readonly string s_connectivityTypePropertyName = "ConnectivityType";

		readonly IApplicationLifecycle m_applicationLifecycle;
		readonly AuthenticationManager m_authenticationManager;
		readonly Func<SyncManager> m_fnGetSyncManager;
		readonly Func<UserEventManager> m_fnGetUserEventManager;
		readonly INetworkConnectivityService m_networkConnectivityService;
		SyncManager m_syncManager;
		UserEventManager m_userEventManager;
		bool m_firstSyncStarted;
		bool m_firstSyncFinished;
		bool m_hasNetworkConnectivity;

		void OnConnectivityServicePropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (propertyChangedEventArgs.PropertyName == s_connectivityTypePropertyName)
			{
				SetConnectivityType(m_networkConnectivityService.ConnectivityType);
			}
		}

		void SetConnectivityType(NetworkConnectivityType connectivityType)
		{
			bool hasNetworkConnectivity = (connectivityType != NetworkConnectivityType.None);
			if (hasNetworkConnectivity == m_hasNetworkConnectivity)
			{
				// no status change
				return;
			}

			m_hasNetworkConnectivity = hasNetworkConnectivity;

			if (!m_applicationLifecycle.IsActive)
			{
				// re-try activation for connectivity when app proceeds to activation (which is how we got here)
				return;
			}

			if (m_hasNetworkConnectivity)
				ActivateSyncManager(isNewSession: false);
			else
				DeactivateSyncManager();
		}
	}
}
