/*
 * A separate DataConnectorProviderFactory subtype that declares no members of its own.
 */
namespace Lorvinix.Mobile
{
	public abstract class UserDataConnectorProviderFactory : DataConnectorProviderFactory
	{
	}
}
