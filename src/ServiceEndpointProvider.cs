/*
 * Resolves a named endpoint from configuration under the current endpoint-kind prefix.
 */
using System;
using Sytato.Utility;

namespace Lorvinix.Mobile
{
	public sealed class ServiceEndpointProvider : IServiceEndpointProvider
	{
		public Uri GetUri(string endpointName, string relativePath)
		{
			return ServiceEndpointUtility.GetConfigurationUri(endpointName, relativePath);
		}
	}
}
