/*
 * Tests the credential handling shared by FacebookUser and TwitterUser through the User type:
 * logging out per credential type, checking login state, reading credentials, and merging another
 * user in. Each test runs the same steps for both subclasses, reusing the @this field, which
 * TearDown clears.
 */
using Drasania.Net;
using SU = SharpUnit;

public class User_Test : SU.TestCase
{

	private User @this = null;

	public User_Test () {}

	public override void SetUp() {
	}

	public override void TearDown() {
		@this = null;
	}

	[SU.UnitTest]
	public void TestLogOut() {

		@this = new FacebookUser("-userId-", "-password-", "-username-", "-name-", new FacebookCredentials("-fbId-", "-fbId-", "-accessToken-", "-name-"));
		// LogOut returns true only when credentials of that type were present; the second call
		// finds none and returns false.
		SU.Assert.True(@this.LogOut<FacebookCredentials>());
		SU.Assert.False(@this.IsLoggedIn<FacebookCredentials>());
		SU.Assert.False(@this.LogOut<FacebookCredentials>());

		@this = new TwitterUser("-userId-", "-password-", "-username-", "-name-", new TwitterCredentials("-twId-", "-twitterHandle-", "-accessToken-", "-accessTokenSecret-"));
		SU.Assert.True(@this.LogOut<TwitterCredentials>());
		SU.Assert.False(@this.IsLoggedIn<TwitterCredentials>());
		SU.Assert.False(@this.LogOut<TwitterCredentials>());
	}

	[SU.UnitTest]
	public void TestIsLoggedIn() {

		@this = new FacebookUser("-userId-", "-password-", "-username-", "-name-", new FacebookCredentials("-fbId-", "-fbId-", "-accessToken-", "-name-"));
		SU.Assert.True(@this.IsLoggedIn<FacebookCredentials>());
		@this.LogOut<FacebookCredentials>();
		SU.Assert.False(@this.IsLoggedIn<FacebookCredentials>());

		@this = new TwitterUser("-userId-", "-password-", "-username-", "-name-", new TwitterCredentials("-twId-", "-twitterHandle-", "-accessToken-", "-accessTokenSecret-"));
		SU.Assert.True(@this.IsLoggedIn<TwitterCredentials>());
		@this.LogOut<TwitterCredentials>();
		SU.Assert.False(@this.IsLoggedIn<TwitterCredentials>());
	}

	[SU.UnitTest]
	public void TestGetCredentials() {

		@this = new FacebookUser("-userId-", "-password-", "-username-", "-name-", new FacebookCredentials("-fbId-", "-fbId-", "-accessToken-", "-name-"));
		SU.Assert.Equal("-accessToken-", @this.GetCredentials<FacebookCredentials>().accessToken);
		@this.LogOut<FacebookCredentials>();
		// After logout, GetCredentials yields null instead of the old credentials.
		SU.Assert.Null(@this.GetCredentials<FacebookCredentials>());

		@this = new TwitterUser("-userId-", "-password-", "-username-", "-name-", new TwitterCredentials("-twId-", "-twitterHandle-", "-accessToken-", "-accessTokenSecret-"));
		SU.Assert.Equal("-accessToken-", @this.GetCredentials<TwitterCredentials>().accessToken);
		@this.LogOut<TwitterCredentials>();
		SU.Assert.Null(@this.GetCredentials<TwitterCredentials>());
	}

	[SU.UnitTest]
	public void TestMerge() {

		@this = new FacebookUser("-userId-", "-password-", "-username-", "-name-", new FacebookCredentials("-fbId-", "-fbId-", "-accessToken-", "-name-"));
		User other = new FacebookUser("-userId-", "-password-", "-username-", "-name-", new FacebookCredentials("-fbId-", "-fbId-", "-accessToken-2-", "-name-"));
		// Merging a user with the same credential type replaces the stored credentials, as the new
		// access token shows.
		@this.MergeIn(other);
		SU.Assert.Equal("-accessToken-2-", @this.GetCredentials<FacebookCredentials>().accessToken);

		other = new TwitterUser("-userId-", "-password-", "-username-", "-name-", new TwitterCredentials("-twId-", "-twitterHandle-", "-accessToken-", "-accessTokenSecret-"));
		// Merging a TwitterUser into the FacebookUser adds Twitter credentials, so one user can
		// hold credentials of more than one type.
		@this.MergeIn(other);
		SU.Assert.Equal("-accessToken-", @this.GetCredentials<TwitterCredentials>().accessToken);
	}
}
