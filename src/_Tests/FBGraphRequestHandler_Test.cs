/*
 * Exercises FBGraphRequestHandler against a faked network layer. SetUp swaps in TestingWWW, and
 * each test sends a Graph request and polls once so the request starts. It then fills in the fake
 * WWW taken from HTTPRequestHandler.latestWww and polls again so the callback fires. The three
 * tests cover a parsed success, an error status that marks the access token invalid, and an
 * unparseable body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasania.Net;
using SharpUnit;

public class FBGraphRequestHandler_Test : TestCase
{
	private FBGraphRequestHandler @this;
	private TestingWWW testwww;
	private string accessToken = "---doesnt matter---";
	
	public FBGraphRequestHandler_Test()
	{
	}
	
	/// <summary>
	/// Canned friends-list response: a data array of seven id/name objects plus a paging object.
	/// The test checks the first entry's name and the count of seven.
	/// </summary>
	private static string  fbFriendsResponse =
 "{   \"data\": [     " +
  "{       \"id\": \"1000001\",       \"name\": \"Anna Sample\"     }," +
  "{       \"id\": \"1000002\",       \"name\": \"Bertil Placeholder\"     }," +
  "{       \"id\": \"1000003\",       \"name\": \"Cora Dummy\"     }," +
  "{       \"id\": \"1000004\",       \"name\": \"Dag Mockson\"     }," +
  "{       \"id\": \"1000005\",       \"name\": \"Eva Fakesdotter\"     }," +
  "{       \"id\": \"1000006\",       \"name\": \"Frans Stubbe\"     }," +
  "{       \"id\": \"1000007\",       \"name\": \"Greta Testlund\"     }" +
" ],   \"paging\": {     \"next\": \"https://graph.facebook.com/1000000/friends?fields=id,name,installed&limit=5000&offset=5000&__after_id=1000007\"   } }";

	public override void SetUp()
	{
		HTTPRequestHandler.SetWWWType(typeof(TestingWWW));
		@this = new FBGraphRequestHandler(this.accessToken);
	}

	public override void TearDown()
	{
		@this = null;
		// Restores the real WWW type so that tests run afterwards are not left on the fake.
		HTTPRequestHandler.SetWWWType(typeof(RealWWW));
	}

	[UnitTest]
	public void TestGetFriends()
	{
		bool reqSuccess = false;

		this.@this.SendRequest("me/friends", delegate(IDictionary<string, object> responseData, bool success, bool validAccessToken)
		{
			reqSuccess = success;
			
			Assert.True(validAccessToken);
			
			// The handler passes back parsed JSON: data is a List<object> whose items are
			// Dictionary<string, object>.
			Assert.Equal("Anna Sample", ((responseData["data"] as List<object>)[0] as Dictionary<string, object>)["name"] as string);
			Assert.Equal(7, ((List<object>) responseData["data"]).Count);
		});
		
		// This will initiate the request
		this.@this.Poll();
		
		// The callback has not run yet because the fake WWW is not marked done.
		Assert.False(reqSuccess);

		// and here we mock it
		this.testwww = (TestingWWW) HTTPRequestHandler.latestWww;
		this.testwww.text = fbFriendsResponse;
		this.testwww.isDone = true;

		// And the test
		this.@this.Poll();
		
		Assert.True(reqSuccess);
	}

	[UnitTest]
	public void TestInvalidAccessToken()
	{
		bool reqPerformed = false;
		
		this.@this.SendRequest("me/friends", delegate (IDictionary<string, object> responseData, bool success, bool validAccessToken)
		{
			reqPerformed = true;
			// Asserts inside the callback only count if the callback runs, which is why
			// reqPerformed is checked after the second Poll.
			Assert.False(validAccessToken);
		});

		// This will initiate the request
		this.@this.Poll();
		
		Assert.False(reqPerformed);
		
		// and here we mock it
		this.testwww = (TestingWWW) HTTPRequestHandler.latestWww;
		// A 400 status combined with a set error is the case this test expects to yield
		// validAccessToken false.
		this.testwww.responseHeaders["STATUS"] = "400 Bad request";
		this.testwww.error = "error";
		this.testwww.isDone = true;
		
		// And the test
		this.@this.Poll();
		
		Assert.True(reqPerformed);
	}
	
	[UnitTest]
	public void TestBadResponse()
	{
		bool reqPerformed = false;
		
		this.@this.SendRequest("me/friends", delegate (IDictionary<string, object> responseData, bool success, bool validAccessToken)
		{
			reqPerformed = true;
			Assert.False(success);
		});

		// This will initiate the request
		this.@this.Poll();
		
		Assert.False(reqPerformed);
		
		// and here we mock it
		this.testwww = (TestingWWW) HTTPRequestHandler.latestWww;
		// Prefixing "{[" makes the body invalid JSON, so parsing fails and success must come back
		// false.
		this.testwww.text = "{[" + fbFriendsResponse; // this text is corrupt
		this.testwww.isDone = true;
		
		// And the test
		this.@this.Poll();
		
		Assert.True(reqPerformed);
	}
}
