/*
 * Drives the track select menu. Start asks Divisions to check unlocks, then fills each track
 * button from the current division through SetTrackButton. That method sets the labels, state
 * sprites, lock and clickability for each button. Clicks pass through OnClickTrack, which takes
 * one entry from a PlayerPrefs count before calling ClickTrack. ClickTrack then opens a
 * leaderboard or starts a Career level, depending on the chosen game mode.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasania.Net;

public class TrackSelect : Menu 
{
	[SerializeField]
	private List<TrackSelectTrackButton> trackButtons;
	
	private Transform[] trackButtonTransforms;
	
	/// <summary>
	/// Aced flag per button index, kept so a later locked bonus button can show markers for the
	/// three tracks before it.
	/// </summary>
	bool[] aced;

	public void SetTrackButton(int index, TrackDescriptor trackDesc)
	{
		Transform button = trackButtons[index].transform;
		
		if (button == null)
		{
			Debug.LogError("Button not found: Item" + index);
			return;
		}
		
		trackButtonTransforms[index] = button;
		
		TrackSelectTrackButton track = trackButtons[index];

		track.nameLabel.text = trackDesc.name;
		track.nameLabel.enabled = trackDesc.unlocked;

		aced[index] = trackDesc.aced;
		
		// True for every regular track and for unlocked bonus tracks. Each disabled sprite is
		// shown exactly when its active counterpart is hidden.
		if ((trackDesc.bonusTrack && trackDesc.unlocked) || !trackDesc.bonusTrack)
		{
			track.spriteAce.SetActive(trackDesc.unlocked && trackDesc.aced);
			track.spriteAceDisabled.enabled = !track.spriteAce.activeSelf;
			
			track.spriteFinished.SetActive(trackDesc.unlocked && trackDesc.completed);
			track.spriteFinishedDisabled.enabled = !track.spriteFinished.activeSelf;
			
			if (trackDesc.bonusTrack)
			{
				track.bonus.SetActive(false); 
			}
		}
		else
		{
			track.spriteAce.SetActive(false);
			track.spriteAceDisabled.enabled = false;
			
			track.spriteFinished.SetActive(false);
			track.spriteFinishedDisabled.enabled = false;
			
			// A locked bonus track shows three markers taken from the aced flags of the three
			// previous indexes. This needs index to be at least 3, and those buttons must be set
			// before this one.
			track.one.SetActive(aced[index - 3]);
			track.oneDisabled.enabled = !track.one.activeSelf;

			track.two.SetActive(aced[index - 2]);
			track.twoDisabled.enabled = !track.two.activeSelf;

			track.three.SetActive(aced[index - 1]);
			track.threeDisabled.enabled = !track.three.activeSelf;
		}
		
		if(GameMode.chosenMode == GameSystem.GameMode.ReplayAttack)
		{
			track.spriteFinished.SetActive(false);
			track.spriteFinishedDisabled.enabled = false;
			track.spriteLeaderboard.enabled = trackDesc.unlocked;
		}
		else
		{
			track.spriteLeaderboard.enabled = false;
		}

		track.spriteLock.enabled = !trackDesc.unlocked;

		// Locked bonus tracks stay clickable so ClickTrack can show the locked popup for them.
		track.btnBackground.isEnabled = trackDesc.unlocked || trackDesc.bonusTrack;
		track.boxCollider.enabled = trackDesc.unlocked || trackDesc.bonusTrack;

		track.trackDesc = trackDesc;
	}

	void Awake()
	{
		trackButtonTransforms = new Transform[trackButtons.Count];
		aced = new bool[trackButtons.Count];

		Transform trackButtonsRoot = FindTransform("TrackButtons");

		// The loop covers 12 items in 4 columns and 3 rows. For i = 5 (column 1, row 1), push in
		// is 0.15 + 0.08 + 0.08 = 0.31, and the other delays are 0.02 × 2 + 0.02 × 1 = 0.06.
		for (int i = 0; i < 12; i++)
		{
			Transform trackButton = trackButtonsRoot.Find("Item" + i);
			MenuAnimation anim = trackButton.gameObject.GetComponent<MenuAnimation>();
			
			anim.sameInAndOutDelay = false;

			// Calculation explanation...
			// base + (col * 0.08) + (row * 0.08)
			anim.pushInDelay = 0.15f + (0.08f * (i % 4)) + (0.08f * (i / 4));

			// Calculation explanation...
			// base + (reversed col * 0.02) + (row * 0.02)
			// 3 - (i % 4) -> Reverse column
			anim.popInDelay = anim.popOutDelay = anim.pushOutDelay = 0.0f + (0.02f * ((3 - (i % 4)))) + (0.02f * (i / 4));
		}
	}
	
	public override void OnEnter()
	{
	}

	protected override void Start()
	{
		base.Start();
		
		var divisions = Divisions.instance;
		
		// Unlock state is refreshed before the current division's tracks are read, and each
		// track's trackNumber is used as its button index.
		divisions.CheckDivisionUnlocked();
		
		foreach (var track in divisions.currentDivision.tracks)
		{
			SetTrackButton(track.trackNumber, track);
		}
		
		UIPanel panel = this.GetComponent<UIPanel>();
		
		panel.Refresh();
	}
	
	void OnClickTrack(MenuButton.ClickEvent e)
	{
		// arguments[0] carries the button index as text.
		TrackDescriptor clickedDesc = trackButtons[int.Parse(e.arguments[0])].trackDesc;
		// Locked bonus tracks skip the count check below, because ClickTrack only shows a popup
		// for them.
		if (clickedDesc.bonusTrack && !clickedDesc.unlocked)
		{
			ClickTrack(int.Parse(e.arguments[0]));
			return;
		}
		if (PlayerPrefs.GetInt("wuxiantili") == 1)
		{
			ClickTrack(int.Parse(e.arguments[0]));
			return;
		}
		// Each start takes one from "TiLiNeed" and adds one to "addvalue". When nothing is left,
		// the popup is shown instead and no track opens.
		if (PlayerPrefs.HasKey("TiLiNeed") && (PlayerPrefs.GetInt("TiLiNeed") > 0))
		{
			PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") - 1);
			PlayerPrefs.SetInt("addvalue", PlayerPrefs.GetInt("addvalue") + 1);
		}
		else
		{
			PopupSystem popupSystem = PopupSystem.instance;

			BuyRocketsPopup buyRocketsPopup = popupSystem.CreatePopup<BuyRocketsPopup>("TiLiNeed");
			buyRocketsPopup.Initpopup( Language.Get("TiLiNeed"), null, Language.Get("TiLiNeed_desc_2"), null, null, "8");

			popupSystem.Push(buyRocketsPopup);
			return;
		}
		ClickTrack(int.Parse(e.arguments[0]));
	}
	
	void ClickTrack(int index)
	{
		TrackSelectTrackButton trackButton = trackButtons[index];
		
		TrackDescriptor trackDesc = trackButton.trackDesc;
		
		if (trackDesc.bonusTrack && !trackDesc.unlocked)
		{
			PopupSystem popupSystem = PopupSystem.instance;
			
			popupSystem.Push("BonusTrackLockedPopup");
			return;
		}
		
		// In ReplayAttack the click opens that track's leaderboard, and in Career it starts the
		// level. In any other mode nothing happens.
		if(GameMode.chosenMode == GameSystem.GameMode.ReplayAttack)
		{
			string analyticsTrackName = trackDesc.ToTrackNumberName();
			
			MenuSystem menuSystem = MenuSystem.instance;
			
			TrackLeaderboard trackLeaderboard = menuSystem.CreateMenu<TrackLeaderboard>();
			
			trackLeaderboard.Init(trackDesc, false, true);
			
			menuSystem.Push(trackLeaderboard);
			Debug.Log("______________________ analyticsTrackName=" + analyticsTrackName + "________ trackDesc=" + trackDesc);
		}
		else if(GameMode.chosenMode == GameSystem.GameMode.Career)
		{
			GameSystem.StartLevel(GameSystem.GameMode.Career, trackDesc, new GameSystemSettings());
		}
	}

	void OnClickPits()
	{
		MenuSystem.instance.Push("Pits");
	}

	void OnClickNeedTili()
	{
		if (PlayerPrefs.GetInt("wuxiantili") == 1)
		{
			Alert.Show(Language.Get("wuxiantili_ok"), Alert.Type.Ok);
		}
		else
		{
			PopupSystem popupSystem = PopupSystem.instance;

			BuyRocketsPopup buyRocketsPopup = popupSystem.CreatePopup<BuyRocketsPopup>("TiLiNeed");
			buyRocketsPopup.Initpopup(Language.Get("TiLiNeed"), null, Language.Get("TiLiNeed_desc_2"), null, null, "8");

			popupSystem.Push(buyRocketsPopup);
		}
	}

	void OnClickBuyRockets()
	{
		PopupSystem popupSystem = PopupSystem.instance;
		
		BuyRocketsPopup buyRocketsPopup = popupSystem.CreatePopup<BuyRocketsPopup>("BuyRockets");
		
		buyRocketsPopup.Init(false, "track_select");
		
		popupSystem.Push(buyRocketsPopup);
	}


	void OnClickdraw()
	{
		PopupSystem popupSystem = PopupSystem.instance;

		BuyRocketsPopup buyRocketsPopup = popupSystem.CreatePopup<BuyRocketsPopup>("draw");
		
		popupSystem.Push(buyRocketsPopup);
	}

	protected override void DoContextMenu()
	{
		MenuSystem.instance.Push("Options");
	}
	
	/// <summary>
	/// Picks the first unlocked, uncompleted track. Failing that, it picks the first completed
	/// track that is not aced, and otherwise a random index. For example, with [aced, completed,
	/// unlocked] the loop records 1, then stops at 2 and opens 2. It calls ClickTrack directly and
	/// uses list position as the button index.
	/// </summary>
	protected override void DoNextMenu()
	{
		int firstAvailableTrack = -1;
		int firstUncompletedTrack = -1;

		var tracks = Divisions.instance.currentDivision.tracks;
		for (int i = 0; i < tracks.Count; i++)
		{
			var track = tracks[i];
			if (!track.completed && track.unlocked)
			{
				firstUncompletedTrack = i;
				break;
			}
			else if (track.completed && !track.aced && firstAvailableTrack == -1)
			{
				firstAvailableTrack = i;
			}
		}

		if (firstUncompletedTrack >= 0)
		{
			ClickTrack(firstUncompletedTrack);
		}
		else if (firstAvailableTrack >= 0)
		{
			ClickTrack(firstAvailableTrack);
		}
		else
		{
			ClickTrack(UnityEngine.Random.Range(0, tracks.Count - 1));
		}
	}
}
