/*
 * Lets the player pick a PvP opponent. Init ties the menu to a PvPChallengesMenu that owns the
 * challenge list, plus callbacks for a chosen friend and for random matchmaking. Every frame,
 * Update asks that menu to poll for a refresh and compares its modification stamp with the copy
 * kept here, pushing the challenges into the friend list only when the two differ. Button handlers
 * take their data from the click event's arguments. Back navigation bypasses the base menu and
 * hands control to ChallengeController.
 */
using System;
using Drasania;
using Drasania.Net;
using User = Drasania.Net.Challenge.User;
using Status = Drasania.Net.Challenge.Status;
using UnityEngine;

public class PVPChooseOpponent : Menu
{
    [SerializeField]
    PVPChooseOpponentScroll friendList;
    public Action onRandomMatchmaking;

    private PvPChallengesMenu challengesMenu;
    private Action<User> onSelectedOpponent;

    /// <summary>
    /// The last stamp pushed to the friend list. UpdateChallenges resets it so each change is
    /// applied only once.
    /// </summary>
    long challengeListModificationDate;

    /// <summary>
    /// Must run before the first Update, because Update dereferences challengesMenu without a null
    /// check.
    /// </summary>
    public void Init(PvPChallengesMenu challengesMenu, Action<User> onSelectedOpponent, Action onRandomMatchmaking)
    {
        this.challengesMenu = challengesMenu;
        this.onSelectedOpponent = onSelectedOpponent;
        this.onRandomMatchmaking = onRandomMatchmaking;

        challengeListModificationDate = challengesMenu.challengeListModificationDate;

        UpdateChallenges();
    }

    void OnClickAddFriend()
    {
        var popupSystem = PopupSystem.instance;
        var popup = popupSystem.CreatePopup<FindFriend>("FindFriend");
        popup.onClickClose += OnCloseFindFriendPopup;
        popupSystem.Push(popup);
    }

    void OnCloseFindFriendPopup(bool hasChanged)
    {
        if (hasChanged)
        {
            friendList.Refresh();
        }
    }

    void OnClickRefresh(MenuButton.ClickEvent evnt)
    {
        friendList.Refresh();
    }

    void OnClickPlayFriend(MenuButton.ClickEvent evnt)
    {
        string id = evnt.arguments[0];
        // A non-empty stored debug user id replaces whichever friend was clicked.
        if(!string.IsNullOrEmpty(DebugSettings.instance.storedUserId))
        {
            id = DebugSettings.instance.storedUserId;
        }

        // Only followed users can be challenged. Otherwise an error is logged and
        // onSelectedOpponent is never called.
        var profile = TurboNet.instance.followings.GetUser(id);
        if (profile == null)
        {
            Debug.LogError("Not following user " + id);
            return;
        }

        var user = new User(profile.userId, profile.facebookId, 
            profile.twitterId, profile.twitterHandle, profile.realName, 
            profile.name, profile.level, profile.paragon, profile.levelProgress );
        onSelectedOpponent(user);
    }

    void OnClickPokeFriend(MenuButton.ClickEvent evnt)
    {
        string userId = evnt.arguments[0];
        string index = evnt.arguments[1];
        int parsedIndex;
        // Argument 0 is the user id and argument 1 the list index. An unparsable index aborts
        // before anything is poked.
        if(!Int32.TryParse(index, out parsedIndex))
        {
            Debug.LogError("Invalid arguments for poke!");
            return;
        }

        // Pokes only the first challenge that is waiting for an opponent and whose opponent id
        // matches, then hides the poke control on the list item at the passed index.
        var list = ChallengeController.instance.GetChallengeList(Status.WaitingForOpponent);
        for (int i = 0; i < list.Count; ++i)
        {
            if(list[i].opponent.userId == userId)
            {
                ChallengeController.instance.PokeChallenge(list[i]);
                var listItem = friendList.GetItem(parsedIndex);
                if(listItem != null)
                {
                    listItem.HidePoke();
                }
                else
                {
                    Debug.LogError("Couldn't find poked list item!");
                }
                return;
            }
        }

        Debug.LogError("Couldn't find friend among the pokable!");
    }

    void OnClickRandomOpponent(MenuButton.ClickEvent evnt)
    {
        onRandomMatchmaking();
    }
    void OnClickProfile(MenuButton.ClickEvent e)
    {
        if (e.arguments.Count > 0)
        {
            PlayerProfilePopup.Show(e.arguments[0]);
        }
    }

    protected override void Update()
    {
        base.Update();

        challengesMenu.PollChallengeRefresh();

        if(challengeListModificationDate != challengesMenu.challengeListModificationDate)
        {
            UpdateChallenges();
        }
    }

    void UpdateChallenges()
    {
        friendList.UpdateChallenges(challengesMenu.challenges);
        challengeListModificationDate = challengesMenu.challengeListModificationDate;
    }
    
    /// <summary>
    /// Forwards pause events to the challenges menu, which this menu depends on for polling.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        challengesMenu.OnApplicationPause(pause);
    }

    /// <summary>
    /// Routes the back button to the same ChallengeController transition as DoBack, skipping the
    /// base handling.
    /// </summary>
    protected override void OnClickBack()
    {
        DoBack();
    }

    protected override void DoBack()
    {
        ChallengeController.instance.TransitionBack();
    }
}
