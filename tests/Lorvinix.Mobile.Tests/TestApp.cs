using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MvvmCross.Core.Platform;
using MvvmCross.Platform;
using Xunit;
using Lorvinix.AccountServices.OAuth.Client.Dtos;
using Lorvinix.AccountServices.StandIn;
using Lorvinix.AccountServices.V1.Client.Dtos.Groups;
using Lorvinix.AccountServices.V1.Client.Dtos.Users;
using Lorvinix.Mobile.Accounts;
using Lorvinix.Mobile.Desktop;
using Lorvinix.Mobile.ViewModels;

// Mvx and PlatformServices.Instance are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvinix.Mobile.Tests
{
	sealed class TestApplicationInfo : AccountsApplicationInfo
	{
		public TestApplicationInfo()
			: base("LorvinixTests", false, new ConsumerInfo("secure-consumer", "secure-secret"), new ConsumerInfo("test-consumer", "test-secret"))
		{
		}
	}

	/// <summary>
	/// An app as a platform joins it: the desktop stand-ins, the account services stand-in server
	/// and a data folder whose Users folder starts empty.
	/// </summary>
	sealed class TestApp : AppModelBase
	{
		/// <summary>
		/// The Guid keeps runs apart, and because the field is static, every test in a run shares
		/// this root.
		/// </summary>
		public static readonly string RootPath = Path.Combine(Path.GetTempPath(), "lorvinix-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The server is created once, when TestApp's statics are first used. RootPath is
		/// initialized first because it comes first.
		/// </summary>
		public static readonly AccountServicesServer Server = CreateServer();

		public static TestApp Start(bool isActive = true)
		{
			// Only Users is deleted, so other content under the root survives between tests.
			if (Directory.Exists(Path.Combine(RootPath, "Users")))
				Directory.Delete(Path.Combine(RootPath, "Users"), true);
			var app = new TestApp(isActive);
			// Initialize registers new singletons, replacing those left by a previous test's app.
			app.Initialize();
			return app;
		}

		public DesktopLifetime Lifetime { get; }
		public DesktopNetworkConnectivityService Connectivity { get; } = new DesktopNetworkConnectivityService();
		public InMemoryAccountStore AccountStore { get; } = new InMemoryAccountStore();
		public AuthenticationManager AuthenticationManager { get; private set; }
		public DesktopUserReauthenticationService Reauthentication { get; private set; }

		public override void Initialize()
		{
			base.Initialize();
			Mvx.RegisterSingleton<PlatformServices>(new DesktopPlatformServices(RootPath));
			// Lifetime is set in the constructor, so it is already non-null here.
			Mvx.RegisterSingleton<IMvxLifetime>(Lifetime);
			Mvx.RegisterSingleton<INetworkConnectivityService>(Connectivity);
			Mvx.RegisterSingleton<IPlatformHttpClientHandler>(new DesktopHttpClientHandler());
			var applicationInfo = new TestApplicationInfo();
			Mvx.RegisterSingleton<ApplicationInfo>(applicationInfo);
			// CreateAuthenticationManager resolves ApplicationInfo, so it must follow the
			// registration above.
			AuthenticationManager = CreateAuthenticationManager();
			Mvx.RegisterSingleton(AuthenticationManager);
			Reauthentication = new DesktopUserReauthenticationService(AuthenticationManager);
			UserReauthenticationServiceProvider.RegisterService(Reauthentication);
			FinishInitialization();
		}

		public AuthenticationManager CreateAuthenticationManager()
		{
			var applicationInfo = Mvx.Resolve<ApplicationInfo>();
			// The settings lambda builds a new settings object each time it is called, reading
			// consumer info from the captured applicationInfo.
			return new AuthenticationManager(AccountStore, Connectivity, () => new AuthenticationManagerSettings
			{
				ConsumerToken = applicationInfo.GetConsumerInfo().Token,
				ConsumerSecret = applicationInfo.GetConsumerInfo().Secret,
				ApplicationName = applicationInfo.ApplicationName,
			});
		}

		public void SignIn(int userId, bool needsUserUpdate = false, int? impersonatorId = null)
		{
			AuthenticationManager.SetSignedInUser(new UserDto { Id = userId, Email = "user" + userId + "@example.com" }, needsUserUpdate, Credentials(userId, impersonatorId));
		}

		public static UserAccessCredentialsDto Credentials(int userId, int? impersonatorId = null)
		{
			return new UserAccessCredentialsDto { UserId = userId, ImpersonatorId = impersonatorId, AccessCredentials = new CredentialsDto { Token = "token-" + userId, Secret = "secret-" + userId } };
		}

		public static void WaitUntil(Func<bool> condition)
		{
			var stopwatch = Stopwatch.StartNew();
			// The condition is polled every 20 ms, and the assertion fails once 20 seconds have
			// passed. Queued posts run only when the current context is a
			// UiThreadSynchronizationContext.
			while (!condition())
			{
				Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
				(SynchronizationContext.Current as UiThreadSynchronizationContext)?.RunPosted();
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Runs the action as on an app's UI thread: what the library's awaits post back runs in turn
		/// on this thread, while WaitUntil waits.
		/// </summary>
		public static void RunOnUiThread(Action action)
		{
			var previous = SynchronizationContext.Current;
			// Each call installs a fresh context, so callbacks queued under an earlier call are
			// not run here.
			SynchronizationContext.SetSynchronizationContext(new UiThreadSynchronizationContext());
			try
			{
				action();
			}
			finally
			{
				// The previous context is restored even when the action throws.
				SynchronizationContext.SetSynchronizationContext(previous);
			}
		}

		sealed class UiThreadSynchronizationContext : SynchronizationContext
		{
			readonly ConcurrentQueue<Action> m_posted = new ConcurrentQueue<Action>();

			public override void Post(SendOrPostCallback callback, object state)
			{
				// Post only queues the callback, so it runs later on the thread that calls
				// RunPosted.
				m_posted.Enqueue(() => callback(state));
			}

			public void RunPosted()
			{
				Action posted;
				// Draining runs until the queue is empty, including callbacks queued by the ones
				// it runs.
				while (m_posted.TryDequeue(out posted))
					posted();
			}
		}

		protected override UserDataConnectorProviderFactory CreateUserDataConnectorProviderFactory()
		{
			// The factory takes AuthenticationManager, which lets its BasePath follow the
			// signed-in user, from Users/0 to Users/1 in the tests.
			return new AuthenticatedUserDataConnectorProviderFactory(AuthenticationManager);
		}

		TestApp(bool isActive)
		{
			Lifetime = new DesktopLifetime(isActive);
		}

		// User 1 has 150 groups, more than one page; user 2 has one.
		static AccountServicesServer CreateServer()
		{
			var server = new AccountServicesServer();
			server.AddUser(new UserDto { Id = 1, Email = "one@example.com", Alias = "One" }, "token-1",
				Enumerable.Range(1, 150).Select(x => new GroupDto { GroupId = x, Name = "Group " + x }).ToArray());
			server.AddUser(new UserDto { Id = 2, Email = "two@example.com", Alias = "Two" }, "token-2", new GroupDto { GroupId = 1000, Name = "Only" });
			Environment.SetEnvironmentVariable("SecureAccountServicesBaseUri", server.BaseUri.AbsoluteUri);
			return server;
		}
	}
}
