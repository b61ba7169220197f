/*
 * Replaces the account services OAuth client: it holds what it is given, since src calls nothing
 * more of it.
 */
using System;
using Sytato.Utility.Json;
using Sytato.Utility.Net;

namespace Lorvinix.AccountServices.OAuth.Client.Client
{
	public sealed class OAuthClientSettings
	{
		public JsonInputSettings JsonInputSettings { get; set; }
		public WebServiceRequestSettings RequestSettings { get; set; }
	}

	public sealed class OAuthClient
	{
		public OAuthClient(OAuthClientSettings settings, Uri baseUri, string consumerToken, string consumerSecret)
		{
			m_settings = settings;
			m_baseUri = baseUri;
			m_consumerToken = consumerToken;
			m_consumerSecret = consumerSecret;
		}

		readonly OAuthClientSettings m_settings;
		readonly Uri m_baseUri;
		readonly string m_consumerToken;
		readonly string m_consumerSecret;
	}
}
