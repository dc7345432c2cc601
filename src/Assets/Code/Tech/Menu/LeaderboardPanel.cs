/*
 * Keeps a list of rows (items) built by chaining Clear, the Insert methods and the Show flags,
 * each of which returns the panel. Every Insert re-sorts and re-ranks the list at once, while
 * nothing on screen changes until ApplyChanges. Init must run first, since it hides the row
 * template and saves the scroll start that ScrollToTopInstant returns to. Rows are cloned from the
 * template on demand, then reused and hidden rather than destroyed. Update watches the scroll
 * position and asks onLoadMoreRequest for more once per remote board.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;
using UnityEngine;
using LeaderboardItem = Drasania.Net.Leaderboard.LeaderboardItem;

/* One leaderboard tab of TrackLeaderboard: a scrolling list of rows made from a row template. The
 * Insert calls gather the items, ApplyChanges shows them. Scrolling to the end asks for the next page.
 */
public class LeaderboardPanel : MonoBehaviour
{
	public enum Type
	{
		Career,
		Jam,
		JamCombined
	}

	[SerializeField] private GameObject rowTemplate;
	[SerializeField] private float rowHeight = 80f;
	[SerializeField] private UIScrollView scrollView;
	[SerializeField] private GameObject emptyMessage;
	[SerializeField] private GameObject notPlayedYet;
	[SerializeField] private GameObject friendFinder;
	[SerializeField] private GameObject retry;

	public Type type;
	public bool enablePlay = true;
	public Action<Leaderboard> onLoadMoreRequest;
	/// <summary>
	/// The board last passed to InsertRemoteBoard; Clear keeps it, so Update can still page on from
	/// it.
	/// </summary>
	public Leaderboard lastRemoteLeaderboard { get; private set; }
	public bool isShowingRetry { get; private set; }
	public readonly List<LeaderboardItem> items = new List<LeaderboardItem>();

	private readonly List<GameObject> rows = new List<GameObject>();
	private bool showMessageIfEmpty;
	private bool showNotPlayedYet;
	private bool showFriendFinder;
	/// <summary>
	/// The board for which more was last requested; Update asks again only after a different board
	/// has arrived.
	/// </summary>
	private Leaderboard loadMoreRequestedFor;
	private Vector3 scrollStart;
	private Vector2 clipStart;

	public void Init()
	{
		if (rowTemplate != null)
			rowTemplate.SetActive(false);
		if (scrollView != null)
		{
			scrollStart = scrollView.transform.localPosition;
			UIPanel clip = scrollView.GetComponent<UIPanel>();
			if (clip != null)
				clipStart = clip.clipOffset;
		}
		ShowRetry(false);
	}

	public void SetLeaderboardActive(bool active, bool instant = false)
	{
		// Setting the state the panel already has does nothing, so the push-in animation plays
		// only when the panel actually turns on.
		if (active == gameObject.activeSelf)
			return;
		gameObject.SetActive(active);
		if (active && !instant)
			MenuAnimation.PlayAnimations(gameObject, MenuAnimation.Direction.PushIn, 0f);
	}

	public LeaderboardPanel Clear()
	{
		items.Clear();
		// Clear empties the items and flags but keeps the row objects and the last remote board.
		showMessageIfEmpty = showNotPlayedYet = showFriendFinder = false;
		return this;
	}

	public LeaderboardPanel InsertRemoteBoard(Leaderboard board)
	{
		lastRemoteLeaderboard = board;
		string myUserId = PublicProfile.GetMe().userId;
		foreach (Highscore highscore in board)
		{
			// A user already in the list, e.g. from an earlier page or from InsertMissingSelf,
			// keeps the row it has.
			if (items.Exists(i => i.userId == highscore.userId))
				continue;
			items.Add(new LeaderboardItem {
				type = highscore.userId == myUserId ? LeaderboardItem.ItemType.You : highscore.isFriend ? LeaderboardItem.ItemType.Friend : LeaderboardItem.ItemType.Player,
				userId = highscore.userId,
				name = string.IsNullOrEmpty(highscore.username) ? highscore.name : highscore.username,
				facebookId = highscore.facebookId,
				twitterId = highscore.twitterId,
				twitterHandle = highscore.twitterHandle,
				score = highscore.score,
				isFriend = highscore.isFriend
			});
		}
		return Rank();
	}

	// Adds (or improves) the player's own row from a score made on this device.
	public LeaderboardPanel InsertMissingSelf(LocalScores.Score ownScore)
	{
		if (ownScore == null)
			return this;
		LeaderboardItem mine = items.Find(i => i.type == LeaderboardItem.ItemType.You);
		if (mine == null)
		{
			PublicProfile me = PublicProfile.GetMe();
			mine = new LeaderboardItem { type = LeaderboardItem.ItemType.You, userId = me.userId, name = me.name, facebookId = me.facebookId, twitterId = me.twitterId, twitterHandle = me.twitterHandle };
			items.Add(mine);
		}
		// Lower scores are better, so the local score only replaces a worse one: 65000 on the
		// board and 62000 here gives 62000.
		if (!mine.score.HasValue || ownScore.score < mine.score.Value)
			mine.score = ownScore.score;
		return Rank();
	}

	// Adds the player's Facebook friends who have no score on the board yet.
	public LeaderboardPanel InsertMissingFacebookFriends()
	{
		if (!TurboNet.instance.IsAuthenticated())
			return this;
		FacebookFriendManager friends = TurboNet.instance.InstantiateAuthenticatedClient().facebookFriendManager;
		IList<string> ids = friends != null ? friends.GetFriendIds() : null;
		if (ids == null)
			return this;
		// Friends already listed under their Facebook id are skipped. The others get rows without
		// a score, so Rank puts them last with rank 0.
		foreach (string id in ids)
			if (!items.Exists(i => i.facebookId == id))
				items.Add(new LeaderboardItem { type = LeaderboardItem.ItemType.MissingFriend, facebookId = id, name = friends.GetFriendName(id), isFriend = true });
		return Rank();
	}

	// Made-up rows for trying the layout, when the debug settings ask for them.
	public LeaderboardPanel InsertTestData(int friends, int others)
	{
		DebugSettings debug = DebugSettings.instance;
		if (!debug.insertLeaderboardFacebookTestData && !debug.insertLeaderboardTwitterTestData)
			return this;
		// E.g. friends 2 and others 3 gives five rows with ids test-0 to test-4 and scores 60000
		// to 63000 in steps of 750; the first two are friends.
		for (int i = 0; i < friends + others; i++)
			items.Add(new LeaderboardItem {
				type = i < friends ? LeaderboardItem.ItemType.Friend : LeaderboardItem.ItemType.Player,
				userId = "test-" + i,
				name = "Test rider " + (i + 1),
				facebookId = debug.insertLeaderboardFacebookTestData ? "test-fb-" + i : null,
				twitterId = debug.insertLeaderboardTwitterTestData ? "test-tw-" + i : null,
				score = 60000 + 750 * i,
				isFriend = i < friends
			});
		return Rank();
	}

	public LeaderboardPanel ShowMessageIfEmpty(bool show)
	{
		showMessageIfEmpty = show;
		return this;
	}

	public LeaderboardPanel ShowNotPlayedYet(bool show)
	{
		showNotPlayedYet = show;
		return this;
	}

	public LeaderboardPanel ShowFriendFinder(bool show)
	{
		showFriendFinder = show;
		return this;
	}

	public void ShowRetry(bool show)
	{
		isShowingRetry = show;
		SetActive(retry, show);
	}

	// Scored rows by score (lowest time first), then the rows without a score.
	private LeaderboardPanel Rank()
	{
		// LINQ's OrderBy is stable, so equal scores keep their current order; e.g. scores [none,
		// 61000, 60000] become 60000, 61000, none.
		List<LeaderboardItem> sorted = items.OrderBy(i => i.score.HasValue ? 0 : 1).ThenBy(i => i.score.GetValueOrDefault()).ToList();
		items.Clear();
		items.AddRange(sorted);
		// Scored rows come first, so a rank is simply position + 1, and ties get consecutive
		// ranks; rank 0 shows as "-".
		for (int i = 0; i < items.Count; i++)
			items[i].rank = items[i].score.HasValue ? i + 1 : 0;
		return this;
	}

	public void ApplyChanges(bool instant)
	{
		SetActive(emptyMessage, showMessageIfEmpty && items.Count == 0);
		// The not-played-yet hint shows whenever the list has no row of type You.
		SetActive(notPlayedYet, showNotPlayedYet && !items.Exists(i => i.type == LeaderboardItem.ItemType.You));
		SetActive(friendFinder, showFriendFinder);
		if (rowTemplate == null)
			return;
		// Rows only grow; rows left over from a longer earlier list are hidden in the loop below.
		while (rows.Count < items.Count)
		{
			GameObject row = (GameObject)Instantiate(rowTemplate);
			GameObjectTools.AddChild(rowTemplate.transform.parent, row.transform);
			rows.Add(row);
		}
		for (int i = 0; i < rows.Count; i++)
		{
			rows[i].SetActive(i < items.Count);
			if (i < items.Count)
				ShowItem(rows[i], items[i], i);
		}
		// Only an instant apply snaps the scroll view back inside its bounds here.
		if (instant)
			RestrictWithinBounds(true);
	}

	private void ShowItem(GameObject row, LeaderboardItem item, int index)
	{
		// Rows stack downward from the template: index 3 with rowHeight 80 sits 240 units below
		// it.
		row.transform.localPosition = rowTemplate.transform.localPosition + new Vector3(0f, -rowHeight * index, 0f);
		SetLabel(row, "Rank", item.rank > 0 ? item.rank.ToString() : "-");
		SetLabel(row, "Name", string.IsNullOrEmpty(item.name) ? "<Missing Nickname>" : item.name);
		SetLabel(row, "Score", item.score.HasValue ? RaceTimeUtil.FormatScore(item.score.Value, "N/A") : string.Empty);
		List<string> arguments = item.ToArguments();
		foreach (MenuButton button in row.GetComponentsInChildren<MenuButton>(true))
		{
			// Each button gets its own copy of the arguments, in ToArguments order.
			button.arguments = new List<string>(arguments);
			// Play and Profile need a user id, so missing-friend rows hide them; Watch needs a
			// score.
			if (button.name == "Play")
				button.gameObject.SetActive(enablePlay && item.userId != null);
			else if (button.name == "Watch")
				button.gameObject.SetActive(item.score.HasValue);
			else if (button.name == "Profile")
				button.gameObject.SetActive(item.userId != null);
		}
	}

	private static void SetLabel(GameObject row, string name, string text)
	{
		// A row without a child of that name, or without a UILabel on it, is left as it is.
		Transform child = row.transform.Find(name);
		UILabel label = child != null ? child.GetComponent<UILabel>() : null;
		if (label != null)
			label.text = text;
	}

	private static void SetActive(GameObject obj, bool active)
	{
		if (obj != null)
			obj.SetActive(active);
	}

	public void RestrictWithinBounds(bool instant)
	{
		if (scrollView != null)
			scrollView.RestrictWithinBounds(instant);
	}

	public void ScrollToTopInstant()
	{
		if (scrollView == null)
			return;
		// Returns to the position and clip offset saved by Init.
		scrollView.transform.localPosition = scrollStart;
		UIPanel clip = scrollView.GetComponent<UIPanel>();
		if (clip != null)
			clip.clipOffset = clipStart;
	}

	// Plays against (or watches) the chosen row's replay; the player's own row falls back on the replay kept on this device.
	public static void WatchOrPlay(ReplayDownloader replayDownloader, TrackDescriptor track, string boardId, Profile profile, LeaderboardItem.ItemType type, long? score, GameSystemSettings settings)
	{
		bool isJam = track.isJamTrack;
		// Only jam tracks have a cached replay path; other tracks pass null.
		string cacheFilepath = isJam ? TurboNet.instance.jamManager.GetCachedReplayPath(boardId, profile.userId) : null;
		// The player's own row, or any row without a score, lets the downloader fall back on the
		// local score.
		bool fallbackOnLocalScore = type == LeaderboardItem.ItemType.You || !score.HasValue;
		replayDownloader.DownloadAndPlayReplay(track, boardId, profile, settings, isJam ? GameSystem.GameMode.Jam : GameSystem.GameMode.ReplayAttack, fallbackOnLocalScore, cacheFilepath);
	}

	// Asks for the next page once the end of the list shows.
	void Update()
	{
		if (onLoadMoreRequest == null || lastRemoteLeaderboard == null || loadMoreRequestedFor == lastRemoteLeaderboard || scrollView == null)
			return;
		UIPanel clip = scrollView.GetComponent<UIPanel>();
		// A clip region with no height gives no bottom edge to compare against, so nothing is
		// asked.
		if (clip == null || clip.baseClipRegion.w <= 0f)
			return;
		Bounds bounds = NGUIMath.CalculateRelativeWidgetBounds(scrollView.transform);
		// Bottom of the visible area is the centre y plus the offset minus half the height; e.g. y
		// 0, offset -100 and height 400 gives -300.
		float clipBottom = clip.baseClipRegion.y + clip.clipOffset.y - clip.baseClipRegion.w * 0.5f;
		// Fires once the lowest content is less than one row below that edge.
		if (bounds.min.y + rowHeight >= clipBottom)
		{
			loadMoreRequestedFor = lastRemoteLeaderboard;
			onLoadMoreRequest(lastRemoteLeaderboard);
		}
	}
}
