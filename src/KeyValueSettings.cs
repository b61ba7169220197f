/*
 * Keeps string settings as name/value rows in a SQLite file named after the settings set. Each
 * read or write opens its own connector. A write replaces the row inside a transaction and then
 * raises ValueChanged with the key. Booleans are stored as the strings true and false. When the
 * file is opened, the factory calls back into CreateDatabase for a new file or ValidateDatabase to
 * upgrade an older schema.
 */
using System;
using System.Globalization;
using Sytato.Utility;
using Sytato.Utility.Data;
using Sytato.Utility.SQLite;

namespace Lorvinix.Mobile
{
	public class KeyValueSettings : IDisposable
	{
		public KeyValueSettings(IConnectorProviderFactory connectorProviderFactory, string name)
		{
			m_name = name;

			// Example: the name "UserSettings" gives the file UserSettings.db relative to the
			// factory's base path.
			m_database = connectorProviderFactory.GetProviderForPath(StringUtility.FormatInvariant("{0}.db", m_name),
				SQLiteUtility.CreateDefaultConnection,
				ValidateDatabase, CreateDatabase, SQLiteUtility.IsDatabaseCorrupt);
		}

		public event EventHandler<GenericEventArgs<string>> ValueChanged;
		/// <summary>
		/// Exposes adding and removing a ValueChanged handler as two delegates, for code that
		/// subscribes through an object.
		/// </summary>
		public readonly EventInfo<KeyValueSettings, EventHandler<GenericEventArgs<string>>> ValueChangedEventInfo = new EventInfo<KeyValueSettings, EventHandler<GenericEventArgs<string>>>((s, e) => s.ValueChanged += e, (s, e) => s.ValueChanged -= e);

		public string GetStringValue(string key, string defaultValue = null)
		{
			// A missing row and a stored null both come back as null, so both return defaultValue.
			using (var connector = m_database.CreateConnector())
			using (connector.OpenConnection())
				return connector.ExecuteScalar<string>("select value from Settings where Name = @Key;",
					"Key", key) ?? defaultValue;
		}

		public bool TryGetStringValue(string key, out string value)
		{
			using (var connector = m_database.CreateConnector())
			using (connector.OpenConnection())
			{
				value = connector.ExecuteScalar<string>("select value from Settings where Name = @Key;", "Key", key);
				// A row whose Value is null counts the same as no row, so the result is false.
				return (value != null);
			}
		}

		public void SetStringValue(string key, string value)
		{
			using (var connector = m_database.CreateConnector())
			using (connector.OpenConnection())
			{
				using (connector.BeginTransaction())
				{
					// The delete followed by the insert acts as an upsert, and the transaction
					// commits the pair together.
					connector.ExecuteNonQuery("delete from Settings where Name = @Key;", "Key", key);
					connector.ExecuteNonQuery("insert into Settings (Name, Value) values (@Key, @Value)", "Key", key, "Value", value);
					connector.CommitTransaction();
				}
			}

			// The event is raised after the connection is disposed, so handlers that read the key
			// see the committed value.
			RaiseValueChanged(key);
		}

		public bool GetBoolValue(string key, bool defaultValue = false)
		{
			// Any stored string other than exactly "true", including "True", reads as false.
			return GetStringValue(key, defaultValue ? "true" : "false") == "true";
		}

		public void SetBoolValue(string key, bool value)
		{
			SetStringValue(key, value ? "true" : "false");
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposableUtility.Dispose(ref m_database);
			}
		}

		protected void RaiseValueChanged(string key)
		{
			EventHandlerUtility.Raise(ValueChanged, this, key);
		}

		private void CreateDatabase(IConnector connector)
		{
			using (connector.OpenConnection())
			{
				connector.ExecuteNonQuery("create table Settings (Name text primary key, Value text)");
				connector.ExecuteNonQuery("create table Info (Version int not null); insert into Info (Version) values (@Version);",
					"Version", c_schemaVersion);
			}
		}

		private bool ValidateDatabase(IConnector connector)
		{
			return LocalFileDatabaseUtility.UpgradeDatabase(connector, c_schemaVersion,
				c => GetSchemaVersion(c),
				UpgradeDatabase);
		}

		/// <summary>
		/// Takes the version from the Info table. If that query fails or returns nothing, a table
		/// named after the settings set marks the v1 layout; otherwise the result is 0.
		/// </summary>
		private int GetSchemaVersion(IConnector connector)
		{
			int? schemaVersion = null;

			try
			{
				schemaVersion = connector.ExecuteScalar<int?>("select Version from Info");
			}
			catch (System.Data.Common.DbException)
			{
				// there's no Info table in schema v1
			}

			if (schemaVersion == null)
			{
				try
				{
					if (connector.ExecuteScalar<long?>("select 1 from sqlite_master WHERE type = 'table' and name = @Name",
						"Name", m_name) == 1)
						schemaVersion = 1;
				}
				catch (System.Data.Common.DbException)
				{
				}
			}

			return schemaVersion ?? 0;
		}

		private bool UpgradeDatabase(IConnector connector, int currentSchemaVersion)
		{
			// Only one upgrade so far
			if (currentSchemaVersion == 1)
			{
				var settingsName = m_name;
				// A v1 table called Settings (compared case-insensitively) would clash with the
				// new table, so it is first renamed and then copied from the temporary name.
				if (StringUtility.Compare(m_name, "Settings", true, CultureInfo.InvariantCulture) == 0)
				{
					connector.ExecuteNonQuery(StringUtility.FormatInvariant("alter table {0} rename to Settings_temp", m_name));
					settingsName = "Settings_temp";
				}

				connector.ExecuteNonQuery("create table Settings (Name text primary key, Value text)");
				connector.ExecuteNonQuery(StringUtility.FormatInvariant("insert into Settings select Name, Value from {0}", settingsName));
				connector.ExecuteNonQuery("create table Info (Version int not null); insert into Info (Version) values (@Version);",
					"Version", c_schemaVersion);

				return true;
			}

			// No other version is upgraded here, and false goes back to
			// LocalFileDatabaseUtility.UpgradeDatabase.
			return false;
		}

		private IConnectorProvider m_database;
		private readonly string m_name;
		private const int c_schemaVersion = 2;
	}
}
