/*
 * Holds one Twitter account's id, handle and OAuth access token pair; TwitterLogin sends them to
 * the server and overwrites the id and handle with the server's values.
 */
namespace Drasania.Net
{
	public class TwitterCredentials : Credentials
	{
		public string twitterId { get; set; }
		public string twitterHandle { get; set; }
		public string accessToken { get; set; }
		public string accessTokenSecret { get; set; }

		public TwitterCredentials (string twitterId, string twitterHandle, string accessToken, string accessTokenSecret)
		{
			this.twitterId = twitterId;
			this.twitterHandle = twitterHandle;
			this.accessToken = accessToken;
			this.accessTokenSecret = accessTokenSecret;
		}
	}
}
