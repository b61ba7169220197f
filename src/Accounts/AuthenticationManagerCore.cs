/*
 * Owns the local SQLite database file Users.db, with an Info table holding the schema version and
 * a Users table holding one row per stored user. The provider is given callbacks that create the
 * current schema or validate and upgrade an existing one. LoadSavedUser rebuilds the saved
 * credentials and user from the first row that has both a token and a secret. CreateConnector
 * hands out connectors for the manager's own writes.
 */
namespace Lorvinix.Mobile.Accounts
{
	using System;
	using System.Data;
	using Sytato.Utility.Data;
	using Sytato.Utility.Json;
	using Sytato.Utility.Logging;
	using Lorvinix.AccountServices.OAuth.Client.Dtos;
	using Lorvinix.AccountServices.V1.Client.Dtos.Users;
	using Lorvinix.Mobile.SQLite;

	public sealed class AuthenticationManagerCore : IDisposable
	{
		/// <summary>
		/// Written into Info by CreateDatabase and targeted by the upgrade path; version 1 is a
		/// schema without Info or UserInfo.
		/// </summary>
		private const int CurrentDatabaseSchemaVersion = 3;

		private IConnectorProvider m_database;

		public AuthenticationManagerCore()
		{
			var factory = SQLiteConnectorProviderFactory.CreateLocalStorageDatabaseFactory("Users");
			m_database = factory.GetProviderForPath("Users.db", null,
				connector => this.ValidateDatabase(connector),
				connector => this.CreateDatabase(connector),
				null);
		}

		public SavedUser LoadSavedUser()
		{
			SavedUser savedUser = null;

			using (IConnector connector = m_database.CreateConnector())
			using (connector.OpenConnection())
			using (IDataReader reader = connector.ExecuteReader("select UserId, Email, ImpersonatorId, AccessToken, AccessSecret, UserInfo from Users where AccessToken is not null and AccessSecret is not null"))
			{
				if (reader.Read())
				{
					int userId = reader.GetInt32(0);
					savedUser = new SavedUser
					{
						UserAccessCredentials = new UserAccessCredentialsDto
						{
							UserId = userId,
							ImpersonatorId = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2),
							AccessCredentials = new CredentialsDto
							{
								Token = reader.GetValue<string>(3),
								Secret = reader.GetValue<string>(4),
							},
						},
					};

					string jsonUserInfo = reader.GetValue<string>(5);
					if (jsonUserInfo != null)
					{
						try
						{
							// Extra JSON properties are ignored, so fields the stored JSON has but
							// UserDto lacks do not fail the load.
							savedUser.User = jsonUserInfo.FromJson<UserDto>(new JsonInputSettings
							{
								IgnoresExtraProperties = true,
							});
						}
						catch (Newtonsoft.Json.JsonException ex)
						{
							// Invalid JSON is treated like missing JSON: the stub user below is
							// built instead.
							Log.Warn("Invalid UserInfo: {0}", ex);
						}
					}

					if (savedUser.User != null)
					{
						Log.Debug("LoadSavedUser, loaded");
						savedUser.LoadedUserDto = true;
					}
					else
					{
						Log.Debug("LoadSavedUser, couldn't load");
						// The stub carries only the id and the Email column, and LoadedUserDto
						// stays false, which makes AuthenticationManager refetch the user.
						savedUser.User = new UserDto
						{
							Id = userId,
							Email = reader.GetString(1),
						};
					}
				} 
			}

			return savedUser;
		}

		public IConnector CreateConnector()
		{
			return m_database.CreateConnector();
		}

		public void Dispose()
		{
			Sytato.Utility.DisposableUtility.Dispose(ref m_database);
			GC.SuppressFinalize(this);
		}

		private void CreateDatabase(IConnector connector)
		{
			// A new database starts at CurrentDatabaseSchemaVersion, so it needs no upgrade steps.
			connector.ExecuteNonQuery(
@"
create table Info (
	Version int not null
);

create table Users (
	UserId int primary key,
	Email text not null,
	ImpersonatorId int,
	AccessToken text,
	AccessSecret text,
	UserInfo text
);

insert into Info (Version) values (@Version);
",
"Version", CurrentDatabaseSchemaVersion);
		}

		private bool ValidateDatabase(IConnector connector)
		{
			return LocalFileDatabaseUtility.UpgradeDatabase(connector, CurrentDatabaseSchemaVersion, this.GetSchemaVersion, this.UpgradeDatabase);
		}

		private int GetSchemaVersion(IConnector connector)
		{
			int? schemaVersion = null;

			try
			{
				// A failing query, such as one against a missing Info table, is swallowed and the
				// version is left null.
				schemaVersion = connector.ExecuteScalar<int?>("select Version from Info;");
			}
			catch (System.Data.Common.DbException)
			{
			}

			if (schemaVersion == null)
			{
				try
				{
					// if reading the users table doesn't work, the database must be new/empty
					connector.ExecuteNonQuery("select count(*) from Users");
					// Users without Info means the version-1 schema. If neither table is readable,
					// the method returns 0.
					schemaVersion = 1;
				}
				catch (System.Data.Common.DbException)
				{
				}
			}

			return schemaVersion.GetValueOrDefault();
		}

		/// <summary>
		/// Performs one step per call and returns false for any version it has no step for,
		/// including 0. Version 1 gains the UserInfo column and an Info table recording 2. Version
		/// 2 has its Users table recreated with the current definition inside a transaction,
		/// copying every row through a temporary backup, then Info is set to 3.
		/// </summary>
		private bool UpgradeDatabase(IConnector connector, int currentSchemaVersion)
		{
			if (currentSchemaVersion == 1)
			{
				connector.ExecuteNonQuery("alter table Users add column UserInfo text");
				connector.ExecuteNonQuery("create table Info (\n\tVersion int not null\n);\ninsert into Info (Version) values (@Version);", "Version", 2);

				return true;
			}

			if (currentSchemaVersion == 2)
			{
				connector.ExecuteNonQuery(@"
begin transaction;
create temporary table Users_backup(UserId int, Email text not null, ImpersonatorId int, AccessToken text, AccessSecret text, UserInfo text);
insert into Users_backup select UserId, Email, ImpersonatorId, AccessToken, AccessSecret, UserInfo from Users;
drop table Users;

create table Users (
	UserId int primary key,
	Email text not null,
	ImpersonatorId int,
	AccessToken text,
	AccessSecret text,
	UserInfo text
);

insert into Users select UserId, Email, ImpersonatorId, AccessToken, AccessSecret, UserInfo from Users_backup;
drop table Users_backup;
commit;
");
				connector.ExecuteNonQuery("update Info set Version = @Version", "Version", CurrentDatabaseSchemaVersion);

				return true;
			}

			return false;
		}

		public class SavedUser
		{
			public UserAccessCredentialsDto UserAccessCredentials { get; set; }

			public UserDto User { get; set; }

			/// <summary>
			/// True only when User was deserialized from stored UserInfo rather than built as a
			/// stub.
			/// </summary>
			public bool LoadedUserDto { get; set; }
		}

		private static readonly Logger Log = LogManager.GetLogger("AuthenticationManagerCore");
	}
}
