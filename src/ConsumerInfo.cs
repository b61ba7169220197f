/*
 * Immutable pair of consumer token and secret, set only by the constructor.
 */
namespace Lorvinix.Mobile
{
	public sealed class ConsumerInfo
	{
		public string Token { get; private set; }
		public string Secret { get; private set; }

		public ConsumerInfo(string token, string secret)
		{
			Token = token;
			Secret = secret;
		}
	}
}
