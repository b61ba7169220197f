/*
 * Builds AccountServices clients whose requests are signed with OAuth credentials from a supplied
 * delegate. CreateAccountServicesClient copies the delegate's current credentials into the client
 * settings and also installs AuthorizationHeaderCreator. That method calls the delegate again for
 * each request, so every header uses whatever credentials the delegate returns at that moment.
 * When the delegate returns null, the settings hold null tokens and no authorization header is
 * produced.
 */
using System;
using Sytato.Utility.Json;
using Sytato.Utility.Net;
using Sytato.Utility.OAuth;
using Lorvinix.AccountServices.OAuth.Client;
using Lorvinix.AccountServices.V1.Client;
using Lorvinix.Mobile;

namespace Lorvinix.Mobile.Accounts
{
    public sealed class ServiceClientFactory
    {
        /// <summary>
        /// The storefront defaults to "lorvinix" and is copied unchanged into each client's
        /// settings.
        /// </summary>
        public ServiceClientFactory(Func<OAuthCredentials> oauthContextProvider, string userAgent, string storefront = "lorvinix")
        {
            m_oauthCredentialsProvider = oauthContextProvider;
            m_userAgent = userAgent;
            m_storefront = storefront;
        }

        /// <summary>
        /// Read from configuration on every access rather than cached.
        /// </summary>
        public Uri AccountServicesBaseUri
        {
            get { return ServiceEndpointUtility.GetConfigurationUri("AccountServicesBaseUri"); }
        }

        public AccountServicesClient CreateAccountServicesClient()
        {
            var oauthInfo = m_oauthCredentialsProvider();
            var accountServicesClientSettings = new AccountServicesClientSettings
            {
                JsonInputSettings = new JsonInputSettings { IgnoresExtraProperties = true },
                RequestSettings = new WebServiceRequestSettings { AuthorizationHeaderCreator = AuthorizationHeaderCreator, UserAgent = m_userAgent },
                ConsumerToken = oauthInfo?.ConsumerToken,
                ConsumerSecret = oauthInfo?.ConsumerSecret,
                AccessToken = oauthInfo?.AccessToken,
                AccessSecret = oauthInfo?.AccessSecret,
                Storefront = m_storefront,
            };

            return new AccountServicesClient(AccountServicesBaseUri, accountServicesClientSettings, "AccountServiceClient/2.0");
        }

        /// <summary>
        /// Builds an HMAC-SHA1 header from the request URI and method plus all four credential
        /// strings.
        /// </summary>
        private string AuthorizationHeaderCreator(WebServiceRequestInfo request)
        {
            var oauthInfo = m_oauthCredentialsProvider();
            if (oauthInfo != null)
                return OAuthUtility.CreateHmacSha1AuthorizationHeaderValue(request.Uri, request.Method, oauthInfo.ConsumerToken, oauthInfo.ConsumerSecret, oauthInfo.AccessToken, oauthInfo.AccessSecret, null, null);

            // For unauthenticated endpoints.
            return null;
        }

        private readonly Func<OAuthCredentials> m_oauthCredentialsProvider;
        private readonly string m_userAgent;
        private readonly string m_storefront;
    }
}
