/*
 * Puts a fixed relative folder in front of every requested database path, then passes the path and
 * all callbacks unchanged to the wrapped factory. BasePath is recomputed on each read from the
 * inner factory's current BasePath.
 */
using System;
using System.Data;
using System.IO;
using Sytato.Utility.Data;

namespace Lorvinix.Mobile
{
	internal class SubpathConnectorProviderFactory : IConnectorProviderFactory
	{
		public SubpathConnectorProviderFactory(IConnectorProviderFactory factory, string relativePath)
		{
			m_factory = factory;
			m_relativePath = relativePath;
		}

		public string BasePath
		{
			get { return Path.Combine(m_factory.BasePath, m_relativePath); }
		}

		public IConnectorProvider GetProviderForPath(string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
		{
			// Example: subpath "user" and request "app.db" reach the inner factory as
			// "user/app.db".
			return m_factory.GetProviderForPath(Path.Combine(m_relativePath, relativePath), createConnection, validateDatabase, createDatabase, isDatabaseCorrupt);
		}

		private readonly IConnectorProviderFactory m_factory;
		private readonly string m_relativePath;
	}
}
