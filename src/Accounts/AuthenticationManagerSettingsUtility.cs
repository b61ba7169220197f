/*
 * Extension methods that build web-service clients from AuthenticationManagerSettings. Each client
 * gets default JSON and request settings and a base URI read from configuration. The account
 * services client is built from configuration values alone. The OAuth client also takes the
 * consumer token and secret from the settings. A new client is returned on every call.
 */
namespace Lorvinix.Mobile.Accounts
{
	using Sytato.Utility;
	using Lorvinix.AccountServices.OAuth.Client.Client;
	using Lorvinix.AccountServices.V1.Client;

	public static class AuthenticationManagerSettingsUtility
	{
		public static AccountServicesClient CreateAccountServicesClient(this AuthenticationManagerSettings settings)
		{
			var uri = ServiceEndpointUtility.GetConfigurationUri("AccountServicesBaseUri");

			var accountServicesClientSettings = new AccountServicesClientSettings()
			{
				JsonInputSettings = WebServiceRequestSettingsUtility.GetDefaultJsonInputSettings(),
				RequestSettings = WebServiceRequestSettingsUtility.GetDefaultRequestSettings(),
			};

			return new AccountServicesClient(uri, accountServicesClientSettings, "AccountServiceClient/2.0");
		}

		public static OAuthClient CreateOAuthClient(this AuthenticationManagerSettings settings)
		{
			var oauthSettings = new OAuthClientSettings
			{
				JsonInputSettings = WebServiceRequestSettingsUtility.GetDefaultJsonInputSettings(),
				RequestSettings = WebServiceRequestSettingsUtility.GetDefaultRequestSettings(),
			};

			var uri = ServiceEndpointUtility.GetConfigurationUri("AuthServicesBaseUri");
			return new OAuthClient(oauthSettings, uri, settings.ConsumerToken, settings.ConsumerSecret);
		}
	}
}
