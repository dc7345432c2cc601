/*
 * Tests HTTPRequestHandler's poll-driven flow, with TestingWWW standing in for network access.
 * SendRequest takes a callback that receives the WWW and a success flag. Poll starts the request,
 * and a later Poll, after the fake is marked done, runs the callback. TestSimultaneous checks that
 * overlapping requests on two handlers each fire only when their own WWW completes. TestGetError
 * checks that an error with a 400 status gives success false.
 */
using Drasania.Net;
using SharpUnit;

public class HTTPRequestHandler_Test : TestCase
{
	private HTTPRequestHandler @this;
	private TestingWWW testwww;
	
	public HTTPRequestHandler_Test()
	{
	}

	public override void SetUp()
	{
		HTTPRequestHandler.SetWWWType(typeof(TestingWWW));
		@this = new HTTPRequestHandler();
	}

	public override void TearDown()
	{
		@this = null;
		HTTPRequestHandler.SetWWWType(typeof(RealWWW));
	}

	[UnitTest]
	public void TestRealWWW()
	{
		// Overrides SetUp's fake for this test only. Nothing polls afterwards, so the callback is
		// not expected to run.
		HTTPRequestHandler.SetWWWType(typeof(RealWWW));

		// only testing that no exception will be tossed; the response won't really be returned (hopefully)
		this.@this.SendRequest(HTTPRequestHandler.Method.GET, "http://whatdfgdfgdfgever.com/?sdfsdf=trtr", null,
		delegate(Drasania.Net.IWWW www, bool success)
		{
			return;
		});
	}

	[UnitTest]
	public void TestGet()
	{
		bool reqSuccess = false;
		string reqText = null;

		this.@this.SendRequest(HTTPRequestHandler.Method.GET, "http://whatever.com/?sdfsdf=trtr", null, 
		delegate (Drasania.Net.IWWW www, bool success)
		{
			reqText = www.text;
			reqSuccess = success;
			return;
		});

		// This will initiate the request
		this.@this.Poll();

		// Still null, because the callback has not run while the fake WWW is not done.
		Assert.Null(reqText);

		// and here we mock it
		this.testwww = (TestingWWW) HTTPRequestHandler.latestWww;
		this.testwww.text = "-testing-";
		this.testwww.isDone = true;
		
		// And the test
		this.@this.Poll();

		Assert.True(reqSuccess);
		
		Assert.Equal("-testing-", reqText);
	}
	
	[UnitTest]
	public void TestSimultaneous()
	{
		HTTPRequestHandler other = new HTTPRequestHandler();
		bool req1Performed = false, req2Performed = false, req3Performed = false;

		this.@this.SendRequest(HTTPRequestHandler.Method.GET, "http://whatever1.com/?sdfsdf=trtr", null,
		delegate (Drasania.Net.IWWW www, bool success)
		{
			req1Performed = success;
			Assert.Equal("-text1-", www.text);
			return;
		});
		
		// latestWww is read right after each SendRequest and before the next send, so each
		// captured fake stays tied to its own request.
		TestingWWW www1 = (TestingWWW) HTTPRequestHandler.latestWww;
		
		other.SendRequest(HTTPRequestHandler.Method.GET, "http://whatever2.com/?sdfsdf=trtr", null, 
		delegate (Drasania.Net.IWWW www, bool success)
		{
			req2Performed = success;
			Assert.Equal("-text2-", www.text);
			return;
		});
		
		TestingWWW www2 = (TestingWWW) HTTPRequestHandler.latestWww;
		
		// The third request goes to the first handler again, so that handler now holds two pending
		// requests.
		this.@this.SendRequest(HTTPRequestHandler.Method.GET, "http://whatever3.com/?sdfsdf=trtr", null, 
		delegate (Drasania.Net.IWWW www, bool success)
		{
			req3Performed = success;
			Assert.Equal("-text3-", www.text);
			return;
		});
		
		TestingWWW www3 = (TestingWWW) HTTPRequestHandler.latestWww;

		// This will initiate the requests
		this.@this.Poll();
		// Each handler is polled every round. The assertions after each round show that only the
		// request whose fake was marked done has had its callback run.
		other.Poll();

		Assert.False(req1Performed);
		Assert.False(req2Performed);
		Assert.False(req3Performed);
		
		// One by one we finish the splendid wwws we set up
		// Do the first
		www1.text = "-text1-";
		www1.isDone = true;

		this.@this.Poll();
		other.Poll();

		Assert.True(req1Performed);
		Assert.False(req2Performed);
		Assert.False(req3Performed);
		
		
		// And the second
		www2.text = "-text2-";
		www2.isDone = true;
		
		this.@this.Poll();
		other.Poll();

		Assert.True(req1Performed);
		Assert.True(req2Performed);
		Assert.False(req3Performed);

		// And with the final, the circle is closed
		www3.text = "-text3-";
		www3.isDone = true;
		
		this.@this.Poll();
		other.Poll();

		Assert.True(req1Performed);
		Assert.True(req2Performed);
		Assert.True(req3Performed);
	}
	
	[UnitTest]
	public void TestGetError()
	{
		bool reqSuccess = false;
		string reqText = null;

		this.@this.SendRequest(HTTPRequestHandler.Method.GET, "http://whatever.com/?sdfsdf=trtr", null, 
		delegate (Drasania.Net.IWWW www, bool success)
		{
			reqText = www.text;
			reqSuccess = success;
			return;
		});

		// This will initiate the request
		this.@this.Poll();

		Assert.Null(reqText);

		// and here we mock it
		this.testwww = (TestingWWW) HTTPRequestHandler.latestWww;
		this.testwww.text = "-testing-";
		this.testwww.error = "an error";
		// The body text is set as well, but the error and the 400 status must still make the
		// callback report success false.
		this.testwww.responseHeaders["STATUS"] = "400 Bad request";
		this.testwww.isDone = true;
		
		// And the test
		this.@this.Poll();

		Assert.False(reqSuccess);
	}
}
