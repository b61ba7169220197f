/*
 * Carries the OAuth consumer pair and application name that AuthenticationManager reads lazily;
 * UserAgent is write-only.
 */
namespace Lorvinix.Mobile.Accounts
{
	using Sytato.Utility;
	using Lorvinix.AccountServices.OAuth.Client.Client;
	using Lorvinix.AccountServices.V1.Client;

	public class AuthenticationManagerSettings
	{
		private string m_userAgent;

		public string ConsumerToken { get; set; }

		public string ConsumerSecret { get; set; }

		public string ApplicationName { get; set; }

		public string UserAgent
		{
			set
			{
				m_userAgent = value;
			}
		}
	}
}
