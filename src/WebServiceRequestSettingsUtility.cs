/*
 * Builds default web service request settings. The timeout is one minute unless one is given,
 * 100-continue and Nagle are disabled, and the application's user agent is used. When credentials
 * exist, an OAuth HMAC-SHA1 authorization header is added.
 */
using System;
using System.Net.Http;
using Sytato.Utility.Json;
using Sytato.Utility.Net;
using Sytato.Utility.OAuth;
using Lorvinix.Mobile.Accounts;
using MvvmCross.Platform;

namespace Lorvinix.Mobile
{
	public static class WebServiceRequestSettingsUtility
	{
		public static WebServiceRequestSettings GetDefaultRequestSettings(TimeSpan? defaultTimeout = null)
		{
			if (defaultTimeout == null)
				defaultTimeout = TimeSpan.FromMinutes(1);

			var requestSettings = new WebServiceRequestSettings
			{
				AuthorizationHeaderCreator = AuthorizationHeaderCreator,
				Disable100Continue = true,
				DisableNagleAlgorithm = true,
				DefaultTimeout = defaultTimeout,
				GetHttpClient = () =>
				{
					// A new HttpClient is created around the platform handler each time the
					// settings ask for one.
					return new HttpClient(Mvx.Resolve<IPlatformHttpClientHandler>().Handler);
				},
				UserAgent = Mvx.Resolve<ApplicationInfo>().UserAgent
			};


			return requestSettings;
		}

		static string AuthorizationHeaderCreator(WebServiceRequestInfo request)
		{
			// Credentials are fetched for each request, so a sign-in or sign-out applies to the
			// next call. Without credentials the method returns null.
			var credentials = Mvx.Resolve<AuthenticationManager>().GetOAuthCredentials();
			return credentials != null ? OAuthUtility.CreateHmacSha1AuthorizationHeaderValue(request.Uri, request.Method, credentials.ConsumerToken, credentials.ConsumerSecret, credentials.AccessToken, credentials.AccessSecret, null, null) : null;
		}

		public static JsonInputSettings GetDefaultJsonInputSettings()
		{
			return new JsonInputSettings { IgnoresExtraProperties = true };
		}
	}
}
