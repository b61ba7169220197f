/*
 * Carries the consumer and access tokens and their secrets used for OAuth signing.
 */
namespace Lorvinix.Mobile.Accounts
{
    public sealed class OAuthCredentials
    {
        public string ConsumerToken { get; set; }

        public string ConsumerSecret { get; set; }

        public string AccessToken { get; set; }

        public string AccessSecret { get; set; }
    }
}
