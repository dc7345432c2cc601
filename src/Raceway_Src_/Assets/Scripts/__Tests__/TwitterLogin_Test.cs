/*
 * Tests TwitterLogin against a fake transport: SetUp switches the request handler to TestingWWW
 * and TearDown restores RealWWW. Each test builds a login with a success callback and a failure
 * callback, then grabs the fake request. It polls once before the request is done to show that no
 * callback fires. It then fills in the response text, marks the request done and polls again, so
 * the expected callback runs while the other one fails the test by asserting false.
 */
using Drasania.Net;

using SU = SharpUnit;

public class TwitterLogin_Test : SU.TestCase
{

	private TwitterLogin @this = null;

	public TwitterLogin_Test () {}

	public override void SetUp() {
		HTTPRequestHandler.SetWWWType(typeof(TestingWWW));
	}

	public override void TearDown() {
		@this = null;
		HTTPRequestHandler.SetWWWType(typeof(RealWWW));
	}

	[SU.UnitTest]
	public void TestSuccessfulLogin() {

		// Either callback sets this flag, so the final assert shows that Poll delivered a result.
		bool reqPerformed = false;

		@this = new TwitterLogin(
			"-game-",
			"-version-",
			"-platform-",
			new TwitterCredentials("-twitterId-", "-twitterHandle-", "-accessToken-", "-accessTokenSecret-"),
			delegate(TwitterUser user) {
				reqPerformed = true;
				SU.Assert.Equal("-userId-", user.userId);
				SU.Assert.Equal("-password-", user.password);
				SU.Assert.Equal("-name-", user.name);
				SU.Assert.Equal("-twitterId-", user.GetCredentials<TwitterCredentials>().twitterId);
				SU.Assert.Equal("-twitterHandle-", user.GetCredentials<TwitterCredentials>().twitterHandle);
				SU.Assert.Equal("-accessToken-", user.GetCredentials<TwitterCredentials>().accessToken);
				SU.Assert.Equal("-accessTokenSecret-", user.GetCredentials<TwitterCredentials>().accessTokenSecret);
			},
			delegate(ResponseStatus status, string errorMessage) {
				reqPerformed = true;
				SU.Assert.True(false);
			}
		);

		// Constructing the login issues its request, which the handler exposes as latestWww.
		TestingWWW www = HTTPRequestHandler.latestWww as TestingWWW;

		@this.Poll();
		SU.Assert.False(reqPerformed);

		// Response fields fill in the user, while the credentials passed to the constructor come
		// back through GetCredentials.
		www.text = "{\"userId\": \"-userId-\", \"password\": \"-password-\", \"name\": \"-name-\", \"twitterHandle\": \"-twitterHandle-\", \"twitterId\": \"-twitterId-\", \"errorMessage\": \"\", \"result\": \"SUCCESS\", }";
		www.isDone = true;
		@this.Poll();
		SU.Assert.True(reqPerformed);
	}

	[SU.UnitTest]
	public void TestFailedLogin() {

		bool reqPerformed = false;

		@this = new TwitterLogin(
			"-game-",
			"-version-",
			"-platform-",
			new TwitterCredentials("-twId-", "-twitterHandle-", "-accessToken-", "-accessTokenSecret-"),
			delegate(TwitterUser user) {
				reqPerformed = true;
				SU.Assert.True(false);
			},
			delegate(ResponseStatus status, string errorMessage) {
				reqPerformed = true;
				SU.Assert.True(status == ResponseStatus.INVALID_CREDENTIALS, "Expected INVALID_CREDENTIALS, got " + status);
				SU.Assert.Equal("-error-", errorMessage);
			}
		);

		TestingWWW www = HTTPRequestHandler.latestWww as TestingWWW;

		@this.Poll();
		SU.Assert.False(reqPerformed);

		// A result other than SUCCESS reaches the failure callback as its status, together with
		// the response's errorMessage.
		www.text = "{\"errorMessage\": \"-error-\", \"result\": \"INVALID_CREDENTIALS\", }";
		www.isDone = true;
		@this.Poll();
		SU.Assert.True(reqPerformed);
	}

	[SU.UnitTest]
	public void TestBadResponse() {

		bool reqPerformed = false;

		@this = new TwitterLogin(
			"-game-",
			"-version-",
			"-platform-",
			new TwitterCredentials("-twId-", "-twitterHandle-", "-accessToken-", "-accessTokenSecret-"),
			delegate(TwitterUser user) {
				reqPerformed = true;
				SU.Assert.True(false);
			},
			delegate(ResponseStatus status, string errorMessage) {
				reqPerformed = true;
				SU.Assert.True(status == ResponseStatus.INVALID_RESPONSE, "Expected INVALID_RESPONSE, got " + status);
				SU.Assert.NotNull(errorMessage);
			}
		);

		TestingWWW www = HTTPRequestHandler.latestWww as TestingWWW;

		@this.Poll();
		SU.Assert.False(reqPerformed);

		// Here userId is a number rather than a string, so even with result SUCCESS the login is
		// expected to report INVALID_RESPONSE with a message.
		www.text = "{\"userId\": 1234, \"errorMessage\": \"-error-\", \"result\": \"SUCCESS\", }";
		www.isDone = true;
		@this.Poll();
		SU.Assert.True(reqPerformed);
	}
}
