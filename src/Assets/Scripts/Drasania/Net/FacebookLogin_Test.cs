/*
 * Checks how FacebookLogin handles the server's login reply, with one test for each outcome:
 * success, rejected credentials and malformed data. The constructor itself must issue the request,
 * since each test reads HTTPRequestHandler.latestWww right after it. A Poll before the reply is
 * done must invoke neither callback. A Poll after it must invoke the callback for that outcome,
 * while the other callback fails the test through Assert.True(false).
 */
using UnityEngine;
using SharpUnit;

namespace Drasania.Net
{
	public class FacebookLogin_Test : TestCase
	{
		private FacebookLogin @this;
		
		public override void SetUp ()
		{
			HTTPRequestHandler.SetWWWType(typeof(TestingWWW));
		}
		
		public override void TearDown ()
		{
			@this = null;
			// Puts RealWWW back so code outside these tests does not get TestingWWW objects.
			HTTPRequestHandler.SetWWWType(typeof(RealWWW));
		}
		
		[UnitTest]
		public void TestSuccessfulLogin()
		{
			bool reqPerformed = false;
			@this = new FacebookLogin(
				"-game-",
				"-version-",
				"-platform-",
				new FacebookCredentials("-fbId-", "-fbId-", "-accessToken-", "-name-"),
				(FacebookUser user) => {
					reqPerformed = true;
					Assert.Equal("-userId-", user.userId);				
					Assert.Equal("-password-", user.password);				
					Assert.Equal("-name-", user.name);
					Assert.Equal("-fbId-", user.GetCredentials<FacebookCredentials>().facebookId);				
					Assert.Equal("-accessToken-", user.GetCredentials<FacebookCredentials>().accessToken);				
				},
				(ResponseStatus status, string errorMessage) => {
					reqPerformed = true;
					// Reaching this callback on a successful reply fails the test.
					Assert.True(false);
				} 
			);
			TestingWWW www = (TestingWWW)HTTPRequestHandler.latestWww;
			
			@this.Poll();
			Assert.False(reqPerformed);
			
			// A success reply. The user callback must expose these fields together with the
			// facebookId and accessToken from the credentials passed to the constructor.
			www.text = "{\"userId\": \"-userId-\", \"password\": \"-password-\", \"name\": \"-name-\", \"errorMessage\": \"\", \"result\": \"SUCCESS\", }";
			www.isDone = true;
			@this.Poll();
			
			Assert.True(reqPerformed);
		}
		
		[UnitTest]
		public void TestFailedLogin()
		{
			bool reqPerformed = false;
			@this = new FacebookLogin(
				"-game-",
				"-version-",
				"-platform-",
				new FacebookCredentials("-fbId-", "-fbId-", "-accessToken-", "-name-"),
				(FacebookUser user) => {
					reqPerformed = true;
					Assert.True(false);
				},
				(ResponseStatus status, string errorMessage) => {
					reqPerformed = true;
					Assert.True(status == ResponseStatus.INVALID_CREDENTIALS, "Expected INVALID_CREDENTIALS, got " + status);				
					Assert.Equal("-error-", errorMessage);				
				} 
			);
			TestingWWW www = (TestingWWW)HTTPRequestHandler.latestWww;
			
			@this.Poll();
			Assert.False(reqPerformed);
			
			// A result of INVALID_CREDENTIALS must reach the error callback with that same status
			// and the server's errorMessage.
			www.text = "{\"errorMessage\": \"-error-\", \"result\": \"INVALID_CREDENTIALS\", }";
			www.isDone = true;
			@this.Poll();
			
			Assert.True(reqPerformed);
		}
		
		[UnitTest]
		public void TestBadResponse()
		{
			bool reqPerformed = false;
			@this = new FacebookLogin(
				"-game-",
				"-version-",
				"-platform-",
				new FacebookCredentials("-fbId-", "-fbId-", "-accessToken-", "-name-"),
				(FacebookUser user) => {
					reqPerformed = true;
					Assert.True(false);
				},
				(ResponseStatus status, string errorMessage) => {
					reqPerformed = true;
					Assert.True(status == ResponseStatus.INVALID_RESPONSE, "Expected INVALID_RESPONSE, got " + status);				
					Assert.NotNull(errorMessage);				
				} 
			);
			TestingWWW www = (TestingWWW)HTTPRequestHandler.latestWww;
			
			@this.Poll();
			Assert.False(reqPerformed);
			
			// The result says SUCCESS, but userId is a number instead of a string, so the reply
			// must be reported as INVALID_RESPONSE with a non-null message rather than reaching
			// the success callback.
			www.text = "{\"userId\": 1234, \"errorMessage\": \"-error-\", \"result\": \"SUCCESS\", }";
			www.isDone = true;
			@this.Poll();
			
			Assert.True(reqPerformed);
		}

	}
}
