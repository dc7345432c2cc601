/*
 * Shows a scrollable board of PvP challenges fetched through ChallengeController, switching
 * between loading, empty and connection-failure views. Start and RefreshChallenges issue a request
 * whose listener is polled every frame from Update; on success PopulateChallengeBoard rebuilds the
 * lists and gives the scroll view a callback that fills pooled rows on demand. Play, delete and
 * poke clicks pass a row index that is looked up in visibleChallenges, so that list and the scroll
 * view's item count are kept in step whenever challenges are deleted or hidden. Resuming after a
 * pause longer than 60 seconds triggers another refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Drasania.Net;

public class PvPChallengesMenu : Menu
{
    [SerializeField]
    private InfiniteScroll scrollView;
    [SerializeField]
    private List<MenuButton> buttons;
    [SerializeField]
    private RefreshButton refreshButton;
    [SerializeField]
    private GameObject connectionFailedBox;
    [SerializeField]
    private GameObject loadingChallengesView;
    [SerializeField]
    private GameObject emptyChallengesView;

    /// <summary>
    /// Every fetched challenge in status order; visibleChallenges is the subset whose ids are not
    /// in the controller's hidden set, and row indexes refer to that subset.
    /// </summary>
    public readonly List<Challenge> challenges = new List<Challenge>();
    private List<Challenge> visibleChallenges = new List<Challenge>();
    /// <summary>
    /// Filled only inside the scroll view's populate callback, so it holds entries just for
    /// challenges that have been laid out in a row.
    /// </summary>
    private Dictionary<Challenge, PvPChallengesItem> challengeItems = new Dictionary<Challenge, PvPChallengesItem>();
    /// <summary>
    /// Non-null exactly while a refresh request is outstanding; it both blocks overlapping
    /// refreshes and is polled each frame so its callbacks can run.
    /// </summary>
    public RequestMakerListener refreshListener;
    /// <summary>
    /// Id of a challenge to scroll to and flag after the next population; it is cleared once that
    /// population has run.
    /// </summary>
    public string challengeToShow;
    public long challengeListModificationDate { get; private set; }

    private AvatarManager avatarManager = new AvatarManager();

    /// <summary>
    /// Real time of the first pause notification, or -1 while not paused.
    /// </summary>
    private float sleepTime = -1;

    public void Init(string challengeToShow)
    {
        this.challengeToShow = challengeToShow;
        // Zeroing the stored date makes the next population see a different modification date.
        challengeListModificationDate = 0;
    }

    protected override void Start()
    {
        base.Start();

        RefreshChallenges();
    }

    public void RefreshChallenges()
    {
        // A request is already in flight, and its callbacks will update the views when it
        // finishes.
        if (refreshListener != null)
        {
            return;
        }

        connectionFailedBox.SetActive(false);
        scrollView.gameObject.SetActive(true);

        refreshButton.state = RefreshButton.State.Loading;
        loadingChallengesView.SetActive(true);

        emptyChallengesView.SetActive(false);
        scrollView.gameObject.SetActive(false);
        // Both callbacks clear refreshListener first, so a later RefreshChallenges call is no
        // longer blocked.
        refreshListener = new RequestMakerListener(() =>
        {
            refreshListener = null;

            loadingChallengesView.SetActive(false);

            refreshButton.state = RefreshButton.State.Normal;
            PopulateChallengeBoard();
        }, () =>
        {
            refreshListener = null;

            loadingChallengesView.SetActive(false);

            refreshButton.state = RefreshButton.State.Failure;
            connectionFailedBox.SetActive(true);

            scrollView.gameObject.SetActive(false);
        });

        // Completion is reported through the listener, which PollChallengeRefresh polls from
        // Update.
        ChallengeController.instance.RefreshChallenges(refreshListener);
    }

    private void PopulateChallengeBoard()
    {
        ChallengeController ctrl = ChallengeController.instance;

        long modificationDate = ctrl.GetChallengeListModificationDate();
        // A zero date from Init always differs here unless the controller also reports zero.
        bool challengesChanged = challengeListModificationDate != modificationDate;
        challengeListModificationDate = modificationDate;

        //always populate
        challengesChanged = true;

        // challengesChanged was forced to true just above, so this branch always runs.
        if (challengesChanged)
        {
            List<Challenge> completedChallenges = ctrl.GetChallengeList(Challenge.Status.Completed);
            List<Challenge> invitedChallenges = ctrl.GetChallengeList(Challenge.Status.Invited);
            List<Challenge> activeChallenges = ctrl.GetChallengeList(Challenge.Status.Active);
            List<Challenge> waitingChallenges = ctrl.GetChallengeList(Challenge.Status.WaitingForOpponent);

            // The scroll view and all three lists are cleared together so stale rows or item
            // mappings cannot survive a rebuild.
            scrollView.Clear();
            challenges.Clear();
            challengeItems.Clear();
            visibleChallenges.Clear();

            // Append order sets display order: completed, then invited, active, and waiting for
            // opponent.
            challenges.AddRange(completedChallenges);
            challenges.AddRange(invitedChallenges);
            challenges.AddRange(activeChallenges);
            challenges.AddRange(waitingChallenges);

            visibleChallenges.AddRange(challenges.Where(c => 
                !ctrl.hiddenChallengeIds.Contains(c.challengeId)
            ));

            GameAnalytics.UpdateNumChallenges(invitedChallenges.Count, activeChallenges.Count, waitingChallenges.Count);
        }

        bool hasChallenges = visibleChallenges.Any();
        emptyChallengesView.SetActive(!hasChallenges);
        scrollView.gameObject.SetActive(hasChallenges);

        if (hasChallenges)
        {
            if (challengesChanged)
            {
                scrollView.totalNumberOfItems = visibleChallenges.Count;
                // The scroll view supplies a start offset and a count of pooled rows, and the
                // return value is how many were filled; with 12 visible challenges, offset 10 and
                // 5 rows, only i = 0 and 1 (indexes 10 and 11) are set up and 2 is returned.
                scrollView.populateItems = (offset, numberOfItems, itemList) =>
                {
                    int i = 0;
                    for (; i < numberOfItems && i + offset < visibleChallenges.Count; i++)
                    {
                        int index = i + offset;
                        Challenge c = visibleChallenges[index];

                        itemList[i].SetActive(true);
                        PvPChallengesItem item = itemList[i].GetComponent<PvPChallengesItem>();

                        // Completed challenges and the challenge named in Init are set up with the
                        // isPoking flag.
                        bool isPoking = c.status == Challenge.Status.Completed || 
                            c.challengeId == challengeToShow;

                        item.Setup(c, index, avatarManager, isPoking);
                        challengeItems[c] = item;
                    }

                    return i;
                };
                scrollView.Init();

                // FindIndex returns -1 when challengeToShow is null or absent, and then no jump
                // happens.
                int itemToShow = visibleChallenges.FindIndex(challenge => challenge.challengeId == challengeToShow);
                if (itemToShow >= 0)
                {
                    scrollView.JumpToItem(itemToShow);
                }

                challengeToShow = null;
            }
        }
    }

    private void OnClickCreateNewChallenge()
    {
        ChallengeController.instance.CreateChallenge();
    }

    private void OnClickInfo()
    {
        TutorialPopup popup = PopupSystem.instance.CreatePopup<TutorialPopup>("PVPTutorialPopup");
        PopupSystem.instance.Push(popup);
    }

    private void OnClickNotificationSettings()
    {
        ShowNotificationSettings();
    }

    private void ShowPushHowTo()
    {
        IosPushHowToPopup popup = PopupSystem.instance.CreatePopup<IosPushHowToPopup>("IosPushHowToPopup");
        popup.onClose = () =>
        {
            if (!string.IsNullOrEmpty(TurboNet.instance.pushNotificationToken))
            {
                ShowNotificationSettings();
            }
        };
        PopupSystem.instance.Push(popup);
    }

    private void ShowNotificationSettings()
    {
        PVPNotificationSettingsPopup popup = PopupSystem.instance.CreatePopup<PVPNotificationSettingsPopup>("PVPNotificationPopup");
        popup.Push();
    }

    public void PlayChallenge(Challenge challenge)
    {
        ChallengeController.instance.PlayChallenge(challenge);
    }

    public void ClaimReward(Challenge challenge)
    {
        ChallengeController.instance.ChallengeResults(challenge);
    }

    public void DeleteChallenge(Challenge challenge)
    {
        string challengeId = challenge.challengeId;
        Debug.Log("Delete challenge " + challengeId);

        ChallengeController.instance.DeleteChallenge(challengeId, () =>
        {
            // Only the visible list shrinks; challenges still contains the deleted entry until the
            // next refresh.
            visibleChallenges.RemoveAll(c => c.challengeId == challengeId);  
            scrollView.totalNumberOfItems = visibleChallenges.Count;
            scrollView.RepopulatePages();
        });
    }

    private void OnClickHide(MenuButton.ClickEvent e)
    {
        // This handler's argument is a challenge id, not the row index used by play, delete and
        // poke.
        string challengeId = e.arguments[0];
        ChallengeController.instance.HideChallenge(challengeId);

        visibleChallenges.RemoveAll(c => c.challengeId == challengeId);
        scrollView.totalNumberOfItems = visibleChallenges.Count;
        scrollView.RepopulatePages();
    }

    private void OnClickProfile(MenuButton.ClickEvent e)
    {
        if (e.arguments.Count > 0)
        {
            string userId = e.arguments[0];

            PlayerProfilePopup.Show(userId, null);
        }
    }

    private void OnClickViewProfile()
    {
        PlayerProfilePopup.Show(PublicProfile.GetMe().userId, null);
    }

    private void OnClickPlay(MenuButton.ClickEvent e)
    {
        if (e.arguments.Any())
        {
            string arg = e.arguments.First();
            int index;
            if (int.TryParse(arg, out index))
            {
                // The index comes from a row that may be stale after a delete or hide, so it is
                // checked against the current count.
                if (index < visibleChallenges.Count)
                {
                    Challenge challenge = visibleChallenges[index];
                    // A challenge carrying a reward id is claimed rather than played.
                    if (challenge.rewardId != null)
                    {
                        ClaimReward(challenge);
                    }
                    else
                    {
                        PlayChallenge(challenge);
                    }
                }
            }
        }
    }

    private void OnClickDelete(MenuButton.ClickEvent e)
    {
        if (e.arguments.Any())
        {
            string arg = e.arguments.First();
            int index;
            if (int.TryParse(arg, out index))
            {
                if (index < visibleChallenges.Count)
                {
                    DeleteChallenge(visibleChallenges[index]);
                }
            }
        }
    }

    private void OnClickRefresh()
    {
        RefreshChallenges();
    }

    private void OnClickPoke(MenuButton.ClickEvent e)
    {
        Debug.Log("Poke: " + e.arguments[0]);
        string ciArg = e.arguments.First();
        int index;
        if (int.TryParse(ciArg, out index))
        {
            if (index < visibleChallenges.Count)
            { 
                Challenge challenge = visibleChallenges[index];
                ChallengeController.instance.PokeChallenge(challenge);
                // The row's poke control is disabled right away instead of waiting for the next
                // OnEnter.
                challengeItems[challenge].waiting.canPoke = false;
            }
        }
    }

    public override void OnEnter()
    {
        base.OnEnter();

        // Re-entering the menu recomputes poke availability for every laid-out row whose challenge
        // is waiting for an opponent.
        foreach (var kvp in challengeItems)
        {
            if (kvp.Key.status == Challenge.Status.WaitingForOpponent)
            {
                kvp.Value.waiting.canPoke = kvp.Key.CanPoke();
            }
        }
        // The rewarded video is loaded before an ad is shown on entering.
        AdManager.instance.LoadRewardedVideo();
        AdManager.instance.ShowAd("Enter Challenges Menu");
    }

    protected override void Update()
    {
        base.Update();

        PollChallengeRefresh();
    }

    public void PollChallengeRefresh()
    {
        // Avatar loading is polled every frame, whether or not a refresh is pending.
        avatarManager.Poll();

        if (refreshListener != null)
        {
            refreshListener.Poll();
        }
    }
    public void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            // Repeated pause notifications keep the earliest time.
            if (sleepTime < 0)
            {
                sleepTime = Time.realtimeSinceStartup;
            }
        }
        else
        {
            if (sleepTime >= 0)
            {
                // Paused at 100 s and resumed at 175 s gives 75 s, which refreshes; resuming at
                // 150 s gives 50 s and does not.
                if (Time.realtimeSinceStartup - sleepTime > 60)
                {
                    RefreshChallenges();
                }
            }
            // Reset after every resume so the next pause records a fresh time.
            sleepTime = -1;
        }
    }

    protected override void OnClickBack()
    {        
        base.OnClickBack();
        AdManager.instance.ShowAd("Challenges Menu Back Button");
    }
    protected override void DoBack()
    {
        // Routing back through OnClickBack means the back-button ad is also shown.
        OnClickBack();
    }
}
