/*
 * Tests for app-level services. They cover group loading and its inactivity skip, service
 * registration and session detection from the lifetime, and how AppSyncManager drives a
 * SyncManager from sign-in, lifecycle and connectivity. They also cover endpoint and consumer
 * choice by endpoint kind, and string lookup across resource managers. Two tests set private
 * fields by reflection to fake a long deactivation, and one swaps in a kind provider that it
 * resets in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Platform;
using Xunit;
using Lorvinix.Mobile.Accounts;
using Lorvinix.Mobile.Lifecycle;
using Lorvinix.Mobile.Sync;
using Lorvinix.Mobile.ViewModels;
using Lorvinix.Mobile.ViewModels.Util;
using Lorvinix.Sync.Client;
using Lorvinix.UserEvents.Manager;
using Sytato.Utility.Net;

namespace Lorvinix.Mobile.Tests
{
	public sealed class AppTests
	{
		[Fact]
		public void GroupsManagerLoadsEveryPageOfGroups()
		{
			var app = TestApp.Start();
			app.SignIn(1);
			// GetOAuthCredentials is passed as a delegate, not as a credentials value.
			var client = new ServiceClientFactory(app.AuthenticationManager.GetOAuthCredentials, "Tests/1.0").CreateAccountServicesClient();
			var groups = new CommunityGroupsManager(1, client, app.AuthenticationManager, app);

			// Names through group 150 are expected, and none for 151.
			Assert.True(StartAndWaitForGroups(groups, TimeSpan.FromSeconds(20)));
			Assert.Equal("Group 1", groups.GetNameForGroupId(1));
			Assert.Equal("Group 150", groups.GetNameForGroupId(150));
			Assert.Null(groups.GetNameForGroupId(151));
		}

		[Fact]
		public async Task GroupsManagerSkipsAfterLongInactivityAndReportsALostSignIn()
		{
			var app = TestApp.Start(isActive: false);
			app.SignIn(1);
			var client = new ServiceClientFactory(app.AuthenticationManager.GetOAuthCredentials, "Tests/1.0").CreateAccountServicesClient();
			var inactive = new CommunityGroupsManager(1, client, app.AuthenticationManager, app);
			// CommunityGroupsManager inherits the private m_deactivatedTime of
			// LimitedInactivityRepeatingJob, which is set here to six minutes ago. The field name
			// and the DateTime? type must match that field, or GetField returns null or SetValue
			// throws. The test then expects no GroupsUpdated within one second.
			typeof(LimitedInactivityRepeatingJob).GetField("m_deactivatedTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(inactive, (DateTime?) DateTime.UtcNow.AddMinutes(-6));
			Assert.False(StartAndWaitForGroups(inactive, TimeSpan.FromSeconds(1)));

			// With an unknown token, the awaited start is expected to lead to exactly one
			// reauthentication request.
			var unauthorizedClient = new ServiceClientFactory(() => new OAuthCredentials { AccessToken = "unknown" }, "Tests/1.0").CreateAccountServicesClient();
			await new CommunityGroupsManager(1, unauthorizedClient, app.AuthenticationManager, app).Start();
			TestApp.WaitUntil(() => app.Reauthentication.ReauthenticateCount == 1);
		}

		[Fact]
		public void AppRegistersItsServicesAndFollowsTheLifetime()
		{
			var app = TestApp.Start();
			Assert.Same(app, Mvx.Resolve<IApplicationLifecycle>());
			Assert.IsType<AuthenticatedUserDataConnectorProviderFactory>(Mvx.Resolve<UserDataConnectorProviderFactory>());
			Assert.Same(Mvx.Resolve<UserSettings>(), Mvx.Resolve<UserSettings>());
			Assert.True(app.IsActive);

			var events = new List<string>();
			// e.Value tells whether the activation starts a new session.
			app.ApplicationActivated += (sender, e) => events.Add("activated, new session " + e.Value);
			app.ApplicationDeactivated += (sender, e) => events.Add("deactivated");
			app.Lifetime.Deactivate();
			Assert.False(app.IsActive);
			app.Lifetime.Activate();
			app.Lifetime.Deactivate();
			// Sets AppModelBase's private m_deactivatedTime to two hours ago. The value must be a
			// DateTimeOffset? to match the field, or SetValue throws.
			typeof(AppModelBase).GetField("m_deactivatedTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, (DateTimeOffset?) DateTimeOffset.UtcNow.AddHours(-2));
			app.Lifetime.Activate();

			// Reactivating right after a deactivation keeps the session. Reactivating after the
			// faked two-hour gap starts a new one.
			Assert.Equal(new[] { "deactivated", "activated, new session False", "deactivated", "activated, new session True" }, events);
		}

		[Fact]
		public void SyncStartsAtSignInAndFollowsLifecycleAndConnectivity()
		{
			var app = TestApp.Start();
			var purposes = new List<SyncPurpose>();
			// purposes records each purpose passed to the callback, in order.
			var syncManager = new SyncManager(purposes.Add);
			var userEvents = new UserEventManager();
			// Sync stays disabled until someone signs in.
			new AppSyncManager(app, app.AuthenticationManager, app.Connectivity, () => syncManager, () => userEvents).SetupSyncManager();
			Assert.Equal(SyncManagerState.Disabled, syncManager.State);

			app.SignIn(1);
			Assert.Equal(SyncManagerState.Idle, syncManager.State);
			Assert.Equal(SyncManager.DefaultSyncDownloadInterval, syncManager.SyncDownloadInterval);
			Assert.Equal(SyncRestrictions.None, syncManager.Restrictions);

			// Deactivation clears the download interval and turns off background user-event
			// updates. Activation turns the updates back on.
			app.Lifetime.Deactivate();
			Assert.Null(syncManager.SyncDownloadInterval);
			Assert.False(userEvents.IsBackgroundUpdateEnabled);
			app.Lifetime.Activate();
			Assert.True(userEvents.IsBackgroundUpdateEnabled);
			// Losing connectivity also clears the interval.
			app.Connectivity.ConnectivityType = NetworkConnectivityType.None;
			Assert.Null(syncManager.SyncDownloadInterval);
			app.Connectivity.ConnectivityType = NetworkConnectivityType.Mobile;

			// The expected sequence is FirstSync, Deactivate, then SilentDownload twice.
			Assert.Equal(new[] { SyncPurpose.FirstSync, SyncPurpose.Deactivate, SyncPurpose.SilentDownload, SyncPurpose.SilentDownload }, purposes);
		}

		[Fact]
		public void ImpersonatorsDoNotUploadAndSyncErrorsAskForReauthentication()
		{
			var app = TestApp.Start();
			var purposes = new List<SyncPurpose>();
			// Each callback call dequeues the next error: a 401 wrapped in a SyncClientException,
			// then AuthenticationLost. A third call would throw InvalidOperationException from the
			// empty queue.
			var errors = new Queue<Exception>(new[]
			{
				new SyncClientException(SyncClientExceptionErrorKind.Other, null, new WebServiceException("denied") { ResponseStatusCode = HttpStatusCode.Unauthorized }),
				new SyncClientException(SyncClientExceptionErrorKind.AuthenticationLost),
			});
			var syncManager = new SyncManager(purpose =>
			{
				purposes.Add(purpose);
				throw errors.Dequeue();
			});
			new AppSyncManager(app, app.AuthenticationManager, app.Connectivity, () => syncManager, () => new UserEventManager()).SetupSyncManager();

			// An impersonated sign-in restricts sync to no uploads. The first failure brings a
			// FirstSyncRetry, and both errors ask for reauthentication.
			app.SignIn(1, impersonatorId: 9);
			Assert.Equal(SyncRestrictions.DisallowUpload, syncManager.Restrictions);
			Assert.Equal(new[] { SyncPurpose.FirstSync, SyncPurpose.FirstSyncRetry }, purposes);
			Assert.Equal(2, app.Reauthentication.ReauthenticateCount);
		}

		[Fact]
		public void EndpointsFollowTheKindAndApplicationInfoSuppliesItsConsumer()
		{
			TestApp.Start();
			Environment.SetEnvironmentVariable("SecureCatalogBaseUri", "http://catalog.test/v1");
			Environment.SetEnvironmentVariable("TestCatalogBaseUri", "http://catalog-test.test/");
			var applicationInfo = Mvx.Resolve<ApplicationInfo>();
			var kindProvider = new KindProvider();
			// The singleton stays registered after this test, so the finally block resets Kind to
			// "Secure" for whatever runs next.
			Mvx.RegisterSingleton<IServiceEndpointKindProvider>(kindProvider);
			try
			{
				var endpoints = new ServiceEndpointProvider();
				Assert.Equal("http://catalog.test/v1/books/1", endpoints.GetUri("CatalogBaseUri", "books/1").AbsoluteUri);
				// A relative path with a leading slash is rejected.
				Assert.Throws<ArgumentException>(() => endpoints.GetUri("CatalogBaseUri", "/books"));
				Assert.Equal("secure-consumer", applicationInfo.GetConsumerInfo().Token);

				kindProvider.Kind = "Test";
				// Kind "Test" switches to TestCatalogBaseUri and the test consumer.
				Assert.Equal("http://catalog-test.test/books", ServiceEndpointUtility.GetConfigurationUri("CatalogBaseUri", "books").AbsoluteUri);
				Assert.Equal("test-consumer", applicationInfo.GetConsumerInfo().Token);

				kindProvider.Kind = "Internal";
				// Kind "Internal" has no consumer.
				Assert.Throws<ArgumentOutOfRangeException>(() => applicationInfo.GetConsumerInfo());

				kindProvider.Kind = "Staging";
				// Kind "Staging" still gives the "Secure" prefix.
				Assert.Equal("Secure", ServiceEndpointUtility.GetPrefix());
			}
			finally
			{
				kindProvider.Kind = "Secure";
			}

			Assert.Equal("LorvinixTests/" + typeof(TestApplicationInfo).Assembly.GetName().Version, applicationInfo.UserAgent);
		}

		[Fact]
		public void StringResourcesSearchEachResourceManagerInTurn()
		{
			// The first manager answers "Title". "Ok" falls through to the second manager, and a
			// name that neither holds gives null.
			var resources = new StringResources(new DictionaryResourceManager("Title", "First"), new DictionaryResourceManager("Title", "Second", "Ok", "OK"));
			Assert.Equal("First", resources["Title"]);
			Assert.Equal("OK", resources["Ok"]);
			Assert.Null(resources["Missing"]);
		}

		/// <summary>
		/// Subscribes before Start so an early GroupsUpdated is not missed. It then blocks on Start
		/// and returns whether the event fired within the timeout.
		/// </summary>
		static bool StartAndWaitForGroups(CommunityGroupsManager groups, TimeSpan timeout)
		{
			using (var updated = new ManualResetEventSlim())
			{
				groups.GroupsUpdated += (sender, e) => updated.Set();
				groups.Start().Wait();
				return updated.Wait(timeout);
			}
		}

		sealed class KindProvider : IServiceEndpointKindProvider
		{
			public string Kind { get; set; } = "Secure";

			public string GetKind()
			{
				return Kind;
			}
		}

		sealed class DictionaryResourceManager : ResourceManager
		{
			/// <summary>
			/// Takes alternating names and values. A later duplicate name overwrites an earlier
			/// one, and an odd count throws IndexOutOfRangeException at i + 1.
			/// </summary>
			public DictionaryResourceManager(params string[] namesAndValues)
			{
				for (var i = 0; i < namesAndValues.Length; i += 2)
					m_strings[namesAndValues[i]] = namesAndValues[i + 1];
			}

			public override string GetString(string name)
			{
				return m_strings.TryGetValue(name, out var value) ? value : null;
			}

			readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
		}
	}
}
