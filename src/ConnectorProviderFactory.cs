/*
 * Builds database connector providers under the platform's application-support directory.
 * CreateLocalStorageDatabaseFactory captures a relative folder in a closure. That closure joins
 * the support path, the folder and each requested subpath, then asks PlatformServices for a local
 * file database that uses the caller's callbacks. GetProviderForPath times and logs that call.
 */
using System;
using System.Data;
using System.IO;
using Sytato.Utility;
using Sytato.Utility.Data;
using Sytato.Utility.Logging;

namespace Lorvinix.Mobile
{
	public sealed class ConnectorProviderFactory : IConnectorProviderFactory
	{
		public static string ApplicationSupportPath
		{
			get { return PlatformServices.Instance.ApplicationSupportPath; }
		}

		public static ConnectorProviderFactory CreateLocalStorageDatabaseFactory(string relativePath)
		{
			if (relativePath == null)
				throw new ArgumentNullException("relativePath");

			// Example: support path /data, relativePath "db" and subpath "a.db" give
			// /data/db/a.db. ApplicationSupportPath is read again on each request rather than
			// stored.
			return new ConnectorProviderFactory((subpath, createConnection, validateDb, createDb, isDbCorrupt) => PlatformServices.Instance.CreateLocalFileDatabase(Path.Combine(ApplicationSupportPath, relativePath, subpath), new LocalFileDatabaseSettings(createConnection, validateDb, createDb, isDbCorrupt)), relativePath);
		}

		public IConnectorProvider GetProviderForPath(string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
		{
			using (LogUtility.TimedDebug(Log, "GetProviderForPath: {0}", relativePath))
				return m_fnCreateProvider(relativePath, createConnection, validateDatabase, createDatabase, isDatabaseCorrupt);
		}

		public string BasePath
		{
			get { return m_basePath; }
		}

		private ConnectorProviderFactory(Func<string, Func<string, IDbConnection>, Func<IConnector, bool>, Action<IConnector>, Func<string, bool>, IConnectorProvider> fnCreateProvider, string relativePath)
		{
			m_fnCreateProvider = fnCreateProvider;
			// BasePath is fixed here, while the closure rereads the support path each time it
			// runs.
			m_basePath = Path.Combine(ApplicationSupportPath, relativePath);
		}

		private static readonly Logger Log = LogManager.GetLogger(typeof(ConnectorProviderFactory).Name);
		private readonly Func<string, Func<string, IDbConnection>, Func<IConnector, bool>, Action<IConnector>, Func<string, bool>, IConnectorProvider> m_fnCreateProvider;
		private readonly string m_basePath;
	}
}
