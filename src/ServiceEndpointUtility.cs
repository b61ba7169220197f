/*
 * Chooses the endpoint kind, one of Secure, Test or Internal, and builds configuration URIs from
 * it. The kind comes from a registered IServiceEndpointKindProvider. If no provider is registered
 * or it returns an unsupported kind, Secure is used. Each URI is read under a key prefixed with
 * the kind and can have a relative path appended.
 */
using System;
using Sytato.Utility;
using Sytato.Utility.Logging;
using MvvmCross.Platform;

namespace Lorvinix.Mobile
{
	public static class ServiceEndpointUtility
	{
		public static readonly string[] SupportedEndpointKinds = new[] { "Secure", "Test", "Internal" };
		private static readonly Logger Log = LogManager.GetLogger(typeof(ServiceEndpointUtility).Name);

		public static string GetPrefix()
		{
			if (Mvx.TryResolve<IServiceEndpointKindProvider>(out var kindProvider))
			{
				var kind = kindProvider.GetKind();

				// Make sure that the requested kind is in our supported list; otherwise, default to "Secure"
				if (Array.IndexOf(SupportedEndpointKinds, kind) < 0)
					return "Secure";

				return kind;
			}

			// if a kind provider isn't registered, default to "Secure"
			return "Secure";
		}

		public static Uri GetConfigurationUri(string keyNameFollowingPrefix)
		{
			if (keyNameFollowingPrefix == null)
				throw new ArgumentNullException(nameof(keyNameFollowingPrefix));

			// Example: kind Test and key "Api" read the configuration key "TestApi".
			return ConfigurationUtility.GetUri(GetPrefix() + keyNameFollowingPrefix);
		}

		public static Uri GetConfigurationUri(string keyNameFollowingPrefix, string relativePath)
		{
			var uri = GetConfigurationUri(keyNameFollowingPrefix);
			if (String.IsNullOrEmpty(relativePath))
				return uri;
			if (relativePath[0] == '/')
				throw new ArgumentException("relativePath must not start with a slash.", nameof(relativePath));
			// Example: a base ending in "/" plus "v1/items" is joined directly, and any other base
			// gets one "/" inserted before "v1/items".
			if (uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal))
				return new Uri(uri.AbsoluteUri + relativePath);
			return new Uri(uri.AbsoluteUri + "/" + relativePath);
		}
	}
}
