/*
 * Replaces the Sytato.Utility.SQLite library: a default connection to a database file and a
 * corruption check, through Microsoft.Data.Sqlite.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace Sytato.Utility.SQLite
{
	public static class SQLiteUtility
	{
		public static IDbConnection CreateDefaultConnection(string path)
		{
			return new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
		}

		/// <summary>
		/// True if sqlite's quick check of the file reports anything but "ok".
		/// </summary>
		public static bool IsDatabaseCorrupt(string path)
		{
			try
			{
				using (var connection = CreateDefaultConnection(path))
				using (var command = connection.CreateCommand())
				{
					connection.Open();
					command.CommandText = "pragma quick_check";
					return (command.ExecuteScalar() as string) != "ok";
				}
			}
			catch (SqliteException)
			{
				return true;
			}
		}
	}
}
