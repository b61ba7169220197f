/*
 * Adds an extension that nests every database path a factory hands out under one extra folder.
 */
using Sytato.Utility.Data;

namespace Lorvinix.Mobile
{
	public static class ConnectorProviderFactoryUtility
	{
		public static IConnectorProviderFactory WithSubpath(this IConnectorProviderFactory factory, string path)
		{
			return new SubpathConnectorProviderFactory(factory, path);
		}
	}
}
