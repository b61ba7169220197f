/*
 * Holds an application's identity for a concrete subclass: its name, a user-agent string built
 * from that name and the subclass type, and consumer credentials that the subclass supplies for
 * each service endpoint prefix.
 */
using System;
using Sytato.Utility;
using Sytato.Utility.Net;

namespace Lorvinix.Mobile
{
	public abstract class ApplicationInfo
	{
		public string ApplicationName
		{
			get { return m_applicationName; }
		}

		public ConsumerInfo GetConsumerInfo()
		{
			// The prefix is looked up again on every call, so the result follows the endpoint kind
			// registered at that moment.
			return GetConsumerInfoForEndpoint(ServiceEndpointUtility.GetPrefix());
		}

		public string UserAgent
		{
			get { return m_userAgent; }
		}

		protected abstract ConsumerInfo GetConsumerInfoForEndpoint(string endpoint);

		protected ApplicationInfo(string applicationName, bool supportsRemoteNotification)
		{
			m_applicationName = applicationName;
			// GetType() is the concrete subclass, so the version comes from the subclass's
			// assembly.
			m_applicationVersion = VersionUtility.ToInvariantString(TypeUtility.GetAssembly(GetType()).GetName().Version);
			m_userAgent = HttpWebRequestUtility.CreateUserAgent(ApplicationName, GetType());
			m_supportsRemoteNotification = supportsRemoteNotification;
		}

		private readonly string m_applicationName;
		private readonly string m_applicationVersion;
		private readonly string m_userAgent;
		private readonly bool m_supportsRemoteNotification;
	}
}
