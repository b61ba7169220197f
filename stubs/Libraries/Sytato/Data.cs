/*
 * Replaces the Sytato.Utility.Data library: the connector interfaces that src implements and
 * calls, and the schema upgrade loop for local database files.
 */
using System;
using System.Data;
using System.Globalization;

namespace Sytato.Utility.Data
{
	public interface IConnector : IDisposable
	{
		IDbConnection Connection { get; }
		IDbTransaction Transaction { get; }
		Scope OpenConnection();
		Scope BeginTransaction();
		void CommitTransaction();
		int ExecuteNonQuery(string text, params object[] parameterNamesAndValues);
		IDataReader ExecuteReader(string text, params object[] parameterNamesAndValues);
		T ExecuteScalar<T>(string text, params object[] parameterNamesAndValues);
	}

	public interface IConnectorProvider : IDisposable
	{
		IConnector CreateConnector();
	}

	public interface IConnectorProviderFactory
	{
		string BasePath { get; }
		IConnectorProvider GetProviderForPath(string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt);
	}

	/// <summary>
	/// What a platform needs to open a local database file.
	/// </summary>
	public sealed class LocalFileDatabaseSettings
	{
		public LocalFileDatabaseSettings(Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
		{
			ValidateDatabase = validateDatabase;
			CreateDatabase = createDatabase;
		}

		public Func<IConnector, bool> ValidateDatabase { get; }
		public Action<IConnector> CreateDatabase { get; }
	}

	/// <summary>
	/// Thrown when a database can't be brought to the schema version that the code expects.
	/// </summary>
	public sealed class DatabaseVersionException : Exception
	{
		public DatabaseVersionException(string message)
			: base(message)
		{
		}
	}

	public static class LocalFileDatabaseUtility
	{
		/// <summary>
		/// Runs upgrade steps until the database reaches the current schema version.
		/// </summary>
		public static bool UpgradeDatabase(IConnector connector, int currentVersion, Func<IConnector, int> getVersion, Func<IConnector, int, bool> upgrade)
		{
			var version = getVersion(connector);
			while (version < currentVersion)
			{
				if (!upgrade(connector, version))
					throw new DatabaseVersionException("Can't upgrade the database from version " + version + " to " + currentVersion + ".");
				version = getVersion(connector);
			}

			if (version > currentVersion)
				throw new DatabaseVersionException("The database version " + version + " is newer than " + currentVersion + ".");
			return true;
		}
	}

	public static class DataReaderUtility
	{
		/// <summary>
		/// Gets the column's value as T, or default(T) for a null column.
		/// </summary>
		public static T GetValue<T>(this IDataReader reader, int index)
		{
			if (reader.IsDBNull(index))
				return default(T);
			var value = reader.GetValue(index);
			if (value is T)
				return (T) value;
			return (T) Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
		}
	}
}
