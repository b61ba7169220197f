/*
 * Hands out SQLiteConnectorProvider instances for paths relative to one base folder, and the
 * public creator roots that folder in the platform's application support path. Each
 * GetProviderForPath call builds a new provider, which validates or creates its file at once.
 */
namespace Lorvinix.Mobile.SQLite
{
	using System;
	using System.Data;
	using System.IO;
	using IO;
	using Sytato.Utility.Data;

	/// <summary>
	/// Creates <see cref="SQLiteConnectorProvider"/> instances using the specified file path.
	/// </summary>
	public sealed class SQLiteConnectorProviderFactory : IConnectorProviderFactory
	{
		public static SQLiteConnectorProviderFactory CreateLocalStorageDatabaseFactory(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			// For example, "Users" resolves to the Users folder under the application support
			// path.
			return new SQLiteConnectorProviderFactory(System.IO.Path.Combine(PlatformServices.Instance.ApplicationSupportPath, path));
		}

		public string BasePath
		{
			get { return m_basePath; }
		}

		public IConnectorProvider GetProviderForPath(string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
		{
			return new SQLiteConnectorProvider(System.IO.Path.Combine(m_basePath, relativePath), validateDatabase, createDatabase);
		}

		private SQLiteConnectorProviderFactory(string basePath)
		{
			m_basePath = basePath;
		}

		readonly string m_basePath;
	}
}
