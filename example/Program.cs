/*
 * Plays an app on the library: signs a user in against the account services stand-in, then shows
 * the user's updated details, settings that moved to the user's folder, sync and groups. A second
 * run on the same data folder shows the user restored from Users.db.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MvvmCross.Core.Platform;
using MvvmCross.Platform;
using Lorvinix.AccountServices.OAuth.Client.Dtos;
using Lorvinix.AccountServices.StandIn;
using Lorvinix.AccountServices.V1.Client.Dtos.Groups;
using Lorvinix.AccountServices.V1.Client.Dtos.Users;
using Lorvinix.Mobile.Accounts;
using Lorvinix.Mobile.Desktop;
using Lorvinix.Mobile.Sync;
using Lorvinix.Mobile.ViewModels;
using Lorvinix.Sync.Client;
using Lorvinix.UserEvents.Manager;

namespace Lorvinix.Mobile.Example
{
	/// <summary>
	/// Passes the base class the name "LorvinixExample", a false flag and two consumer token and
	/// secret pairs. Initialize does not pick a pair itself; it takes the one that GetConsumerInfo
	/// returns.
	/// </summary>
	sealed class ExampleApplicationInfo : AccountsApplicationInfo
	{
		public ExampleApplicationInfo()
			: base("LorvinixExample", false, new ConsumerInfo("example-consumer", "example-consumer-secret"), new ConsumerInfo("test-consumer", "test-consumer-secret"))
		{
		}
	}

	sealed class ExampleApp : AppModelBase
	{
		public ExampleApp(string dataPath)
		{
			m_dataPath = dataPath;
		}

		/// <summary>
		/// The platform registrations run before the AuthenticationManager is built, because its
		/// constructor call resolves the connectivity service from Mvx. Moving them below that call
		/// makes the Resolve fail.
		/// </summary>
		public override void Initialize()
		{
			base.Initialize();
			Mvx.RegisterSingleton<PlatformServices>(new DesktopPlatformServices(m_dataPath));
			Mvx.RegisterSingleton<IMvxLifetime>(new DesktopLifetime(true));
			Mvx.RegisterSingleton<INetworkConnectivityService>(new DesktopNetworkConnectivityService());
			Mvx.RegisterSingleton<IPlatformHttpClientHandler>(new DesktopHttpClientHandler());
			var applicationInfo = new ExampleApplicationInfo();
			Mvx.RegisterSingleton<ApplicationInfo>(applicationInfo);
			var consumerInfo = applicationInfo.GetConsumerInfo();
			// The settings factory captures consumerInfo and applicationInfo. Each call therefore
			// builds new settings from the same consumer token, secret, application name and user
			// agent.
			var authenticationManager = new AuthenticationManager(new InMemoryAccountStore(), Mvx.Resolve<INetworkConnectivityService>(),
				() => new AuthenticationManagerSettings { ConsumerToken = consumerInfo.Token, ConsumerSecret = consumerInfo.Secret, ApplicationName = applicationInfo.ApplicationName, UserAgent = applicationInfo.UserAgent });
			Mvx.RegisterSingleton(authenticationManager);
			UserReauthenticationServiceProvider.RegisterService(new DesktopUserReauthenticationService(authenticationManager));
			FinishInitialization();
		}

		/// <summary>
		/// Resolves the AuthenticationManager at call time, so it works only once Initialize has
		/// registered it.
		/// </summary>
		protected override UserDataConnectorProviderFactory CreateUserDataConnectorProviderFactory()
		{
			return new AuthenticatedUserDataConnectorProviderFactory(Mvx.Resolve<AuthenticationManager>());
		}

		readonly string m_dataPath;
	}

	static class Program
	{
		static void Main(string[] args)
		{
			// With no argument, the data folder is lorvinix-example under the temp folder, so
			// repeated runs without arguments share the same data. A relative argument is resolved
			// against the current directory.
			var dataPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "lorvinix-example"));
			// The rest of Main runs inside this block, so the listener is closed on every way out
			// of Main, including the early return and exceptions.
			using (var server = new AccountServicesServer())
			{
				// The user given to the server carries an alias, unlike the one passed to
				// SetSignedInUser below. Its access token must equal the token in those
				// credentials, or the server answers 401.
				server.AddUser(new UserDto { Id = 42, Email = "reader@example.com", Alias = "Avid Reader" }, "token-42",
					new GroupDto { GroupId = 7, Name = "Morning Study" }, new GroupDto { GroupId = 8, Name = "Choir" }, new GroupDto { GroupId = 9, Name = "Translators" });
				Environment.SetEnvironmentVariable("SecureAccountServicesBaseUri", server.BaseUri.AbsoluteUri);

				var app = new ExampleApp(dataPath);
				app.Initialize();
				var authenticationManager = Mvx.Resolve<AuthenticationManager>();
				// If the user is already signed in once Initialize has run, Main prints that user
				// and returns, skipping sign-in, sync setup and groups. Email is read without a
				// null check, while a missing alias prints as empty.
				if (authenticationManager.IsSignedIn)
				{
					Console.WriteLine("Restored user {0} from Users.db: {1} ({2})", authenticationManager.User.Id, authenticationManager.User.Email.Value, authenticationManager.User.Alias?.Value);
					return;
				}

				// FontSize is written before sign-in and read back through the same UserSettings
				// instance after it. The printed value therefore shows what the setting holds once
				// sign-in is done.
				var userSettings = Mvx.Resolve<UserSettings>();
				userSettings.SetStringValue("FontSize", "large");
				// AppSyncManager gets a factory that always returns this one instance, so the
				// state printed later is the state AppSyncManager left on it. The sync action
				// itself only prints the purpose.
				var syncManager = new SyncManager(purpose => Console.WriteLine("Sync ran for {0}", purpose));
				new AppSyncManager(app, authenticationManager, Mvx.Resolve<INetworkConnectivityService>(), () => syncManager, () => new UserEventManager()).SetupSyncManager();

				// The user passed here has no alias. Its credentials carry the token registered
				// with the server, so requests signed with them are accepted.
				authenticationManager.SetSignedInUser(new UserDto { Id = 42, Email = "reader@example.com" }, true,
					new UserAccessCredentialsDto { UserId = 42, AccessCredentials = new CredentialsDto { Token = "token-42", Secret = "secret-42" } });
				var stopwatch = Stopwatch.StartNew();
				// Polls every 50 ms for up to 30 seconds until User has an alias, which the user
				// passed at sign-in lacks. On timeout the program goes on and prints an empty
				// alias.
				while (authenticationManager.User.Alias == null && stopwatch.Elapsed < TimeSpan.FromSeconds(30))
					Thread.Sleep(50);
				Console.WriteLine("User updated from account services: {0} ({1})", authenticationManager.User.Email.Value, authenticationManager.User.Alias?.Value);
				Console.WriteLine("UserSettings FontSize after the move to {0}: {1}", Mvx.Resolve<UserDataConnectorProviderFactory>().BasePath, userSettings.GetStringValue("FontSize"));
				Console.WriteLine("Sync manager state: {0}", syncManager.State);

				// The client signs its requests with credentials that it reads through the
				// authentication manager's GetOAuthCredentials.
				var accountServicesClient = new ServiceClientFactory(authenticationManager.GetOAuthCredentials, Mvx.Resolve<ApplicationInfo>().UserAgent).CreateAccountServicesClient();
				var groupsManager = new CommunityGroupsManager(42, accountServicesClient, authenticationManager, app);
				// The handler is attached before Start, so an update raised while Start runs still
				// sets the event. The wait's result is not checked, so the names below are printed
				// even after a 30-second timeout.
				using (var groupsUpdated = new ManualResetEventSlim())
				{
					groupsManager.GroupsUpdated += (sender, e) => groupsUpdated.Set();
					// Blocks on the task that Start returns; a failure in it surfaces as an
					// AggregateException.
					groupsManager.Start().Wait();
					groupsUpdated.Wait(TimeSpan.FromSeconds(30));
				}
				// Prints the names for the three group ids given to the server above.
				foreach (var groupId in new[] { 7, 8, 9 })
					Console.WriteLine("Group {0}: {1}", groupId, groupsManager.GetNameForGroupId(groupId));
			}
		}
	}
}
