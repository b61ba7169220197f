/*
 * Tests of local database storage, each starting from a fresh TestApp whose Users folder is empty.
 * They check where storage factories put database files, that a file which cannot be upgraded is
 * renamed aside and replaced by an empty one, how settings keep strings and bools, that
 * version-one settings tables upgrade under either table name, and how signing in carries
 * signed-out data into the user's folder. Execute prepares a case by running raw SQL against a
 * database file before the code under test opens it.
 */
using System;
using System.IO;
using MvvmCross.Platform;
using Xunit;
using Lorvinix.Mobile.SQLite;
using Lorvinix.Mobile.Sync;
using Lorvinix.Sync.Client;
using Lorvinix.UserEvents.Manager;

namespace Lorvinix.Mobile.Tests
{
	public sealed class StorageTests
	{
		[Fact]
		public void LocalStorageFactoriesPlaceFilesAndMoveAsideADatabaseThatFailsToUpgrade()
		{
			TestApp.Start();
			// The factory is rooted at Users under the data root, and WithSubpath adds Local below
			// it.
			var factory = ConnectorProviderFactory.CreateLocalStorageDatabaseFactory("Users").WithSubpath("Local");
			Assert.Equal(Path.Combine(TestApp.RootPath, "Users", "Local"), factory.BasePath);
			// Opening and disposing a KeyValueSettings is enough to create Prefs.db in the
			// factory's folder.
			new KeyValueSettings(factory, "Prefs").Dispose();
			Assert.True(File.Exists(Path.Combine(TestApp.RootPath, "Users", "Local", "Prefs.db")));

			var userData = Mvx.Resolve<UserDataConnectorProviderFactory>();
			using (var settings = new KeyValueSettings(userData, "Newer"))
				settings.SetStringValue("Key", "old");
			// With Version set to 99, the next open cannot upgrade the file. It renames the file
			// to a name matching Newer.db-*.notupgraded and starts an empty database, so the
			// stored Key is gone.
			Execute(Path.Combine("Users", "0"), "Newer.db", "update Info set Version = 99");

			using (var settings = new KeyValueSettings(userData, "Newer"))
				Assert.Null(settings.GetStringValue("Key"));
			Assert.Single(Directory.GetFiles(userData.BasePath, "Newer.db-*.notupgraded"));
		}

		[Fact]
		public void SettingsKeepStringAndBoolValuesWithDefaults()
		{
			TestApp.Start();
			var settings = Mvx.Resolve<UserSettings>();
			string changedKey = null;
			// e.Value carries the changed key's name, so after the two sets below changedKey is
			// "Name".
			settings.ValueChanged += (sender, e) => changedKey = e.Value;

			Assert.Equal("none", settings.GetStringValue("Name", "none"));
			// A default passed to GetStringValue is only returned, never stored, so the key is
			// still absent here.
			Assert.False(settings.TryGetStringValue("Name", out _));
			settings.SetStringValue("Name", "a");
			settings.SetStringValue("Name", "b");
			Assert.Equal("Name", changedKey);
			Assert.True(settings.TryGetStringValue("Name", out var value));
			Assert.Equal("b", value);

			Assert.True(settings.GetBoolValue("Flag", true));
			settings.SetBoolValue("Flag", false);
			Assert.False(settings.GetBoolValue("Flag", true));
		}

		[Fact]
		public void SettingsUpgradeFromVersionOneWhateverTheTableIsNamed()
		{
			TestApp.Start();
			// Both files hold a bare version-one table with no Info table: one named UserSettings,
			// the other Settings. Each must still be read after its upgrade.
			Execute(Path.Combine("Users", "0"), "UserSettings.db", "create table UserSettings (Name text primary key, Value text); insert into UserSettings values ('Theme', 'dark');");
			Execute(Path.Combine("Users", "0"), "Settings.db", "create table Settings (Name text primary key, Value text); insert into Settings values ('Theme', 'light');");

			var factory = Mvx.Resolve<UserDataConnectorProviderFactory>();
			Assert.Equal("dark", Mvx.Resolve<UserSettings>().GetStringValue("Theme"));
			using (var settings = new KeyValueSettings(factory, "Settings"))
				Assert.Equal("light", settings.GetStringValue("Theme"));
		}

		[Fact]
		public void SignInMovesSignedOutDataToTheUsersFolderAndRefusesASwitch()
		{
			var app = TestApp.Start();
			var factory = Mvx.Resolve<UserDataConnectorProviderFactory>();
			var settings = Mvx.Resolve<UserSettings>();
			settings.SetStringValue("Draft", "kept");
			// While signed out, user data lives in Users/0.
			Assert.Equal(Path.Combine(TestApp.RootPath, "Users", "0"), factory.BasePath);

			// Signing in as user 1 moves UserSettings.db to Users/1, and the same UserSettings
			// instance goes on reading the moved value.
			app.SignIn(1);
			Assert.Equal(Path.Combine(TestApp.RootPath, "Users", "1"), factory.BasePath);
			Assert.True(File.Exists(Path.Combine(TestApp.RootPath, "Users", "1", "UserSettings.db")));
			Assert.False(File.Exists(Path.Combine(TestApp.RootPath, "Users", "0", "UserSettings.db")));
			Assert.Equal("kept", settings.GetStringValue("Draft"));

			// While user 1 is signed in, signing in as another user throws.
			Assert.Throws<InvalidOperationException>(() => app.SignIn(2));

			// A database that a sign-in handler opens ahead of the factory's own handler moves too.
			app = TestApp.Start();
			// The SyncManager built here opens and disposes Library.db through the user data
			// factory, so that file exists before the factory moves the signed-out data.
			new AppSyncManager(app, app.AuthenticationManager, app.Connectivity, () => new SyncManager(purpose => new KeyValueSettings(Mvx.Resolve<UserDataConnectorProviderFactory>(), "Library").Dispose()), () => new UserEventManager()).SetupSyncManager();
			Mvx.Resolve<UserSettings>().SetStringValue("Draft", "kept");
			app.SignIn(1);
			Assert.Equal("kept", Mvx.Resolve<UserSettings>().GetStringValue("Draft"));
			Assert.True(File.Exists(Path.Combine(TestApp.RootPath, "Users", "1", "Library.db")));
		}

		[Fact]
		public void SignInLeavesAnExistingUserFolderAsItIs()
		{
			var app = TestApp.Start();
			// Users/1 already holds a version-2 UserSettings.db with Draft set to "theirs".
			Execute(Path.Combine("Users", "1"), "UserSettings.db", "create table Settings (Name text primary key, Value text); insert into Settings values ('Draft', 'theirs'); create table Info (Version int not null); insert into Info values (2);");
			var settings = Mvx.Resolve<UserSettings>();
			settings.SetStringValue("Draft", "mine");

			// Because user 1's file exists, sign-in keeps it and leaves the signed-out file in
			// Users/0 without merging the two.
			app.SignIn(1);
			Assert.Equal("theirs", settings.GetStringValue("Draft"));
			Assert.True(File.Exists(Path.Combine(TestApp.RootPath, "Users", "0", "UserSettings.db")));
		}

		// Runs the SQL on the file, which is created empty when it is missing.
		internal static void Execute(string folder, string fileName, string sql)
		{
			// The folder is relative to the platform data root. The SQL runs through the first
			// delegate, and the provider is disposed at once, so the file is closed before a test
			// opens it again.
			SQLiteConnectorProviderFactory.CreateLocalStorageDatabaseFactory(folder)
				.GetProviderForPath(fileName, null, connector => connector.ExecuteNonQuery(sql) >= 0, connector => { }, null)
				.Dispose();
		}
	}
}
