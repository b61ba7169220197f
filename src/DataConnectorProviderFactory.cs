/*
 * Base for factories that create their real IConnectorProviderFactory through a Lazy over the
 * subclass's CreateConnectorProviderFactory. GetProviderForPath forwards to the overridable core.
 * If that fails with a database version error, it renames the database file aside and retries
 * once, so that a fresh database can be created.
 */
using System;
using System.Data;
using System.IO;
using Sytato.Utility;
using Sytato.Utility.Data;
using Sytato.Utility.Logging;

namespace Lorvinix.Mobile
{
	public abstract class DataConnectorProviderFactory : IConnectorProviderFactory
	{
		public virtual string BasePath
		{
			get { return m_connectorProviderFactory.Value.BasePath; }
		}

		public IConnectorProvider GetProviderForPath(string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
		{
			var aborted = false;
			while (true)
			{
				try
				{
					return GetProviderForPathCore(relativePath, createConnection, validateDatabase, createDatabase, isDatabaseCorrupt);
				}
				catch (DatabaseVersionException x)
				{
					// A second version failure is rethrown, so each call moves at most one file.
					if (aborted)
						throw;

					Log.Error("Failed to upgrade database. Moving it.\n{0}", x);
					aborted = true;
					var path = Path.Combine(BasePath, relativePath);
					// The colons in the UTC ISO 8601 timestamp become underscores, which keeps the
					// new file name valid.
					var newname = path + "-" + DateTimeUtility.ToIso8601(DateTime.UtcNow).Replace(':', '_') + ".notupgraded";
					IO.File.Move(path, newname);
				}
			}
		}

		protected DataConnectorProviderFactory()
		{
			// Lazy keeps the virtual call out of the constructor, so the subclass constructor has
			// finished before the inner factory is built.
			m_connectorProviderFactory = new Lazy<IConnectorProviderFactory>(CreateConnectorProviderFactory);
		}

		protected virtual IConnectorProvider GetProviderForPathCore(string relativePath, Func<string, IDbConnection> createConnection, Func<IConnector, bool> validateDatabase, Action<IConnector> createDatabase, Func<string, bool> isDatabaseCorrupt)
		{
			return m_connectorProviderFactory.Value.GetProviderForPath(relativePath, createConnection, validateDatabase, createDatabase, isDatabaseCorrupt);
		}

		protected abstract IConnectorProviderFactory CreateConnectorProviderFactory();

		private static readonly Logger Log = LogManager.GetLogger(typeof(DataConnectorProviderFactory).Name);
		private readonly Lazy<IConnectorProviderFactory> m_connectorProviderFactory;
	}
}
