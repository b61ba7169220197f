/*
 * Tests for the sign-in lifecycle, each starting with TestApp.Start(). A signed-in user is saved,
 * refreshed from account services and read back by a second manager built from the same app. Older
 * layouts of Users.db are upgraded when a manager loads them. Responses and exceptions are judged
 * for a lost sign-in, and each judged lost adds one to the app's reauthentication counter. Service
 * clients sign requests with the credentials their factory delegate returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using Lorvinix.AccountServices.V1.Client.Dtos.Users;
using Lorvinix.Mobile.Accounts;
using Sytato.Utility.Json.Web;
using Sytato.Utility.Net;

namespace Lorvinix.Mobile.Tests
{
	public sealed class AccountTests
	{
		[Fact]
		public void SignedInUserIsSavedUpdatedFromAccountServicesAndRestored()
		{
			var app = TestApp.Start();
			var manager = app.AuthenticationManager;
			var stateChanges = 0;
			// Event counters, checked after each sign-in step.
			manager.AuthenticationStateChanged += (sender, e) => stateChanges++;
			var userUpdates = 0;
			manager.UserUpdated += (sender, e) => userUpdates++;
			Assert.False(manager.IsSignedIn);

			// The first sign-in of user 1 returns true and raises one state change. It stores
			// exactly one account under the application name "LorvinixTests", and the manager
			// reports an impersonator.
			Assert.True(manager.SetSignedInUser(new UserDto { Id = 1, Email = "old@example.com" }, true, TestApp.Credentials(1, 9)));
			Assert.Equal(1, stateChanges);
			Assert.Equal(1, app.AccountStore.GetUserAccounts("LorvinixTests").Single().UserId);
			Assert.True(manager.IsImpersonator);
			var credentials = manager.GetOAuthCredentials();
			// The consumer pair comes from the app, and the access pair comes from
			// TestApp.Credentials(1, 9).
			Assert.Equal(new[] { "secure-consumer", "secure-secret", "token-1", "secret-1" }, new[] { credentials.ConsumerToken, credentials.ConsumerSecret, credentials.AccessToken, credentials.AccessSecret });

			// Raised at sign-in, then once more when the refresh from account services is in.
			TestApp.WaitUntil(() => userUpdates == 2);
			Assert.Equal("One", manager.User.Alias.Value);
			Assert.Equal("one@example.com", manager.User.Email.Value);
			// Signing in the user who is already signed in returns false, even with the second
			// argument now false.
			Assert.False(manager.SetSignedInUser(new UserDto { Id = 1, Email = "old@example.com" }, false, TestApp.Credentials(1, 9)));

			// A fresh manager reads the saved user back, keeping both the impersonator flag and
			// the refreshed alias.
			var restored = app.CreateAuthenticationManager();
			Assert.True(restored.IsSignedIn);
			Assert.True(restored.IsImpersonator);
			Assert.Equal("One", restored.User.Alias.Value);

			// A user signed in while the previous user's refresh runs keeps their own details.
			TestApp.RunOnUiThread(() =>
			{
				// The refresh for user 1 starts, and user 2 signs in from the same UI-thread
				// callback. The wait then demands alias "Two" and id 2, so a late result for user
				// 1 would fail the test.
				restored.RefreshUser();
				Assert.True(restored.SetSignedInUser(new UserDto { Id = 2, Email = "two@example.com" }, true, TestApp.Credentials(2)));
				TestApp.WaitUntil(() => restored.User.Alias != null && restored.User.Alias.Value == "Two");
				Assert.Equal(2, restored.User.Id);
			});
		}

		[Fact]
		public void UsersDatabaseUpgradesFromVersionsOneAndTwo()
		{
			var app = TestApp.Start();
			// The database file the manager opens, under the test root.
			var path = Path.Combine(TestApp.RootPath, "Users", "Users.db");

			// Deleting first lets the next statement build a version-one layout: a Users table
			// with no UserInfo column and no Info table.
			File.Delete(path);
			// A version-one row has only id and email, and both are expected to load.
			StorageTests.Execute("Users", "Users.db", "create table Users (UserId int, Email text not null, ImpersonatorId int, AccessToken text, AccessSecret text); insert into Users values (2, 'two@example.com', null, 'token-2', 'secret-2');");
			var fromVersionOne = app.CreateAuthenticationManager();
			Assert.Equal(2, fromVersionOne.User.Id);
			Assert.Equal("two@example.com", fromVersionOne.User.Email.Value);

			File.Delete(path);
			// The version-two layout adds a UserInfo JSON column and an Info table that holds 2.
			// The JSON carries an Extra member beside Id, Email and Alias, and ImpersonatorId 5
			// makes the manager report an impersonator.
			StorageTests.Execute("Users", "Users.db", "create table Users (UserId int, Email text not null, ImpersonatorId int, AccessToken text, AccessSecret text, UserInfo text); create table Info (Version int not null); insert into Info values (2);" +
				"insert into Users values (2, 'two@example.com', 5, 'token-2', 'secret-2', '{\"Id\":2,\"Email\":{\"Value\":\"two@example.com\"},\"Alias\":{\"Value\":\"Two\"},\"Extra\":1}');");
			var fromVersionTwo = app.CreateAuthenticationManager();
			Assert.Equal("Two", fromVersionTwo.User.Alias.Value);
			Assert.True(fromVersionTwo.IsImpersonator);

			// Version three made UserId the primary key.
			Assert.Throws<InvalidOperationException>(() => StorageTests.Execute("Users", "Users.db", "insert into Users values (2, 'copy@example.com', null, 'token-2', 'secret-2', null)"));
		}

		[Fact]
		public void LostSignInIsDetectedFromExceptionsAndResponses()
		{
			var app = TestApp.Start();
			// The lost-sign-in checks below count only while a user is signed in, as the next test
			// shows.
			app.SignIn(1);
			// An unknown access token makes GetUser come back unauthorized, as
			// ServiceClientsSignRequestsWithTheirCredentials asserts.
			var response = new ServiceClientFactory(() => new OAuthCredentials { AccessToken = "unknown" }, "Tests/1.0").CreateAccountServicesClient().GetUser(1);

			// The same response is checked three ways: typed, as the base WebServiceResponse, and
			// as its exception. Each check is false and each is counted, giving 3.
			Assert.False(response.ValidateAuthentication());
			Assert.False(((WebServiceResponse) response).ValidateAuthentication());
			Assert.False(response.CreateException().ValidateAuthentication());
			Assert.Equal(3, app.Reauthentication.ReauthenticateCount);
		}

		[Fact]
		public void OnlyUnauthorizedOrAClearedCookieOfASignedInUserCountsAsLost()
		{
			var app = TestApp.Start();
			// With nobody signed in, even a 401 passes validation.
			Assert.True(Response(HttpStatusCode.Unauthorized, null).ValidateAuthentication());

			app.SignIn(1);
			// While signed in, these all pass without a reauthentication request: a 403 without
			// WWW-Authenticate, a cookie that still has a value, and a null exception.
			Assert.True(Response(HttpStatusCode.Forbidden, null).ValidateAuthentication());
			Assert.True(Response(HttpStatusCode.OK, ".ASPXAUTH=abc; path=/").ValidateAuthentication());
			Assert.True(((WebServiceException) null).ValidateAuthentication());
			Assert.Equal(0, app.Reauthentication.ReauthenticateCount);

			// An emptied cookie value counts as lost.
			Assert.False(Response(HttpStatusCode.OK, ".ASPXAUTH=; path=/").ValidateAuthentication());
			// A 403 with an "OAuth" WWW-Authenticate header also counts as lost. With the emptied
			// cookie, that brings the count to 2.
			var forbidden = new LorvinixAuthenticationWebServiceResponse { StatusCode = HttpStatusCode.Forbidden, Headers = new WebHeaderCollection { { "WWW-Authenticate", "OAuth" } } };
			Assert.False(forbidden.ValidateAuthentication());
			Assert.Equal(2, app.Reauthentication.ReauthenticateCount);
		}

		[Fact]
		public void ServiceClientsSignRequestsWithTheirCredentials()
		{
			var app = TestApp.Start();
			// Credentials token-1/secret-1 can read user 1.
			var client = new ServiceClientFactory(() => new OAuthCredentials { ConsumerToken = "c", ConsumerSecret = "s", AccessToken = "token-1", AccessSecret = "secret-1" }, "Tests/1.0").CreateAccountServicesClient();
			Assert.Equal("One", client.GetUser(1).OK.Alias.Value);

			// An unknown token yields Unauthorized with a WWW-Authenticate value and no OK body.
			var unauthorized = new ServiceClientFactory(() => new OAuthCredentials { AccessToken = "unknown" }, "Tests/1.0").CreateAccountServicesClient().GetUser(1);
			Assert.True(unauthorized.Unauthorized);
			Assert.NotNull(unauthorized.WwwAuthenticate);
			Assert.Null(unauthorized.OK);

			// The settings' client signs as whoever the registered manager has signed in.
			var settings = new AuthenticationManagerSettings();
			// No user is signed in in this test yet, so the settings' client is refused.
			Assert.True(settings.CreateAccountServicesClient().GetUser(2).Unauthorized);
			app.SignIn(2);
			Assert.Equal("Two", settings.CreateAccountServicesClient().GetUser(2).OK.Alias.Value);
		}

		/// <summary>
		/// Builds a bare response, adding a Set-Cookie header only when setCookie is not null.
		/// </summary>
		static WebServiceResponse Response(HttpStatusCode statusCode, string setCookie)
		{
			var headers = new WebHeaderCollection();
			if (setCookie != null)
				headers.Add("Set-Cookie", setCookie);
			return new WebServiceResponse { StatusCode = statusCode, Headers = headers };
		}
	}
}
