/*
 * Makes sure a database file exists and passes validation before it hands out connectors to it. A
 * missing file is built under a temporary name by the createDatabase callback, moved into place
 * and then validated like an existing file. Every connector made afterwards opens that same path.
 */
namespace Lorvinix.Mobile.SQLite
{
	using System;
	using System.Data.Common;

	using IO;
	using Sytato.Utility.Logging;
	using Sytato.Utility.Data;

	/// <summary>
	/// Provides connections to an sqlite3 DB.
	/// </summary>
	public sealed class SQLiteConnectorProvider : IConnectorProvider
	{
		public SQLiteConnectorProvider(string path, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase)
		{
			m_path = path;

			if (File.Exists(m_path))
			{
				VerifyExistingDatabase(m_path, validateDatabase);
			}
			else
			{
				CreateDatabase(m_path, createDatabase, validateDatabase);
			}
		}

		public IConnector CreateConnector()
		{
			return new SQLiteConnector(m_path);
		}

		public void Dispose()
		{
		}

		private void CreateDatabase(string path, Action<IConnector> createDatabase, Func<IConnector, bool> validateDatabase)
		{
			// Building under a name such as "books.db.create" keeps a half-built file from ever
			// sitting at "books.db".
			var tempPath = path + ".create";

			if (!File.TryDelete(tempPath))
			{
				Log.Warn("Deleting file '{0}' failed.", tempPath);
			}

			Log.Info("Creating temporary database at {0}", tempPath);

			using (var tempConnector = new SQLiteConnector(tempPath))
			using (tempConnector.OpenConnection())
			{
				createDatabase(tempConnector);
			}

			Log.Info("Moving temp database to {0}", path);

			File.Move(tempPath, path);

			File.TryDelete(tempPath);
			// Also removes any rollback journal left beside the temporary file.
			File.TryDelete(tempPath + "-journal");

			VerifyExistingDatabase(path, validateDatabase);
		}

		private void VerifyExistingDatabase(string path, Func<IConnector, bool> validateDatabase)
		{
			using (var tempConnector = new SQLiteConnector(path))
			using (tempConnector.OpenConnection())
			{
				try
				{
					// A false result and a DbException both surface as InvalidOperationException,
					// with the DbException wrapped as the cause; a DatabaseVersionException is
					// logged and rethrown unchanged.
					if (!validateDatabase(tempConnector))
						throw new InvalidOperationException("Invalid database: " + path);
				}
				catch (DbException ex)
				{
					Log.Error("Error opening database at '{0}'.\n{1}", path, ex);
					throw new InvalidOperationException("Invalid database: " + path, ex);
				}
				catch (DatabaseVersionException ex)
				{
					Log.Error("Error opening database at '{0}'.\n{1}", path, ex);
					throw;
				}
			}
		}

		readonly string m_path;

		private static readonly Logger Log = LogManager.GetLogger(typeof(SQLiteConnectorProvider).Name);
	}
}
