/*
 * Supplies the consumer credentials for each account-service endpoint, along with the storefront
 * name given at construction.
 */
namespace Lorvinix.Mobile.Accounts
{
	using System;
	using AccountServices.V1.Client;

	public abstract class AccountsApplicationInfo : ApplicationInfo
	{
		public string Storefront
		{
			get { return m_storefront; }
		}

		protected override ConsumerInfo GetConsumerInfoForEndpoint(string endpoint)
		{
			// A null endpoint counts as "Secure"; any name other than "Secure" or "Test" throws
			// ArgumentOutOfRangeException, with the endpoint as its parameter name.
			if (endpoint == null || endpoint == "Secure")
				return m_secureConsumerInfo;
			if (endpoint == "Test")
				return m_testConsumerInfo;
			throw new ArgumentOutOfRangeException(endpoint);
		}

		protected AccountsApplicationInfo(string applicationName, bool supportsRemoteNotification, ConsumerInfo secureConsumerInfo, ConsumerInfo testConsumerInfo, string storefront = "lorvinix")
			: base(applicationName, supportsRemoteNotification)
		{
			m_secureConsumerInfo = secureConsumerInfo;
			m_testConsumerInfo = testConsumerInfo;
			m_storefront = storefront;
		}

		readonly ConsumerInfo m_secureConsumerInfo;
		readonly ConsumerInfo m_testConsumerInfo;
		readonly string m_storefront;
	}
}
