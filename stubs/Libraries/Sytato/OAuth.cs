/*
 * Replaces the Sytato.Utility.OAuth library: an OAuth 1.0a Authorization header value signed with
 * HMAC-SHA1 (RFC 5849).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Sytato.Utility.OAuth
{
	public static class OAuthUtility
	{
		/// <summary>
		/// Signs a request for the consumer and, when an access token is given, for that token.
		/// </summary>
		public static string CreateHmacSha1AuthorizationHeaderValue(Uri uri, string method, string consumerToken, string consumerSecret, string accessToken, string accessSecret, string callback, string verifier)
		{
			var oauthParameters = new List<KeyValuePair<string, string>>
			{
				Pair("oauth_consumer_key", consumerToken ?? ""),
				Pair("oauth_nonce", Guid.NewGuid().ToString("N")),
				Pair("oauth_signature_method", "HMAC-SHA1"),
				Pair("oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)),
				Pair("oauth_version", "1.0"),
			};
			if (!string.IsNullOrEmpty(accessToken))
				oauthParameters.Add(Pair("oauth_token", accessToken));
			if (callback != null)
				oauthParameters.Add(Pair("oauth_callback", callback));
			if (verifier != null)
				oauthParameters.Add(Pair("oauth_verifier", verifier));

			// The signature covers the query's parameters too, each name and value encoded, sorted
			// by name and then by value.
			var queryParameters = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(x => x.Split(new[] { '=' }, 2))
				.Select(x => Pair(Uri.UnescapeDataString(x[0].Replace('+', ' ')), x.Length > 1 ? Uri.UnescapeDataString(x[1].Replace('+', ' ')) : ""));
			var normalizedParameters = string.Join("&", oauthParameters.Concat(queryParameters)
				.Select(x => Pair(Encode(x.Key), Encode(x.Value)))
				.OrderBy(x => x.Key, StringComparer.Ordinal).ThenBy(x => x.Value, StringComparer.Ordinal)
				.Select(x => x.Key + "=" + x.Value));

			var baseUri = uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
			var signatureBase = method.ToUpperInvariant() + "&" + Encode(baseUri) + "&" + Encode(normalizedParameters);
			var key = Encode(consumerSecret ?? "") + "&" + Encode(accessSecret ?? "");
			using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
				oauthParameters.Add(Pair("oauth_signature", Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureBase)))));

			return "OAuth " + string.Join(", ", oauthParameters.Select(x => Encode(x.Key) + "=\"" + Encode(x.Value) + "\""));
		}

		static KeyValuePair<string, string> Pair(string key, string value)
		{
			return new KeyValuePair<string, string>(key, value);
		}

		// RFC 3986 percent-encoding: all but the unreserved characters, in upper-case hex.
		static string Encode(string value)
		{
			return Uri.EscapeDataString(value);
		}
	}
}
