/*
 * Drives FacebookFriendManager through its polling cycle using scripted HTTP responses in place of
 * network traffic. SetUp makes HTTPRequestHandler build TestingWWW objects. Each test then takes
 * the latest one from HTTPRequestHandler.latestWww, fills in its text or headers, marks it done
 * and calls Poll so the manager consumes it. Three canned JSON pages model a paged friend list:
 * two full pages linked by paging.next, and a final empty one. Tests rewind friendsLastUpdated and
 * requestLastSent to cross the staleness and page-timeout thresholds without waiting, and
 * CompleteUpdate is reused wherever a full three-page fetch is needed.
 */
using UnityEngine;
using System;
using SharpUnit;

namespace Drasania.Net
{
	/// <summary>
	/// Each test gets a fresh manager, user and listener from SetUp, and TearDown puts RealWWW back
	/// as the type HTTPRequestHandler creates.
	/// </summary>
	public class FacebookFriendManager_Test : TestCase
	{
		private FacebookFriendManager @this;
		private User user;
		/// <summary>
		/// Set only by accessTokenListener, so TestInvalidAccessToken can check that the manager
		/// reported the rejected token.
		/// </summary>
		private bool invalidAccessToken;
		private FacebookFriendManager.InvalidAccessTokenListener accessTokenListener;
		/// <summary>
		/// The request the current test is answering; TestAutoRetry keeps it across a retry so it
		/// can compare identities and answer it late.
		/// </summary>
		private TestingWWW www;
		
		/// <summary>
		/// First page: 50 friends, seven with installed true (ids ending 001, 003, 014, 029, 030,
		/// 033 and 035), plus a paging.next link, so the manager has to request another page.
		/// </summary>
		private static string page1 = 
			"{   \"data\": [     {       \"id\": \"100000001\",       \"name\": \"Test Friend 1\",       \"installed\": true     },     {       \"id\": \"100000002\",       \"name\": \"Test Friend 2\"     },     {       \"id\": \"100000003\",       \"name\": \"Test Friend 3\",       \"installed\": true     },     {       \"id\": \"100000004\",       \"name\": \"Test Friend 4\"     },     {       \"id\": \"100000005\",       \"name\": \"Test Friend 5\"     },     {       \"id\": \"100000006\",       \"name\": \"Test Friend 6\"     },     {       \"id\": \"100000007\",       \"name\": \"Test Friend 7\"     },     {       \"id\": \"100000008\",       \"name\": \"Test Friend 8\"     },     {       \"id\": \"100000009\",       \"name\": \"Test Friend 9\"     },     {       \"id\": \"100000010\",       \"name\": \"Test Friend 10\"     },     {       \"id\": \"100000011\",       \"name\": \"Test Friend 11\"     },     {       \"id\": \"100000012\",       \"name\": \"Test Friend 12\"     },     {       \"id\": \"100000013\",       \"name\": \"Test Friend 13\"     },     {       \"id\": \"100000014\",       \"name\": \"Test Friend 14\",       \"installed\": true     },     {       \"id\": \"100000015\",       \"name\": \"Test Friend 15\"     },     {       \"id\": \"100000016\",       \"name\": \"Test Friend 16\"     },     {       \"id\": \"100000017\",       \"name\": \"Test Friend 17\"     },     {       \"id\": \"100000018\",       \"name\": \"Test Friend 18\"     },     {       \"id\": \"100000019\",       \"name\": \"Test Friend 19\"     },     {       \"id\": \"100000020\",       \"name\": \"Test Friend 20\"     },     {       \"id\": \"100000021\",       \"name\": \"Test Friend 21\"     },     {       \"id\": \"100000022\",       \"name\": \"Test Friend 22\"     },     {       \"id\": \"100000023\",       \"name\": \"Test Friend 23\"     },     {       \"id\": \"100000024\",       \"name\": \"Test Friend 24\"     },     {       \"id\": \"100000025\",       \"name\": \"Test Friend 25\"     },     {       \"id\": \"100000026\",       \"name\": \"Test Friend 26\"     },     {       \"id\": \"100000027\",       \"name\": \"Test Friend 27\"     },     {       \"id\": \"100000028\",       \"name\": \"Test Friend 28\"     },     {       \"id\": \"100000029\",       \"name\": \"Test Friend 29\",       \"installed\": true     },     {       \"id\": \"100000030\",       \"name\": \"Test Friend 29\",       \"installed\": true     },     {       \"id\": \"100000031\",       \"name\": \"Test Friend 31\"     },     {       \"id\": \"100000032\",       \"name\": \"Test Friend 32\"     },     {       \"id\": \"100000033\",       \"name\": \"Test Friend 33\",       \"installed\": true     },     {       \"id\": \"100000034\",       \"name\": \"Test Friend 34\"     },     {       \"id\": \"100000035\",       \"name\": \"Test Friend 35\",       \"installed\": true     },     {       \"id\": \"100000036\",       \"name\": \"Test Friend 36\"     },     {       \"id\": \"100000037\",       \"name\": \"Test Friend 37\"     },     {       \"id\": \"100000038\",       \"name\": \"Test Friend 38\"     },     {       \"id\": \"100000039\",       \"name\": \"Test Friend 39\"     },     {       \"id\": \"100000040\",       \"name\": \"Test Friend 40\"     },     {       \"id\": \"100000041\",       \"name\": \"Test Friend 41\"     },     {       \"id\": \"100000042\",       \"name\": \"Test Friend 42\"     },     {       \"id\": \"100000043\",       \"name\": \"Test Friend 43\"     },     {       \"id\": \"100000044\",       \"name\": \"Test Friend 44\"     },     {       \"id\": \"100000045\",       \"name\": \"Test Friend 45\"     },     {       \"id\": \"100000046\",       \"name\": \"Test Friend 46\"     },     {       \"id\": \"100000047\",       \"name\": \"Test Friend 47\"     },     {       \"id\": \"100000048\",       \"name\": \"Test Friend 48\"     },     {       \"id\": \"100000049\",       \"name\": \"Test Friend 49\"     },     {       \"id\": \"100000050\",       \"name\": \"Test Friend 50\"     }   ],   \"paging\": {     \"next\": \"https://graph.facebook.com/1000000000/friends?fields=id,name,installed&limit=50&offset=50&__after_id=100000050\"   } }";
		
		/// <summary>
		/// Second page: 50 more friends, six with installed true (ids ending 070, 073, 078, 090,
		/// 094 and 097), with both next and previous links.
		/// </summary>
		private static string page2 =
			"{   \"data\": [     {       \"id\": \"100000051\",       \"name\": \"Test Friend 51\"     },     {       \"id\": \"100000052\",       \"name\": \"Test Friend 52\"     },     {       \"id\": \"100000053\",       \"name\": \"Test Friend 53\"     },     {       \"id\": \"100000054\",       \"name\": \"Test Friend 54\"     },     {       \"id\": \"100000055\",       \"name\": \"Test Friend 55\"     },     {       \"id\": \"100000056\",       \"name\": \"Test Friend 56\"     },     {       \"id\": \"100000057\",       \"name\": \"Test Friend 57\"     },     {       \"id\": \"100000058\",       \"name\": \"Test Friend 58\"     },     {       \"id\": \"100000059\",       \"name\": \"Test Friend 59\"     },     {       \"id\": \"100000060\",       \"name\": \"Test Friend 60\"     },     {       \"id\": \"100000061\",       \"name\": \"Test Friend 61\"     },     {       \"id\": \"100000062\",       \"name\": \"Test Friend 62\"     },     {       \"id\": \"100000063\",       \"name\": \"Test Friend 63\"     },     {       \"id\": \"100000064\",       \"name\": \"Test Friend 64\"     },     {       \"id\": \"100000065\",       \"name\": \"Test Friend 65\"     },     {       \"id\": \"100000066\",       \"name\": \"Test Friend 66\"     },     {       \"id\": \"100000067\",       \"name\": \"Test Friend 67\"     },     {       \"id\": \"100000068\",       \"name\": \"Test Friend 68\"     },     {       \"id\": \"100000069\",       \"name\": \"Test Friend 69\"     },     {       \"id\": \"100000070\",       \"name\": \"Test Friend 70\",       \"installed\": true     },     {       \"id\": \"100000071\",       \"name\": \"Test Friend 71\"     },     {       \"id\": \"100000072\",       \"name\": \"Test Friend 72\"     },     {       \"id\": \"100000073\",       \"name\": \"Test Friend 73\",       \"installed\": true     },     {       \"id\": \"100000074\",       \"name\": \"Test Friend 74\"     },     {       \"id\": \"100000075\",       \"name\": \"Test Friend 75\"     },     {       \"id\": \"100000076\",       \"name\": \"Test Friend 76\"     },     {       \"id\": \"100000077\",       \"name\": \"Test Friend 77\"     },     {       \"id\": \"100000078\",       \"name\": \"Test Friend 78\",       \"installed\": true     },     {       \"id\": \"100000079\",       \"name\": \"Test Friend 79\"     },     {       \"id\": \"100000080\",       \"name\": \"Test Friend 80\"     },     {       \"id\": \"100000081\",       \"name\": \"Test Friend 81\"     },     {       \"id\": \"100000082\",       \"name\": \"Test Friend 82\"     },     {       \"id\": \"100000083\",       \"name\": \"Test Friend 83\"     },     {       \"id\": \"100000084\",       \"name\": \"Test Friend 84\"     },     {       \"id\": \"100000085\",       \"name\": \"Test Friend 85\"     },     {       \"id\": \"100000086\",       \"name\": \"Test Friend 86\"     },     {       \"id\": \"100000087\",       \"name\": \"Test Friend 87\"     },     {       \"id\": \"100000088\",       \"name\": \"Test Friend 88\"     },     {       \"id\": \"100000089\",       \"name\": \"Test Friend 89\"     },     {       \"id\": \"100000090\",       \"name\": \"Test Friend 90\",       \"installed\": true     },     {       \"id\": \"100000091\",       \"name\": \"Test Friend 91\"     },     {       \"id\": \"100000092\",       \"name\": \"Test Friend 92\"     },     {       \"id\": \"100000093\",       \"name\": \"Test Friend 93\"     },     {       \"id\": \"100000094\",       \"name\": \"Test Friend 94\",       \"installed\": true     },     {       \"id\": \"100000095\",       \"name\": \"Test Friend 95\"     },     {       \"id\": \"100000096\",       \"name\": \"Test Friend 96\"     },     {       \"id\": \"100000097\",       \"name\": \"Test Friend 97\",       \"installed\": true     },     {       \"id\": \"100000098\",       \"name\": \"Test Friend 98\"     },     {       \"id\": \"100000099\",       \"name\": \"Test Friend 99\"     },     {       \"id\": \"100000100\",       \"name\": \"Test Friend 100\"     }   ],   \"paging\": {     \"next\": \"https://graph.facebook.com/1000000000/friends?fields=id,name,installed&limit=50&offset=100&__after_id=100000100\",     \"previous\": \"https://graph.facebook.com/1000000000/friends?fields=id,name,installed&limit=50&offset=0&__before_id=100000051\"   } }";
		
		/// <summary>
		/// Final page: empty data and only a previous link, so with no next link the fetch ends
		/// here.
		/// </summary>
		private static string page3 =
			"{   \"data\": [   ],   \"paging\": {     \"previous\": \"https://graph.facebook.com/1000000000/friends?fields=id,name,installed&limit=50&offset=150\"   } }";

		public override void SetUp ()
		{
			// Set before the manager exists so every request it makes is a TestingWWW that the
			// test can complete by hand.
			HTTPRequestHandler.SetWWWType(typeof(TestingWWW));
			invalidAccessToken = false;
			// Flips the flag instead of acting on the credentials, so a test only has to check
			// invalidAccessToken.
			accessTokenListener = delegate(FacebookCredentials credentials) {
				invalidAccessToken = true;
			};
			user = new FacebookUser(
				"-userId-", 
				"-password-",
				"-username-",
				"-name-", 
				new FacebookCredentials(
					"-fbId-",
					"-fbId-",
					"-accessToken-",
					"-name-"));
			@this = new FacebookFriendManager(user, accessTokenListener);
		}
		
		public override void TearDown ()
		{
			@this = null;
			user = null;
			accessTokenListener = null;
			invalidAccessToken = false;
			// Restored so that code running after the tests gets RealWWW rather than the test
			// type.
			HTTPRequestHandler.SetWWWType(typeof(RealWWW));
		}
		
		[UnitTest]
		public void TestSuccess ()
		{
			// A new manager is idle until polled; the first Poll starts fetching page one.
			Assert.False(@this.IsFriendListUpdating());
			@this.Poll();
			Assert.True(@this.IsFriendListUpdating());
			
			// Answering the request and polling again lets the manager parse page one and, because
			// that page has paging.next, start the next request.
			www = (TestingWWW)HTTPRequestHandler.latestWww;
			www.text = page1;
			www.isDone = true;
			@this.Poll();
			
			// Still updating after page one, yet the friends from that page can already be read.
			Assert.True(@this.IsFriendListUpdating());
			Assert.NotNull(@this.GetFriendIds()[0]);
			Assert.Equal("Test Friend 1", @this.GetFriendName("100000001"));
			
			www = (TestingWWW)HTTPRequestHandler.latestWww;
			www.text = page2;
			www.isDone = true;
			@this.Poll();
			
			Assert.True(@this.IsFriendListUpdating());
			Assert.NotNull(@this.GetFriendIds()[0]);
			// Friend 78 is one of the installed entries on page two, so it is readable once that
			// page is parsed.
			Assert.Equal("Test Friend 78", @this.GetFriendName("100000078"));

			www = (TestingWWW)HTTPRequestHandler.latestWww;
			www.text = page3;
			www.isDone = true;
			@this.Poll();
			
			// The empty page3 ends the fetch. The expected 13 equals the entries marked installed,
			// 7 from page1 plus 6 from page2, out of the 100 listed.
			Assert.False(@this.IsFriendListUpdating());
			Assert.True(@this.IsFriendListComplete());
			Assert.Equal(13, @this.GetFriendIds().Count);
		}
		
		[UnitTest]
		public void TestAutoUpdate ()
		{
			// A Poll right after a finished update must not start another one.
			CompleteUpdate(@this);
			@this.Poll();
			Assert.False(@this.IsFriendListUpdating());
			Assert.True(@this.IsFriendListComplete());
			
			// Rewinding both timestamps by half of listGoesStaleAfter leaves the list fresh, so
			// Poll stays idle.
			@this.friendsLastUpdated = DateTime.UtcNow.AddSeconds(FacebookFriendManager.listGoesStaleAfter * -0.5);
			@this.requestLastSent = DateTime.UtcNow.AddSeconds(FacebookFriendManager.listGoesStaleAfter * -0.5);
			@this.Poll();
			Assert.False(@this.IsFriendListUpdating());
			Assert.True(@this.IsFriendListComplete());
			
			// At 1.1 times listGoesStaleAfter the list counts as stale and Poll starts a refresh,
			// while IsFriendListComplete stays true, so the old list remains usable during it.
			@this.friendsLastUpdated = DateTime.UtcNow.AddSeconds(FacebookFriendManager.listGoesStaleAfter * -1.1);
			@this.requestLastSent = DateTime.UtcNow.AddSeconds(FacebookFriendManager.listGoesStaleAfter * -1.1);
			@this.Poll();
			Assert.True(@this.IsFriendListUpdating());
			Assert.True(@this.IsFriendListComplete());
			// Finishes the refresh that the Poll above began, so the test ends with a complete
			// list.
			CompleteUpdate(@this);
		}
		
		[UnitTest]
		public void TestAutoRetry()
		{
			@this.Poll();
			
			// Answering page one makes the manager move on and request page two.
			www = (TestingWWW)HTTPRequestHandler.latestWww;
			www.text = page1;
			www.isDone = true;
			@this.Poll();
			
			// This page-two request is left unanswered, and www keeps it for the identity checks
			// and the late answer below.
			www = (TestingWWW)HTTPRequestHandler.latestWww;
			@this.Poll();
			
			Assert.True(@this.IsFriendListUpdating());
			Assert.False(@this.IsFriendListComplete());

			// Half of pageRequestTimeout is too soon to give up, so no new request is made, as the
			// identity check below confirms.
			@this.friendsLastUpdated = DateTime.UtcNow.AddSeconds(FacebookFriendManager.pageRequestTimeout * -0.5);
			@this.requestLastSent = DateTime.UtcNow.AddSeconds(FacebookFriendManager.pageRequestTimeout * -0.5);
			@this.Poll();
			Assert.True(@this.IsFriendListUpdating());
			Assert.False(@this.IsFriendListComplete());
			
			TestingWWW newWww = (TestingWWW)HTTPRequestHandler.latestWww;
			Assert.True(www == newWww);
			
			// Past 1.1 times pageRequestTimeout the manager abandons the pending request and sends
			// a new one, so latestWww changes.
			@this.friendsLastUpdated = DateTime.UtcNow.AddSeconds(FacebookFriendManager.pageRequestTimeout * -1.1);
			@this.requestLastSent = DateTime.UtcNow.AddSeconds(FacebookFriendManager.pageRequestTimeout * -1.1);
			@this.Poll();
			Assert.True(@this.IsFriendListUpdating());
			Assert.False(@this.IsFriendListComplete());
			
			newWww = (TestingWWW)HTTPRequestHandler.latestWww;
			Assert.False(www == newWww);
			
			// Answering the retry with page3 ends the fetch.
			newWww.text = page3;
			newWww.isDone = true;
			@this.Poll();
			
			Assert.False(@this.IsFriendListUpdating());
			Assert.True(@this.IsFriendListComplete());
			
			// A late answer to the abandoned request must leave the finished state alone: no new
			// update starts and the list stays complete.
			www.text = page2;
			www.isDone = true;
			@this.Poll(); 
			
			Assert.False(@this.IsFriendListUpdating());
			Assert.True(@this.IsFriendListComplete());
			
		}
		
		[UnitTest]
		public void TestInvalidAccessToken()
		{
			@this.Poll();
			
			www = (TestingWWW)HTTPRequestHandler.latestWww;
			// A 400 in the STATUS response header must make the manager call the listener and stop
			// updating without marking the list complete.
			www.responseHeaders["STATUS"] = "400 Bad request";
			www.isDone = true;
			@this.Poll();
			
			Assert.True(invalidAccessToken);
			Assert.False(@this.IsFriendListUpdating());
			Assert.False(@this.IsFriendListComplete());
			
			// Once the stale interval has passed, the manager tries again even though the last
			// attempt failed.
			@this.friendsLastUpdated = DateTime.UtcNow.AddSeconds(FacebookFriendManager.listGoesStaleAfter * -1.1);
			@this.requestLastSent = DateTime.UtcNow.AddSeconds(FacebookFriendManager.listGoesStaleAfter * -1.1);
			@this.Poll();
			Assert.True(@this.IsFriendListUpdating());
			Assert.False(@this.IsFriendListComplete());
			CompleteUpdate(@this);
		}
		
		/// <summary>
		/// Runs a full three-page fetch and asserts that it finished. It is called both on a fresh
		/// manager and after Poll has already begun a refresh (TestAutoUpdate). In either case, the
		/// request answered is whichever one latestWww holds at that moment.
		/// </summary>
		public static void CompleteUpdate(FacebookFriendManager fbFriendManager)
		{
			fbFriendManager.Poll();
			TestingWWW www;
			www = (TestingWWW)HTTPRequestHandler.latestWww;
			www.text = page1;
			www.isDone = true;
			fbFriendManager.Poll();
			
			// Each answered page makes the manager issue the next request, so latestWww is read
			// again before every answer.
			www = (TestingWWW)HTTPRequestHandler.latestWww;
			www.text = page2;
			www.isDone = true;
			fbFriendManager.Poll();

			www = (TestingWWW)HTTPRequestHandler.latestWww;
			www.text = page3;
			www.isDone = true;
			fbFriendManager.Poll();
			
			Assert.False(fbFriendManager.IsFriendListUpdating());
			Assert.True(fbFriendManager.IsFriendListComplete());
		}
	}
}
