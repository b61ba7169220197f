/*
 * Key/value settings stored in UserSettings.db, obtained through the supplied factory.
 */
using Sytato.Utility.Data;

namespace Lorvinix.Mobile
{
	public sealed class UserSettings : KeyValueSettings
	{
		public UserSettings(IConnectorProviderFactory connectorProviderFactory) : base(connectorProviderFactory, "UserSettings")
		{
		}
	}
}
