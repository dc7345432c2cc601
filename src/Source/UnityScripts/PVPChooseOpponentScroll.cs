/*
 * Lists the players the user follows and marks which of them can be poked. Refresh asks TurboNet's
 * followings to reload and sets waitingForFollowings, and Update, after the base scroll logic,
 * calls Show once that reload has ended. UpdateChallenges rebuilds the pokable set of opponent ids
 * from the challenges and also calls Show. Show sets the row count and a populateItems callback
 * that reads both the followed list and pokable, then builds the page with Init or refills it.
 */
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

// The followed players to challenge: a Play button for each, or a Poke button when a challenge already waits on them.
public class PVPChooseOpponentScroll : InfiniteScroll
{
	public class Item : MonoBehaviour
	{
		[SerializeField] private UILabel nameLabel;
		[SerializeField] private MenuButton playButton;
		[SerializeField] private MenuButton pokeButton;
		[SerializeField] private MenuButton profileButton;

		public Profile profile { get; private set; }

		/// <summary>
		/// Play and Poke are exclusive: canPoke shows Poke and hides Play. index is the row's
		/// position in the whole followed list, the same index GetItem takes.
		/// </summary>
		public void Setup(Profile profile, int index, bool canPoke)
		{
			this.profile = profile;
			if (nameLabel != null)
				nameLabel.text = profile.name;
			if (playButton != null)
			{
				playButton.SetArgument(0, profile.userId);
				playButton.gameObject.SetActive(!canPoke);
			}
			if (pokeButton != null)
			{
				pokeButton.SetArgument(0, profile.userId);
				pokeButton.SetArgument(1, index.ToString());
				pokeButton.gameObject.SetActive(canPoke);
			}
			if (profileButton != null)
				profileButton.SetArgument(0, profile.userId);
		}

		public void HidePoke()
		{
			if (pokeButton != null)
				pokeButton.gameObject.SetActive(false);
		}
	}

	private readonly HashSet<string> pokable = new HashSet<string>();
	private bool waitingForFollowings;

	// Fetches the followed players again; the list shows them when they arrive.
	public void Refresh()
	{
		Followings followings = TurboNet.instance.followings;
		if (followings == null)
			return;
		followings.Refresh();
		waitingForFollowings = true;
	}

	public void UpdateChallenges(List<Challenge> challenges)
	{
		pokable.Clear();
		foreach (Challenge challenge in challenges)
			if (challenge.status == Challenge.Status.WaitingForOpponent && challenge.opponent != null && challenge.CanPoke())
				pokable.Add(challenge.opponent.userId);
		Show();
	}

	public Item GetItem(int index)
	{
		// items hold only the page that starts at offset, so with offset 10, index 12 is items[2];
		// rows off the page or hidden give null.
		int i = index - offset;
		return i >= 0 && i < items.Count && items[i].activeSelf ? items[i].GetComponent<Item>() : null;
	}

	private void Show()
	{
		Followings followings = TurboNet.instance.followings;
		// With no followings object the list shows zero rows.
		List<Profile> friends = followings != null ? followings.followedUsers : new List<Profile>();
		totalNumberOfItems = friends.Count;
		populateItems = (first, count, itemList) =>
		{
			for (int i = 0; i < count; i++)
			{
				itemList[i].SetActive(true);
				// Objects made from the template may lack an Item component, so one is added the
				// first time.
				Item item = itemList[i].GetComponent<Item>() ?? itemList[i].AddComponent<Item>();
				Profile friend = friends[first + i];
				item.Setup(friend, first + i, pokable.Contains(friend.userId));
			}
			return count;
		};
		// The first call creates the page of objects; later calls only refill them.
		if (items.Count == 0)
			Init();
		else
			RepopulatePages();
	}

	protected override void Update()
	{
		base.Update();
		if (waitingForFollowings && !TurboNet.instance.followings.isRefreshing)
		{
			waitingForFollowings = false;
			Show();
		}
	}
}
