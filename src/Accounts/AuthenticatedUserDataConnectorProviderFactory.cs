/*
 * Keeps each signed-in user's databases in a folder named for the user id, and uses a folder named
 * 0 before sign-in. Every provider it hands out is a SuspendableConnectorProvider, tracked by weak
 * reference, which delegates to a real provider built for the current user's folder. When the
 * sign-in state changes, all live providers are suspended, files move from the signed-out folder
 * to the new user's folder, and the providers are resumed, which rebuilds their inner providers at
 * the new path. A direct switch between two signed-in users throws.
 */
namespace Lorvinix.Mobile.Accounts
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using Path = System.IO.Path;

	using IO;
	using Sytato.Utility.Invariant;
	using Sytato.Utility.Logging;
	using Threading;
	using Sytato.Utility;
	using Sytato.Utility.Data;
	using Sytato.Utility.IfNotNull;

	public class AuthenticatedUserDataConnectorProviderFactory : UserDataConnectorProviderFactory
	{
		public AuthenticatedUserDataConnectorProviderFactory(AuthenticationManager authenticationManager)
		{
			m_authenticationManager = authenticationManager;
			UpdateUserId();
			m_authenticationManager.AuthenticationStateChanged += OnAuthenticationStateChanged;
			m_connectorProviders = new List<WeakReference<SuspendableConnectorProvider>>();
		}

		public override string BasePath
		{
			// Reports the current user's folder: user 42 gives Users/42 under the application
			// support path, and no user gives Users/0.
			get { return GetUserDataPath(m_userId); }
		}

		protected override IConnectorProviderFactory CreateConnectorProviderFactory()
		{
			return ConnectorProviderFactory.CreateLocalStorageDatabaseFactory("Users");
		}

		protected override IConnectorProvider GetProviderForPathCore(string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
		{
			// Weak references let providers that nothing else holds be collected; the lock guards
			// the list against the authentication handler walking it, and keeps a provider from
			// being built for a folder that the handler is moving away from.
			lock (m_connectorProviders)
			{
				var connectorProvider = new SuspendableConnectorProvider(this, relativePath, createConnection, validateDatabase, createDatabase, isDatabaseCorrupt);
				m_connectorProviders.Add(new WeakReference<SuspendableConnectorProvider>(connectorProvider));
				return connectorProvider;
			}
		}

		private void UpdateUserId()
		{
			m_userId = m_authenticationManager.IsSignedIn && m_authenticationManager.User != null ? m_authenticationManager.User.Id : null;
		}

		IConnectorProvider CreateUserDataConnectorProvider(string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
		{
			var fullPath = Path.Combine(GetUserDataPath(m_userId), relativePath);
			// Passes the path joined with the current user's folder to the base class's provider
			// creation.
			return base.GetProviderForPathCore(fullPath, createConnection, validateDatabase, createDatabase, isDatabaseCorrupt);
		}

		void OnAuthenticationStateChanged(object sender, EventArgs e)
		{
			var oldUserId = m_userId;
			var newUserId = m_authenticationManager.User.IfNotNull(x => x.Id);
			// Sign-in (null to id), sign-out (id to null) and an unchanged id all pass; a change
			// from one id to another throws before anything is suspended.
			if (oldUserId != newUserId && oldUserId.HasValue && newUserId.HasValue)
				throw new InvalidOperationException("Changing users is not supported");

			lock (m_connectorProviders)
			{
				foreach (var weakReference in m_connectorProviders)
				{
					SuspendableConnectorProvider connectorProvider;
					if (weakReference.TryGetTarget(out connectorProvider))
						connectorProvider.Suspend();
				}

				// m_userId changes only while every provider is suspended, so the Resume calls
				// below rebuild against the new folder.
				m_userId = newUserId;

				try
				{
					// migrate data from non-logged in state to logged in state if user is logging in and files exist
					if (!oldUserId.HasValue && newUserId.HasValue)
						MoveUserData(oldUserId, newUserId);
				}
				finally
				{
					// A move that fails still resumes the providers, so that no connector waits forever.
					foreach (var weakReference in m_connectorProviders)
					{
						SuspendableConnectorProvider connectorProvider;
						if (weakReference.TryGetTarget(out connectorProvider))
							connectorProvider.Resume();
					}
				}
			}
		}

		static void MoveUserData(int? oldUserId, int? newUserId)
		{
			var oldUserDataPath = GetUserDataPath(oldUserId);
			var newUserDataPath = GetUserDataPath(newUserId);

			if (Directory.Exists(oldUserDataPath))
			{
				// An existing target folder is left as it is and nothing moves, so a signed-in
				// user's data is never overwritten.
				if (Directory.Exists(newUserDataPath))
				{
					Log.Warn("New user data path already exists for user {0}. Not moving any files.", newUserId);
					return;
				}

				Log.Info("Moving user data files from user {0} to {1}.", oldUserId, newUserId);

				Directory.CreateDirectory(newUserDataPath);

				foreach (var filePath in Directory.GetFiles(oldUserDataPath))
				{
					var fileName = Path.GetFileName(filePath);
					var newFilePath = Path.Combine(newUserDataPath, fileName);
					File.Move(filePath, newFilePath);
				}
			}
		}

		static string GetUserDataPath(int? userId)
		{
			return Path.Combine(ConnectorProviderFactory.ApplicationSupportPath, "Users", userId.GetValueOrDefault().ToInvariantString());
		}

		static readonly Logger Log = LogManager.GetLogger(typeof(AuthenticatedUserDataConnectorProviderFactory).Name);

		/// <summary>
		/// Stands in for a real provider so that connectors can be paused while the user's folder
		/// changes beneath it.
		/// </summary>
		sealed class SuspendableConnectorProvider : IConnectorProvider
		{
			public SuspendableConnectorProvider(AuthenticatedUserDataConnectorProviderFactory factory, string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
			{
				m_factory = factory;
				m_relativePath = relativePath;
				m_createConnection = createConnection;
				m_validateDatabase = validateDatabase;
				m_createDatabase = createDatabase;
				m_isDatabaseCorrupt = isDatabaseCorrupt;
				m_suspendedCondition = new BooleanCondition();
				m_counter = new CounterCondition();
				CreateConnectorProvider();
			}

			public IConnector CreateConnector()
			{
				// Creation runs through m_suspendedCondition.WhenNotSet, counts the connector in
				// m_counter before building it, and hands the wrapper m_counter.Decrement, so the
				// counter tracks connectors still in use.
				return new ConnectorWrapper(m_suspendedCondition.WhenNotSet(() =>
				{
					m_counter.Increment();
					return m_connectorProvider.CreateConnector();
				}), m_counter.Decrement);
			}

			public void Dispose()
			{
				DisposableUtility.Dispose(ref m_connectorProvider);
			}

			public void Suspend()
			{
				// Setting the condition first gates new connectors; the inner provider is disposed
				// through m_counter.WhenZero once the count of outstanding connectors reaches
				// zero.
				m_suspendedCondition.Set();
				m_counter.WhenZero(() => DisposableUtility.Dispose(ref m_connectorProvider));
			}

			public void Resume()
			{
				// Rebuilding first means m_connectorProvider already points at the current user's
				// folder by the time the condition is cleared.
				CreateConnectorProvider();
				m_suspendedCondition.Clear();
			}

			void CreateConnectorProvider()
			{
				m_connectorProvider = m_factory.CreateUserDataConnectorProvider(m_relativePath, m_createConnection, m_validateDatabase, m_createDatabase, m_isDatabaseCorrupt);
			}

			readonly AuthenticatedUserDataConnectorProviderFactory m_factory;
			readonly string m_relativePath;
			readonly Func<string, IDbConnection> m_createConnection;
			readonly Func<IConnector, bool> m_validateDatabase;
			readonly Action<IConnector> m_createDatabase;
			readonly Func<string, bool> m_isDatabaseCorrupt;
			readonly BooleanCondition m_suspendedCondition;
			readonly CounterCondition m_counter;
			IConnectorProvider m_connectorProvider;
		}

		readonly AuthenticationManager m_authenticationManager;
		readonly List<WeakReference<SuspendableConnectorProvider>> m_connectorProviders;
		int? m_userId;
	}
}
