/*
 * Runs the game's network classes (login, user updates, leaderboards, file caches, Jam rounds,
 * track downloads and pvp challenges) against a local game server. Each test starts that server in
 * its constructor and stops it in Dispose, and TNRequestHandler.turbonetUrl points at it. The
 * helpers start a request and then wait with Pump or RunUntil, advancing frames and polling the
 * given Pollable objects until a callback has filled a local. Most actions work for the user last
 * passed to TurboNet.instance.ConnectUser, so the order of ConnectUser calls decides whose scores,
 * uploads and invitations a test sees.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Drasania.Net;
using GameServer;
using UnityEngine;
using Xunit;

// The game's network classes against the server stand-in on 127.0.0.1.
public class NetworkJobTests : GameTest
{
	readonly GameServerStandIn server = new GameServerStandIn();

	public NetworkJobTests()
	{
		server.Start();
		TNRequestHandler.turbonetUrl = server.Url;
	}

	public override void Dispose()
	{
		base.Dispose();
		server.Stop();
	}

	/// <summary>
	/// Polls each given object before every check, so callbacks delivered through Poll can fill the
	/// condition's locals; false means the condition still failed after RunUntil's 2000 frames.
	/// </summary>
	static bool Pump(Func<bool> condition, params Pollable[] pollables)
	{
		return RunUntil(() => { foreach (Pollable p in pollables) p.Poll(); return condition(); });
	}

	static User LogIn(string playerId)
	{
		TurboNet net = TurboNet.instance;
		User user = null;
		// The player id fills both credential fields and the failure callback is empty, so a
		// refused login shows up only as the Pump assert failing.
		var login = new IdProviderLogin<GooglePlayCredentials>("login/googleplay", net.game, net.gameVersion, net.platform,
			new GooglePlayCredentials(playerId, playerId), u => user = u, (s, m) => { });
		Assert.True(Pump(() => user != null, login));
		return user;
	}

	static ResponseStatus? UpdateUser(User user, string username)
	{
		// Stays null when neither callback runs before Pump gives up, and the caller's assert then
		// fails with null as the actual value.
		ResponseStatus? status = null;
		AuthenticatedClient client = TurboNet.instance.InstantiateAuthenticatedClient(user);
		client.UpdateUser(username, () => status = ResponseStatus.SUCCESS, (s, m) => status = s);
		Pump(() => status != null, client);
		return status;
	}

	static User LogIn(string playerId, string username)
	{
		User user = LogIn(playerId);
		Assert.Equal(ResponseStatus.SUCCESS, UpdateUser(user, username));
		user.username = username;
		return user;
	}

	static FileCacheStatus? Refresh<T>(FileCached<T> cached) where T : class
	{
		FileCacheStatus? ended = null;
		var listener = new FileCacheListener((f, s, m) => ended = s);
		cached.RefreshNow(listener);
		Pump(() => ended != null, listener);
		return ended;
	}

	static void Upload(User user, string boardId, long score, byte[] replay)
	{
		TurboNet net = TurboNet.instance;
		net.ConnectUser(user);
		string blob = Path.GetTempFileName();
		File.WriteAllBytes(blob, replay);
		// Taking the last upload time first means an earlier upload to the same board cannot end
		// the wait below; only a newer upload of this board does.
		DateTime before = net.leaderboardManager.lastUploadedScoreTime;
		net.AddScore(new[] { boardId }, new[] { "Test" }, blob, score, null, null, null);
		Assert.True(RunUntil(() => net.leaderboardManager.lastUploadedBoardId == boardId && net.leaderboardManager.lastUploadedScoreTime > before));
	}

	// Starts a request and polls until it succeeds; a failure ends the wait with its message.
	static void Request(Pollable poller, Action<Action, Action<ResponseStatus, string>> start)
	{
		string failure = null;
		bool succeeded = false;
		start(() => succeeded = true, (s, m) => failure = s + " " + m);
		Pump(() => succeeded || failure != null, poller);
		Assert.True(succeeded, failure);
	}

	// What a menu's prefab holds: each serialized (or public) component or object field of the game's own
	// classes gets one, on a child named after the field.
	static T Wire<T>(T target) where T : Component
	{
		// Walks the type and its base types while they belong to the game's assembly (the one
		// holding JamMain), so engine base classes are skipped, and DeclaredOnly visits each field
		// once, at the type declaring it.
		for (Type type = target.GetType(); type.Assembly == typeof(JamMain).Assembly; type = type.BaseType)
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && field.GetValue(target) == null
					&& (field.FieldType == typeof(GameObject) || field.FieldType.IsSubclassOf(typeof(Component)))) {
					// Only public or SerializeField fields that are still null and hold a
					// GameObject or a component reach here, so fields already set are kept.
					var child = new GameObject(field.Name);
					child.transform.parent = target.transform;
					// A GameObject field gets the child itself; a component field gets that
					// component added to the child and wired in turn, e.g. a NoConnection field
					// named noConnection becomes a child noConnection carrying a wired
					// NoConnection.
					field.SetValue(target, field.FieldType == typeof(GameObject) ? child : Wire(child.AddComponent(field.FieldType)));
				}
		return target;
	}

	static ChallengeManager ChallengeManagerOf(User user)
	{
		// Connecting here also makes this the connected user, so after two calls the second user
		// is the one whose challenges ChallengeController lists.
		TurboNet.instance.ConnectUser(user);
		return new ChallengeManager(TurboNet.instance.game, TurboNet.instance.platform, "0.7", user);
	}

	static string FirstTrack(ChallengeManager m)
	{
		ChallengeManager.GetLevelsResponse levels = null;
		// GetLevels returns the object to poll; its failure callback is empty, so a failed fetch
		// shows up as the assert failing.
		Assert.True(Pump(() => levels != null, m.GetLevels(r => levels = r, s => { })));
		return new ChallengeTrack(levels.levels[0].id, levels.levels[0].name, 1).Serialize();
	}

	// A race's score and replay, then the finish.
	static FinishChallengeResult Race(ChallengeManager m, string challengeId, long score, string taunt = null)
	{
		FinishChallengeResult finished = null;
		// fail.Invoke passes the failure action as a method group, which converts to the failure
		// delegate type that UpdateChallenge and FinishChallenge take.
		Request(m, (ok, fail) => m.UpdateChallenge(challengeId, score, 800, new byte[] { 7 }, 40f, 120f, ok, fail.Invoke));
		Request(m, (ok, fail) => m.FinishChallenge(challengeId, taunt, 2, 11, r => { finished = r; ok(); }, fail.Invoke));
		return finished;
	}

	// The challenges that the game's controller, the connected user's, lists as invitations.
	static Challenge Invited()
	{
		bool listed = false;
		var listener = new RequestMakerListener(() => listed = true, () => { });
		ChallengeController.instance.RefreshChallenges(listener);
		Assert.True(Pump(() => listed, listener));
		return Assert.Single(ChallengeController.instance.GetChallengeList(Challenge.Status.Invited));
	}

	static ChallengeManager.Reward Claim(ChallengeManager m, string rewardId)
	{
		ChallengeManager.Reward reward = null;
		Request(m, (ok, fail) => m.ClaimReward(rewardId, r => { reward = r; ok(); }, (msg, missing) => fail(ResponseStatus.FAILED, msg)));
		return reward;
	}

	[Fact]
	public void LoginSetsAUsernameThatTheClientReadsBackAndAnotherUserCannotTake()
	{
		User gina = LogIn("p-gina", "gina");
		User hal = LogIn("p-hal");
		Assert.NotEqual(gina.userId, hal.userId);
		// The name differs from gina only in case and is still refused as another user's, so names
		// are compared without case.
		Assert.Equal(ResponseStatus.BELONGS_TO_OTHER_USER, UpdateUser(hal, "GINA"));

		Client client = TurboNet.instance.InstantiateClient();
		Client.UserData data = null;
		client.GetUserWithId(gina.userId, d => data = d, (s, m) => { });
		Assert.True(Pump(() => data != null, client));
		Assert.Equal("gina", data.username);
		Assert.Equal(1, data.level);
	}

	[Fact]
	public void UploadedScoresComeBackOnTheWorldBoardBestFirstWithRanksAndReplay()
	{
		// A fresh board id per run keeps scores from other tests off this board.
		string board = "net-test-" + Guid.NewGuid().ToString("N");
		User alice = LogIn("p-alice", "alice"), bob = LogIn("p-bob", "bob");
		Upload(alice, board, 5000, new byte[] { 1, 2, 3 });
		Upload(bob, board, 4000, new byte[] { 4, 5 });

		Leaderboard page = null;
		LeaderboardManager.CachedLeaderboard cached = TurboNet.instance.leaderboardManager.FetchWorldLeaderboard(board);
		cached.onUpdate = p => page = p;
		Assert.True(Pump(() => page != null, cached));
		// Bob's 4000 sorts ahead of Alice's 5000, so on this board a lower score is the better
		// one.
		Assert.Equal(new[] { bob.userId, alice.userId }, page.GetSortedList().Select(h => h.userId));
		Assert.Equal("bob", page.GetSortedList()[0].username);

		CachedBoardRanks ranks = TurboNet.instance.jamManager.GetCachedBoardRanks(board);
		Assert.Equal(FileCacheStatus.Success, Refresh(ranks));
		// Rank 0 is the top place, held by bob, the user Upload connected last and the one with
		// the best score.
		Assert.Equal(0, ranks.Get().GetRankByBoardId(board).rank);
		Assert.Equal(2, ranks.Get().GetRankByBoardId(board).numberOfScores);
		ranks.SetBoardIds(new[] { board, board + "-empty" });
		Assert.Equal(FileCacheStatus.Success, Refresh(ranks));
		Assert.Null(ranks.Get().GetRankByBoardId(board + "-empty").rank);

		byte[] replay = null;
		Client client = TurboNet.instance.InstantiateClient();
		client.RequestBlob(board, bob.userId, b => replay = b, e => { });
		Assert.True(Pump(() => replay != null, client));
		Assert.Equal(new byte[] { 4, 5 }, replay);
	}

	[Fact]
	public void EachUserOfTheDeviceKeepsAndUploadsHisOwnBestScore()
	{
		string board = "net-test-" + Guid.NewGuid().ToString("N");
		User gina = LogIn("p-gina", "gina"), hal = LogIn("p-hal", "hal");
		TurboNet net = TurboNet.instance;
		net.ConnectUser(gina);
		net.AddScore(new[] { board }, new[] { "Test" }, null, 4000, null, null, null);   // hal takes the device before it uploads
		Upload(hal, board, 5000, new byte[] { 1 });
		LeaderboardPanel friends = new GameObject("Friends").AddComponent<LeaderboardPanel>();
		// The panel's list comes from the device's local best for the board, which is hal's 5000
		// after his upload, and holds that single entry.
		Assert.Equal(5000, Assert.Single(friends.InsertMissingSelf(net.GetLocalScores().FindScore(board)).items).score);

		net.ConnectUser(gina);
		// Reconnecting gina lets her 4000, left unsent above, go out; NextToUpload returning null
		// means nothing is left to send.
		Assert.True(RunUntil(() => net.GetLocalScores().NextToUpload() == null));
		Leaderboard page = null;
		LeaderboardManager.CachedLeaderboard cached = net.leaderboardManager.FetchWorldLeaderboard(board);
		cached.onUpdate = p => page = p;
		Assert.True(Pump(() => page != null, cached));
		Assert.Equal(new[] { (gina.userId, 4000L), (hal.userId, 5000L) }, page.GetSortedList().Select(h => (h.userId, h.score)));
	}

	[Fact]
	public void JamRoundHasOpenLevelsAndAPremiumPurchaseWithoutASaleIsRefused()
	{
		TurboNet.instance.ConnectUser(LogIn("p-carol", "carol"));
		JamManager jam = TurboNet.instance.jamManager;
		Assert.Equal(FileCacheStatus.Success, Refresh(jam.cachedJamRound));
		Assert.Equal(3, jam.jamRound.levels.Length);
		Assert.Equal(JamRound.Phase.OPEN, jam.jamRound.GetPhaseFromCurrentTime());

		// The game logs every request TurboNet refuses.
		string refusal = null;
		Action<string, string, LogType> onLog = (message, trace, type) =>
			refusal = message.Contains("jam/purchasepremiumrounds: FAILED") ? message : refusal;
		Debug.logged += onLog;
		try
		{
			// Buys 3 premium rounds with a receipt that matches no sale; premiumJam is polled
			// until the refusal shows in the log.
			jam.premiumJam.SavePurchase(3, new PurchaseReceipt(Purchases.Store.Google, "receipt of no sale"));
			Assert.True(Pump(() => refusal != null, jam.premiumJam));
		}
		finally
		{
			Debug.logged -= onLog;
		}
		Assert.Equal(FileCacheStatus.Success, Refresh(jam.cachedJamRound));
		Assert.Equal(0, jam.jamRound.premiumRoundsLeft);
	}

	[Fact]
	public void JamRoundIsReadBackFromItsFileWhenTheServerIsGone()
	{
		User carol = LogIn("p-carol", "carol");
		TurboNet.instance.ConnectUser(carol);
		Assert.Equal(FileCacheStatus.Success, Refresh(TurboNet.instance.jamManager.cachedJamRound));
		string roundId = TurboNet.instance.jamManager.jamRound.id;
		server.Stop();
		FrameLoop.Reset();   // the game starts again, offline

		TurboNet.instance.ConnectUser(carol);
		JamManager jam = TurboNet.instance.jamManager;
		Assert.Equal(roundId, jam.jamRound.id);
		Assert.Equal(3, jam.jamRound.levels.Length);

		jam.cachedJamRound.MarkOutOfDate();   // saved long ago: the Jam menu fetches it again, and can't
		// Created inactive, so it is wired and given the current round before it is activated
		// further down.
		var menu = MonoSingleton<MenuSystem>.instance.CreateMenu<JamMain>(active: false);
		menu.addBackButton = false;
		Wire(menu);
		Func<string, object> field = name => typeof(JamMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
		Wire(((GameObject)field("templateLevelButton")).AddComponent<JamMainLevelButton>()).menuButton.arguments.Add("0");
		menu.InitWithCurrentRound();
		menu.gameObject.SetActive(true);
		var panel = (NoConnection)field("noConnection");
		// The out-of-date round makes the menu fetch again; with the server gone, that attempt
		// ends with the NoConnection panel visible and the saved round kept.
		Assert.True(RunUntil(() => panel.isVisible));
		Assert.Equal(roundId, jam.jamRound.id);
	}

	[Fact]
	public void TrackDownloaderWritesTheServedJamTrackWhereTheGameReadsItButNoFileForAMissingOne()
	{
		TurboNet.instance.ConnectUser(LogIn("p-dave", "dave"));
		JamManager jam = TurboNet.instance.jamManager;
		Assert.Equal(FileCacheStatus.Success, Refresh(jam.cachedJamRound));
		JamRound.Level level = jam.jamRound.levels[1];
		File.Delete(level.trackPath);

		bool downloaded = false;
		var downloader = new TrackDownloader();
		downloader.DownloadTrack(level.CreateTrackDescriptor(), () => downloaded = true, e => { });
		Assert.True(Pump(() => downloaded, downloader));
		var expected = new MemoryStream();
		// The expected bytes are the level's .trk entry, unpacked from its zip under streaming
		// assets.
		using (FileStream zip = File.OpenRead(Path.Combine(Application.streamingAssetsPath, "Tracks", level.id + ".zip")))
			Assert.True(ZipUtil.UnpackFile(level.id + ".trk", zip, expected));
		Assert.Equal(expected.ToArray(), File.ReadAllBytes(level.trackPath));

		// For a level the server has no track for, the download ends in the error callback and no
		// track file is left behind.
		var missing = new JamRound.Level { id = "no-such-level", name = "None", boardId = new BoardId("jam-none"), laps = 1 };
		File.Delete(missing.trackPath);
		string error = null;
		downloader.DownloadTrack(missing.CreateTrackDescriptor(), () => { }, e => error = e);
		Assert.True(Pump(() => error != null, downloader));
		Assert.False(missing.hasTrackFile);

		TrackDescriptor career = Divisions.instance.divisions[1].tracks[0];
		File.Delete(career.pathRemoteContent);
		downloaded = false;
		downloader.DownloadTrack(career, () => downloaded = true, e => { });
		Assert.True(Pump(() => downloaded, downloader));
		Assert.Equal(File.ReadAllBytes(career.pathLocalContent), File.ReadAllBytes(career.pathRemoteContent));
	}

	[Fact]
	public void PvpChallengeReachesTheOpponentWhoseWinIsRewardedOnce()
	{
		User erin = LogIn("p-erin", "erin"), frank = LogIn("p-frank", "frank");
		ChallengeManager e = ChallengeManagerOf(erin), f = ChallengeManagerOf(frank);
		Challenge created = null;
		Request(e, (ok, fail) => e.CreateChallenge(new Challenge.User { userId = frank.userId }, FirstTrack(e), 120f, c => { created = c; ok(); }, fail));
		Race(e, created.challengeId, 50000, "beat that");

		Challenge invited = Invited();   // the game's controller is frank's, the user connected last
		Assert.Equal(created.challengeId, invited.challengeId);
		Assert.Equal(erin.userId, invited.opponent.userId);
		Assert.Equal("beat that", invited.opponentTaunt);
		Assert.False(invited.bonusMultiplier > 1f);

		// Frank's 45000 beats erin's 50000, the lower score winning again, and his reward takes
		// him from level 1 to level 2.
		FinishChallengeResult finished = Race(f, invited.challengeId, 45000);
		ChallengeManager.Reward reward = Claim(f, finished.rewardId);
		bool? missingReward = null;
		// Claiming the same reward a second time fails with the missing flag set, so a win pays
		// out once.
		f.ClaimReward(finished.rewardId, r => missingReward = false, (m, missing) => missingReward = missing);
		Assert.True(Pump(() => missingReward != null, f));
		Assert.True(reward.won);
		Assert.Equal(new[] { 1L, 2L }, new[] { reward.oldLevel, reward.newLevel });
		Assert.True(missingReward);
	}

	[Fact]
	public void RematchIsAMegaShowdownWhoseWinnerGetsTheMultipliedReward()
	{
		User gwen = LogIn("p-gwen", "gwen"), hugo = LogIn("p-hugo", "hugo");
		ChallengeManager g = ChallengeManagerOf(gwen), h = ChallengeManagerOf(hugo);
		Challenge first = null, rematch = null;
		Request(g, (ok, fail) => g.CreateChallenge(new Challenge.User { userId = hugo.userId }, FirstTrack(g), 120f, c => { first = c; ok(); }, fail));
		Race(g, first.challengeId, 50000);
		Race(h, first.challengeId, 45000);
		// After both have raced the first challenge, gwen continues it on the same level, and the
		// rematch reaches hugo as an invitation.
		Request(g, (ok, fail) => g.ContinueChallenge(first, first.level, 120f, c => { rematch = c; ok(); }, fail));
		Race(g, rematch.challengeId, 50000);

		Challenge invited = Invited();
		Assert.Equal(rematch.challengeId, invited.challengeId);
		Assert.True(invited.bonusMultiplier > 1f);   // the game's mega-showdown check
		ChallengeManager.Reward reward = Claim(h, Race(h, rematch.challengeId, 45000).rewardId);
		Assert.Equal(invited.bonusMultiplier, reward.expMultiplier);
		// The multiplier is cast to long before it multiplies the sum; e.g. score 300, win bonus
		// 100 and finish bonus 50 with multiplier 2 give a total of 900.
		Assert.Equal((reward.expScore + reward.expWinBonus + reward.expFinishBonus) * (long)reward.expMultiplier, reward.expTotal);
	}
}
