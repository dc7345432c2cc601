/*
 * Drives the race result screen in two layouts. The string Init fills a two-player versus card,
 * and the Score-array Init fills a ranked list by cloning scoreTemplate for each row. Both finish
 * by building a share text for the speech bubble from a JSON template chosen by game mode, outcome
 * and opponents. OnEnter shows a mode-specific ad and, in Jam mode, an event logo. Update polls
 * avatar loads, reveals the button animations once the level is finished, and maps Restart and
 * Accelerate onto the restart and next actions, which pass through ShowAdThenDoAction before
 * reaching RaceResults.
 */
using UnityEngine;
using Drasania.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;

/// <summary>
/// Shows the result of a VS race with the two players side by side.
/// </summary>
public class RaceResultVS : Menu
{
    /// <summary>
    /// One entry of the ranked list. A null time is shown as "N/A". profile must be non-null,
    /// because each row reads its userId and requests its avatar.
    /// </summary>
    public class Score
    {
        public float? time;
        public string name;
        public Profile profile;
    }

    [SerializeField]
    private UILabel lblBigTrackName;

    [SerializeField]
    private UILabel lblTrackName;

    [SerializeField]
    private UILabel lblYourName;
    [SerializeField]
    private UILabel lblYourTime;

    [SerializeField]
    private UILabel lblTheirName;
    [SerializeField]
    private UILabel lblTheirTime;

    [SerializeField]
    private UILabel lblInputText;

    [SerializeField]
    private UILabel lblResultText;

    [SerializeField]
    private UISprite lblVs;

    [SerializeField]
    private UISprite vsFrame;

    [SerializeField]
    private UIInput input;

    [SerializeField]
    private GameObject buttonAnimations;

    [SerializeField]
    private MenuButton exitToMenuButton;

    [SerializeField]
    private MenuButton restartButton;

    [SerializeField]
    private MenuButton tweetButton;

    [SerializeField]
    private GameObject bike;

    [SerializeField]
    private GameObject wonBackground;

    [SerializeField]
    private GameObject lostBackground;

    [SerializeField]
    private GameObject tweetSpeechBubble;

    /// <summary>
    /// Collider found on the speech bubble after NGUITools adds one; SetSpeechBubbleText resizes it
    /// to match the bubble sprite.
    /// </summary>
    private BoxCollider tweetCollider;

    [SerializeField]
    private GameObject panelObject;

    [SerializeField]
    private RaceResultVsScore scoreTemplate;

    [SerializeField]
    private GameObject eventNode;

    /// <summary>
    /// Rank badge colours for the first three places; color_4th covers every place from fourth
    /// down.
    /// </summary>
    [SerializeField]
    private Color color_1st;

    [SerializeField]
    private Color color_2nd;

    [SerializeField]
    private Color color_3rd;

    [SerializeField]
    private Color color_4th;

    /// <summary>
    /// Row backgrounds alternate field1 on even indices and field2 on odd ones; fieldMe replaces
    /// either on the local player's row.
    /// </summary>
    [SerializeField]
    private Color field1;

    [SerializeField]
    private Color field2;

    [SerializeField]
    private Color fieldMe;

    private TwitterSDKLogin twitterLoginDialog;
    /// <summary>
    /// Reset to false on each OnEnter and set true on the first frame with no touches, so a touch
    /// still held when the screen opens is not taken as a tweet press.
    /// </summary>
    private bool twitterButtonEnabled = false;

    private AvatarManager avatarManager = new AvatarManager();

    void Awake()
    {
        // Kept hidden until Update sees the level finished; then they are shown and animated in.
        buttonAnimations.SetActive(false);
    }

    /// <param name="leftName">Left player name.</param>
    /// <param name="leftScore">Left player score.</param>
    /// <param name="rightName">Right player name.</param>
    /// <param name="rightScore">Right player score.</param>
    /// <param name="won">Did the left player win.</param>
    public void Init(string leftName,
                     string leftScore,
                     string rightName,
                     string rightScore,
                     bool playingAgainstSelf,
                     bool won)
    {
        // On track2 or track3 with bike class 4, and unless PlayerPrefs "buybike#5" is 1, the
        // profile's skin bike id and bike class are both set to the stored "trackbikeclass" value
        // and saved. The two track blocks do the same thing.
        PublicProfile meProfile = PublicProfile.GetMe();

        if (RecvAndroidMessage.trackname == "track2" && meProfile.bikeClass == 4)
        {
            if (PlayerPrefs.GetInt("buybike#5") != 1)
            {
                PublicProfile profile2 = PublicProfile.GetMe();

                profile2.playerSkin.bikeId = PlayerPrefs.GetInt("trackbikeclass");


                profile2.bikeClass = PlayerPrefs.GetInt("trackbikeclass");

                profile2.UpdateModificationDateAndSave();
            }
        }
        if (RecvAndroidMessage.trackname == "track3" && meProfile.bikeClass == 4)
        {
            if (PlayerPrefs.GetInt("buybike#5") != 1)
            {
                PublicProfile profile1 = PublicProfile.GetMe();

                profile1.playerSkin.bikeId = PlayerPrefs.GetInt("trackbikeclass");


                profile1.bikeClass = PlayerPrefs.GetInt("trackbikeclass");

                profile1.UpdateModificationDateAndSave();
            }
        }

        LogicSystem logicSystem = MonoSingleton<LogicSystem>.weakInstance;

        // The bike and the won background show on a win, the lost background otherwise, and the
        // result text is also picked by won alone.
        bike.SetActive(won);
        wonBackground.SetActive(won);
        lostBackground.SetActive(!won);

        lblResultText.text = won ? "获胜" : "你失败了";

        lblYourName.text = leftName;
        lblYourTime.text = leftScore;

        lblTheirName.text = rightName;
        lblTheirTime.text = rightScore;

        lblInputText.text = string.Format("Say something to {0}!", rightName);
        lblInputText.MarkAsChanged();

        lblTrackName.text = MonoSingleton<GameSystem>.instance.currentTrackDescriptor.name;
        // A null or empty right name means a solo result, so the opponent's name, time and both VS
        // sprites are hidden.
        bool showOpponent = !String.IsNullOrEmpty(rightName);

        lblTheirName.gameObject.SetActive(showOpponent);
        lblTheirTime.gameObject.SetActive(showOpponent);
        lblVs.gameObject.SetActive(showOpponent);
        vsFrame.gameObject.SetActive(showOpponent);

        // The ranked-list widgets belong to the other Init and stay hidden in this layout.
        scoreTemplate.gameObject.SetActive(false);
        lblBigTrackName.gameObject.SetActive(false);

        SetupSmacktalk();

        // Unity's implicit bool check on the weak instance means the speech bubble is only built
        // when a LogicSystem exists and has recorded a player time.
        if(logicSystem)
        {
            if(logicSystem.playerTime != null)
            {
                SetSpeechBubbleText();
            }
        }

        Debug.Log("won __________________= " + won);
        Debug.Log("______________________________________ TrackNameAdd=" + PlayerPrefs.GetString("TrackNameAdd"));
        // TrackNameAdd accumulates won track names by plain concatenation. WinGift is pushed only
        // when the stored string does not already contain the current track name. The name is
        // appended first, so a later win on that track skips the popup.
        if (won && !PlayerPrefs.GetString("TrackNameAdd").Contains(RecvAndroidMessage.trackname))
        {
            PlayerPrefs.SetString("TrackNameAdd", PlayerPrefs.GetString("TrackNameAdd") + RecvAndroidMessage.trackname);
            PopupSystem ps = MonoSingleton<PopupSystem>.instance;
            BuyRocketsPopup popup = ps.CreatePopup<BuyRocketsPopup>("WinGift");
            ps.Push(popup);
        }

        // Winning bonus1 or bonus3 can push up to two more popups. "29RMBGIFT" needs its success
        // flag unset plus both twogiftshow and cmsim. "19RMBGIFT" needs only its own success flag
        // unset. The bonus1 and bonus3 blocks are identical.
        if (RecvAndroidMessage.trackname == "bonus1" )
        {
            if (won)
            {
                if (PlayerPrefs.GetInt("29RMBGIFTSuccess") != 1 && RecvAndroidMessage.twogiftshow && RecvAndroidMessage.cmsim)
                {
                    PopupSystem ps = MonoSingleton<PopupSystem>.instance;
                    BuyRocketsPopup popup = ps.CreatePopup<BuyRocketsPopup>("29RMBGIFT");
                    ps.Push(popup);
                }
                if (PlayerPrefs.GetInt("19RMBGIFTSuccess") != 1)
                {
                    PopupSystem ps = MonoSingleton<PopupSystem>.instance;
                    BuyRocketsPopup popup = ps.CreatePopup<BuyRocketsPopup>("19RMBGIFT");
                    ps.Push(popup);
                }
            }
        }

        if (RecvAndroidMessage.trackname == "bonus3")
        {
            if (won)
            {
                if (PlayerPrefs.GetInt("29RMBGIFTSuccess") != 1 && RecvAndroidMessage.cmsim && RecvAndroidMessage.twogiftshow)
                {
                    PopupSystem ps = MonoSingleton<PopupSystem>.instance;
                    BuyRocketsPopup popup = ps.CreatePopup<BuyRocketsPopup>("29RMBGIFT");
                    ps.Push(popup);
                }
                if (PlayerPrefs.GetInt("19RMBGIFTSuccess") != 1)
                {
                    PopupSystem ps = MonoSingleton<PopupSystem>.instance;
                    BuyRocketsPopup popup = ps.CreatePopup<BuyRocketsPopup>("19RMBGIFT");
                    ps.Push(popup);
                }
            }
        }

        // Reports the outcome for the current track name through RecvAndroidMessage, as completed
        // on a win and as failed otherwise.
        if(won)
        {
            RecvAndroidMessage.levelacountCompleted(RecvAndroidMessage.trackname);
        }
        else
        {
            RecvAndroidMessage.levelacountCompletedfail(RecvAndroidMessage.trackname);
        }

    }

    /// <summary>
    /// Supports showing more than two results.
    /// </summary>
    /// <param name="scores">Scores. Sorted according by rank (lowest header to highest header)</param>
    /// <param name="indexOfMe">Index of me.</param>
    public void Init(Score[] scores, int indexOfMe = -1)
    {
        bike.SetActive(true);
        // The local player counts as won only when their index is the last one and not zero.
        // Example: with 3 scores, indexOfMe 2 gives true, while indexOfMe 0 or the default -1 give
        // false.
        bool won = (indexOfMe == scores.Length - 1) && (indexOfMe != 0);
        wonBackground.SetActive(!won);
        lostBackground.SetActive(won);

        // Every versus-layout label and the small track name are hidden; this layout uses the row
        // widgets and lblBigTrackName instead.
        lblResultText.gameObject.SetActive(false);
        lblYourName.gameObject.SetActive(false);
        lblYourTime.gameObject.SetActive(false);
        lblTheirName.gameObject.SetActive(false);
        lblTheirTime.gameObject.SetActive(false);
        lblTheirName.gameObject.SetActive(false);
        lblTheirTime.gameObject.SetActive(false);
        lblVs.gameObject.SetActive(false);
        vsFrame.gameObject.SetActive(false);
        lblTrackName.gameObject.SetActive(false);

        // Rows are spaced by one template background height, and offsetOffset shifts the whole
        // column down by two rows.
        float heightOffset = scoreTemplate.bg.height;
        int offsetOffset = 2;
        // Index 0 reuses scoreTemplate itself, and every other index gets a clone parented under
        // panelObject, so n scores make n - 1 clones.
        for(int i = scores.Length - 1; i >= 0; --i)
        {
            Score score = scores[i];

            RaceResultVsScore scoreWidget = scoreTemplate;
            if(i > 0)
            {
                GameObject go = (GameObject) GameObject.Instantiate(scoreTemplate.gameObject);
                GameObjectTools.AddChild(panelObject.transform, go.transform);
                RaceResultVsScore newScoreWidget = go.GetComponent<RaceResultVsScore>();
                scoreWidget = newScoreWidget;
            }

            scoreWidget.gameObject.SetActive(true);
            scoreWidget.rank.text = string.Format("{0}", i + 1);
            scoreWidget.name.text = score.name;
            scoreWidget.time.text = RaceTimeUtil.FormatTime(score.time, "N/A");

            // The y position is (Length - 1 - i - 2) * height. Example: 4 scores and height 40 put
            // index 0 at 40, index 1 at 0, index 2 at -40 and index 3 at -80, so rank 1 sits
            // highest.
            scoreWidget.offset.transform.localPosition = new Vector2(0, (scores.Length - 1 - i - offsetOffset) * heightOffset);

            // The user id becomes argument 0 of the row's profile button, which OnClickProfile
            // reads.
            scoreWidget.profileButton.SetArgument(0, score.profile.userId);

            // The local player's row gets fieldMe with black text; other rows alternate field1 and
            // field2 with white text.
            if(i == indexOfMe)
            {
                scoreWidget.bg.color = fieldMe;
                scoreWidget.name.color = Color.black;
                scoreWidget.time.color = Color.black;
            }
            else
            {
                scoreWidget.bg.color = i % 2 == 0 ? field1 : field2;
                scoreWidget.name.color = Color.white;
                scoreWidget.time.color = Color.white;
            }

            // Badge colour by index: 0, 1 and 2 get their own colours, and every later index
            // shares color_4th.
            if(i == 0)
            {
                scoreWidget.rankBG.color = color_1st;
            }
            else if(i == 1)
            {
                scoreWidget.rankBG.color = color_2nd;
            }
            else if (i == 2)
            {
                scoreWidget.rankBG.color = color_3rd;
            }
            else
            {
                scoreWidget.rankBG.color = color_4th;
            }

            // picture is a fresh local on each iteration, so each avatar callback writes into its
            // own row's sprite rather than the last row's. A callback with no texture leaves the
            // sprite unchanged.
            UISprite picture = scoreWidget.pic;
            avatarManager.GetAvatar(score.profile, (avatar) =>
                {
                    if(avatar.texture != null)
                    {
                        AvatarManager.SetPicture(avatar.texture, picture);
                    }
                });
        }

        lblBigTrackName.text = MonoSingleton<GameSystem>.instance.currentTrackDescriptor.name;

        SetupSmacktalk();
        // Built unconditionally here, unlike the versus Init; SetSpeechBubbleText itself does
        // nothing when no GameSystem exists.
        SetSpeechBubbleText();
    }

    private void SetupSmacktalk()
    {
        // Only hides the chat input; OnSubmit just logs whatever text reaches it.
        input.gameObject.SetActive(false);
    }

    /// <summary>
    /// Overridden with an empty body, so the back action does nothing on this screen.
    /// </summary>
    protected override void DoBack()
    {
    }

    private void OnSubmit(string inputString)
    {
        Debug.Log("Says something: " + inputString);
    }

    protected override void Update()
    {
        base.Update();

        if(avatarManager != null)
        {
            avatarManager.Poll();
        }


        if(!twitterButtonEnabled && Input.touchCount == 0)
        {
            twitterButtonEnabled = true;
        }

        // Runs once: after the level is finished the animations become active, and the activeSelf
        // test stops them being replayed on later frames.
        if(MonoSingleton<GameSystem>.hasInstance &&
            MonoSingleton<LogicSystem>.instance.isLevelFinished &&
            !buttonAnimations.activeSelf)
        {
            buttonAnimations.SetActive(true);
            MenuAnimation.PlayAnimations(buttonAnimations, MenuAnimation.Direction.PushIn);
        }
        if(twitterLoginDialog != null)
        {
            twitterLoginDialog.Poll();
        }

        // Restart and Accelerate act as the restart and next buttons, but only when no menu
        // transition is under way.
        if(!MonoSingleton<MenuSystem>.instance.IsTransitioning())
        {
            if(Drasania.Input.GetButton("Restart")) 
            {
                OnClickRestart();
            }
            if(Drasania.Input.GetButton("Accelerate"))
            {

                OnClickNext();
            }
        }
    }

    public override void OnEnter()
    {
        base.OnEnter();

        twitterButtonEnabled = false;

        // Without a GameSystem, neither an ad nor an event logo is shown.
        if(!MonoSingleton<GameSystem>.hasInstance)
        {
            return;
        }
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        AdManager adManager = MonoSingleton<AdManager>.instance;

        // Jam results get the event logo plus the Jam ad, Career and ReplayAttack share one ad,
        // and other modes show none here.
        switch(gameSystem.gameMode)
        {
        case GameSystem.GameMode.Jam:
            SetupEvent();
            adManager.ShowAd("Race Results Jam");
            break;
        case GameSystem.GameMode.Career:
        case GameSystem.GameMode.ReplayAttack:
            adManager.ShowAd("Race Results Career");
            break;
        default:
            break;
        }
    }

    /// <summary>
    /// Adds the current Jam event's "jam_logo" sprite under eventNode when the event atlas has one;
    /// with no atlas or no such sprite, nothing is created.
    /// </summary>
    private void SetupEvent()
    {
        JamEventManager eventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
        UIAtlas eventAtlas = eventManager.GetCurrentAtlas();
        if(eventAtlas != null)
        {
            UISpriteData spriteLogo = eventAtlas.GetSprite("jam_logo");
            if(spriteLogo != null)
            {
                GameObject eventLogoContainer = new GameObject("EventLogo");
                eventLogoContainer.layer = LayerMask.NameToLayer("Menu");
                eventLogoContainer.transform.parent = eventNode.transform;
                UISprite eventLogoSprite = eventLogoContainer.AddComponent<UISprite>();
                eventLogoSprite.atlas = eventAtlas;
                eventLogoSprite.spriteName = "jam_logo";
                eventLogoSprite.MakePixelPerfect();
                eventLogoSprite.depth = 5;
                eventLogoSprite.pivot = UIWidget.Pivot.Bottom;
                // The size comes from MakePixelPerfect and is then passed through
                // Platform.GetMenuWidgetSize for this platform's menu scale.
                eventLogoSprite.width = Platform.GetMenuWidgetSize(eventLogoSprite.width);
                eventLogoSprite.height = Platform.GetMenuWidgetSize(eventLogoSprite.height);

                JamEvent currentEvent = eventManager.cachedCurrentEvent.Get();
                // The logo becomes clickable only when a current event is cached; otherwise it
                // stays a plain image.
                if(currentEvent != null)
                {
                    BoxCollider eventLogoCollider = eventLogoContainer.AddComponent<BoxCollider>();
                    eventLogoCollider.isTrigger = true;
                    // The pivot is Bottom, so the sprite extends upward from its origin, and
                    // centring the collider half a height up makes it cover the sprite. Example: a
                    // 100-high logo gets a collider centred at y 50.
                    eventLogoCollider.center = new Vector3(
                            0,
                            eventLogoSprite.height * 0.5f,
                            0
                            );
                    eventLogoCollider.size = new Vector2(
                            eventLogoSprite.width,
                            eventLogoSprite.height
                            );

                    UIButton eventButton = eventLogoContainer.AddComponent<UIButton>();
                    // All non-pressed states stay white so only pressing tints the logo, and a
                    // zero duration applies the tint at once.
                    eventButton.defaultColor = eventButton.disabledColor = eventButton.hover = Color.white;
                    eventButton.pressed = EventConstants.eventLogoPressedColor;
                    eventButton.duration = 0;

                    eventButton.onClick.Add(new EventDelegate(() =>
                    {
                        // Opens the event's "jam_url" text when present and non-empty; a missing
                        // key leaves urlString null, and the click then does nothing.
                        string urlString = null;
                        currentEvent.texts.TryGetValue("jam_url", out urlString);
                        if(!string.IsNullOrEmpty(urlString))
                        {
                            Application.OpenURL(urlString);
                        }
                    }));

                    eventLogoSprite.color = Color.white;
                }

                eventLogoContainer.transform.localPosition = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Reads tweetTemplates.json from Paths.AppContentDataPath on every call and returns the entry
    /// for key, or an empty string when the key has no value. A "tail" entry, if present, is
    /// appended after a space. Any exception is logged, and the text built so far is returned,
    /// which is empty when loading itself failed.
    /// </summary>
    private string GetTweetTemplate(string key)
    {
        string path = Paths.AppContentDataPath;
        string file = "tweetTemplates.json";
        string text = string.Empty;
        try
        {
            MutableDictionary rootNode = new MutableDictionary(System.IO.Path.Combine(path, file));
            text = rootNode[key].WithDefault(text);

            string tailKey = "tail";
            if(rootNode.HasKey(tailKey))
            {
                text = text + " " + (string)rootNode[tailKey];
            }
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }
        return text;
    }

    private void SetSpeechBubbleText()
    {
        if (MonoSingleton<GameSystem>.hasInstance)
        {
            GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
            LogicSystem logicSystem = MonoSingleton<LogicSystem>.instance;

            // Builds a template key from outcome, mode and opponents, then fills the template
            // twice: once with colour tags for the label and once plain for the tweet.
            bool won = gameSystem.didPlayerWin;
            bool playingAgainstMyself = gameSystem.isPlayingAgainstMyself;

            bool opponentHasTwitter = false;
            string opponentTwitterName = string.Empty;
            if(gameSystem.opponent != null)
            {
                opponentHasTwitter = !string.IsNullOrEmpty(gameSystem.opponent.profile.twitterHandle);
                opponentTwitterName = gameSystem.opponent.profile.GetNameForTwitter();
            }

            // Each part ends in a space so the next can be appended. Example: a Career win against
            // the standard AI yields "won against standard ai in career".
            string tweetKey = won ? "won " : "lost ";

            int opponentCount = gameSystem.opponents.Length;
            List<string> wonAgainstNames = new List<string>();
            List<string> lostAgainstNames = new List<string>();
            // Pairs opponents[i] with replayBikes[i] by index, so both arrays must be in the same
            // order and replayBikes at least as long. An opponent counts as beaten only when the
            // player has a time strictly below theirs; a tie or a missing player time goes to the
            // lost list.
            for (int i = 0; i < opponentCount; i++)
            {
                float opponentTime = gameSystem.replayBikes[i].replay.opponentFinishTime;
                string opponentName = gameSystem.opponents[i].profile.GetNameForTwitter();
                if (logicSystem.playerTime != null && logicSystem.playerTime.Value < opponentTime)
                {
                    wonAgainstNames.Add(opponentName);
                }
                else
                {
                    lostAgainstNames.Add(opponentName);
                }
            }

            // Each name list is joined twice: with [009999] and [-] around each name for the
            // coloured label, and bare for the tweet text.
            string wonAgainstNameString = MakeAggregatedString(wonAgainstNames,"[009999]","[-]");
            string lostAgainstNameString = MakeAggregatedString(lostAgainstNames,"[009999]","[-]");
            string wonAgainstNameStringClean = MakeAggregatedString(wonAgainstNames);
            string lostAgainstNameStringClean = MakeAggregatedString(lostAgainstNames);

            if (gameSystem.gameMode == GameSystem.GameMode.Career ||
                gameSystem.gameMode == GameSystem.GameMode.ReplayAttack)
            {
                // The first matching case wins, so an ace race takes "against ace" even when
                // playing against oneself, and a ReplayAttack against oneself takes "against
                // myself".
                bool againstStandard = gameSystem.gameMode == GameSystem.GameMode.Career && !gameSystem.isRacingAce;
                bool againstAce = gameSystem.gameMode == GameSystem.GameMode.Career && gameSystem.isRacingAce;
                bool againstOtherPlayer = gameSystem.gameMode == GameSystem.GameMode.ReplayAttack;

                if (againstStandard)
                {
                    tweetKey += "against standard ai ";
                }
                else if (againstAce)
                {
                    tweetKey += "against ace ";
                }
                else if (playingAgainstMyself)
                {
                    tweetKey += "against myself ";
                }
                else if (againstOtherPlayer)
                {
                    tweetKey += "against other player ";
                    if (opponentHasTwitter)
                    {
                        tweetKey += "who has twitter ";
                    }
                }

                tweetKey += "in career";
            }
            else if (gameSystem.gameMode == GameSystem.GameMode.Jam)
            {
                if (playingAgainstMyself)
                {
                    tweetKey += "against myself ";
                }
                else if (gameSystem.opponents.Length > 1)
                {
                    // With more than one Jam opponent the won/lost prefix is dropped and the key
                    // is rebuilt from the name lists. Example: beating one of three opponents
                    // gives "middle against multiple opponents in jam".
                    tweetKey = string.Empty;
                    if (lostAgainstNames.Count == 0)
                    {
                        tweetKey += "won against ";
                    }
                    else if (wonAgainstNames.Count == 0)
                    {
                        tweetKey += "lost against ";
                    }
                    else
                    {
                        tweetKey += "middle against ";
                    }
                    tweetKey += "multiple opponents ";
                }
                else
                {
                    tweetKey += "against other player ";
                    if (opponentHasTwitter)
                    {
                        tweetKey += "who has twitter ";
                    }
                }
                tweetKey += "in jam";
            }

            // Modes other than Career, ReplayAttack and Jam keep just "won " or "lost " as the
            // key.
            string localizedTweet = GetTweetTemplate(tweetKey);
            string trackName = gameSystem.currentTrackDescriptor.name;
            string playerLapTime = RaceTimeUtil.FormatTime(logicSystem.playerTime, "N/A");
            // Absolute gap to the winning time, with a missing time read as 0. Example: a player
            // time of 62.5 and a win time of 60.0 give 2.5.
            float trackTimeDifference = Mathf.Abs((logicSystem.playerTime ?? 0) - (logicSystem.winTime ?? 0));

            string nameString = localizedTweet;
            nameString = nameString.Replace("[wonagainstnames]",wonAgainstNameString);
            nameString = nameString.Replace("[lostagainstnames]",lostAgainstNameString);

            // Template slots: {0} and {1} wrap coloured text, {2} is the track hashtag, {3} the
            // player's formatted time, {4} the time gap and {5} the opponent's twitter name.
            string formatedText = string.Format(nameString,
                    "[009999]", "[-]",
                    "#" + MakeTwitterFriendly(trackName),
                    playerLapTime,
                    trackTimeDifference,
                    opponentTwitterName);

            // The template is loaded again for the plain copy, with the colour slots filled by
            // empty strings so no colour markup reaches the tweet.
            string cleanNameString = GetTweetTemplate(tweetKey);
            cleanNameString = cleanNameString.Replace("[wonagainstnames]",wonAgainstNameStringClean);
            cleanNameString = cleanNameString.Replace("[lostagainstnames]",lostAgainstNameStringClean);
            string text = string.Format(cleanNameString,
                    string.Empty, string.Empty,
                    "#" + MakeTwitterFriendly(trackName),
                    playerLapTime,
                    trackTimeDifference,
                    opponentTwitterName);

            SetSpeechBubbleText(text, formatedText, won);
        }
    }

    /// <summary>
    /// Joins names as English prose, wrapping each in prefix and suffix. One name stands alone, two
    /// become "A and B", three become "A, B and C", and an empty list gives an empty string.
    /// </summary>
    private string MakeAggregatedString(List<string> list, string prefix = "", string suffix = "")
    {
        string text = string.Empty;
        for(int i = 0; i < list.Count; i++)
        {
            if(i > 0 && i == list.Count - 1)
            {
                text += " and ";           
            }
            else if (i > 0)
            {
                text += ", ";
            }
            text += prefix + list[i] + suffix;
        }
        return text;
    }

    /// <summary>
    /// Lowercases the text and keeps only letters and digits, for use as a hashtag. Example: "Track
    /// 2-B" becomes "track2b".
    /// </summary>
    private string MakeTwitterFriendly(string text)
    {
        StringBuilder builder = new StringBuilder();
        for(int i = 0; i < text.Count(); i++)
        {
            char c = char.ToLower(text[i]);
            if(char.IsLetterOrDigit(c))
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Shows formatedText on the bubble label and gives the plain text to both the bubble button
    /// and the main tweet button as argument 0. It then sizes the bubble sprite and its collider
    /// around the label and leaves the bubble inactive. It uses the first UILabel, UISprite and
    /// MenuButton found under tweetSpeechBubble, inactive ones included, so each must exist there.
    /// </summary>
    private void SetSpeechBubbleText(string text, string formatedText, bool won)
    {
        UILabel[] allLabels = tweetSpeechBubble.GetComponentsInChildren<UILabel>(true);
        UILabel tweetLabel = allLabels[0];

        UISprite[] allSprites = tweetSpeechBubble.GetComponentsInChildren<UISprite>(true);
        UISprite tweetBubbleSprite = allSprites[0];

        MenuButton[] allButtons = tweetSpeechBubble.GetComponentsInChildren<MenuButton>(true);
        MenuButton tweetBubbleButton = allButtons[0];

        Vector4 border = (tweetBubbleSprite.border * (1.0f / Platform.textureScale));

        Transform labelTransform = tweetLabel.transform;
        tweetLabel.text = formatedText;

        tweetBubbleButton.functionName = "Tweet";
        tweetBubbleButton.SetArgument(0, text);
        tweetButton.SetArgument(0, text);
        tweetSpeechBubble.SetActive(false);

        float topMargin = 8;
        labelTransform.localPosition = new Vector3(border.w, border.y - topMargin, labelTransform.localPosition.z);

        Vector3 labelLocalPosition = labelTransform.localPosition;
        Vector2 newSize = tweetLabel.printedSize;
        // border.x is overwritten with border.z, so the width adds border.z twice plus the label's
        // x shift past it. Example: printed size 200 by 50 with border y 14, z 10 and w 12 gives
        // width 200 + 10 + 10 + 2 = 222 and height 50 + 14 + 12 - 8 = 68.
        border.x = border.z;
        newSize.x += border.x + border.z + (labelLocalPosition.x - border.x);
        newSize.y += border.y + border.w + (labelLocalPosition.y - border.y);

        tweetBubbleSprite.width = Mathf.RoundToInt(newSize.x);
        tweetBubbleSprite.height = Mathf.RoundToInt(newSize.y);

        // The first BoxCollider found is then set to exactly the sprite's width and height,
        // because subtracting the difference leaves just those values. Its centre moves to half
        // that size, so it spans from the local origin.
        NGUITools.AddWidgetCollider(tweetSpeechBubble);

        BoxCollider[] boxCollider = tweetSpeechBubble.GetComponentsInChildren<BoxCollider>(true);
        if (boxCollider.Length > 0)
        {
            tweetCollider = boxCollider[0];
            Vector2 differenceSize = new Vector2(tweetCollider.size.x - tweetBubbleSprite.width, tweetCollider.size.y - tweetBubbleSprite.height);
            Vector3 scaledSize = tweetCollider.size;

            scaledSize.x -= differenceSize.x;
            scaledSize.y -= differenceSize.y;
            tweetCollider.size = scaledSize;

            Vector3 newCenter = tweetCollider.center;

            newCenter.x = tweetCollider.size.x / 2;
            newCenter.y = tweetCollider.size.y / 2;
            tweetCollider.center = newCenter;
        }
    }

    void OnClickProfile(MenuButton.ClickEvent e)
    {
        // Argument 0 is the user id stored by the ranked-list Init; a click with no arguments is
        // ignored.
        if(e.arguments.Count > 0)
        {
            PlayerProfilePopup.Show(e.arguments[0]);
        }
    }

    void OnClickTweet(MenuButton.ClickEvent evnt)
    {
        PopupSystem ps = MonoSingleton<PopupSystem>.instance;
        string text = evnt.arguments[0];

        // Ignored until Update sets twitterButtonEnabled; once enabled, the click hides the speech
        // bubble.
        if(!twitterButtonEnabled)
        {
            return;
        }

        tweetSpeechBubble.gameObject.SetActive(false);
    }

    void OnClickExitToMenu()
    {
        ShowAdThenDoAction(RaceResults.ExitToMenu);
    }

    void OnClickRestart()
    {
        ShowAdThenDoAction(RaceResults.RestartTrack);
    }

    /// <summary>
    /// Without a GameSystem it just pops the menu. In Challenge mode with opponents it opens
    /// PVPCollect, whose continue action pushes "PVPTrackSelect". Every other case goes through
    /// ShowAdThenDoAction: Jam exits via RaceResults.ExitToMenu, Challenge without opponents
    /// reloads the menu scene and pushes MainMenu then PvPChallenges, and other modes pop the menu.
    /// </summary>
    void OnClickNext()
    {
        if (!MonoSingleton<GameSystem>.hasInstance)
        {
            MonoSingleton<MenuSystem>.instance.Pop();
            return;
        }
        
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        if (gameSystem.gameMode == GameSystem.GameMode.Challenge &&
            gameSystem.opponents.Length > 0)
        {
            PVPCollect pvpCollect = MonoSingleton<MenuSystem>.instance.CreateMenu<PVPCollect>();
            pvpCollect.continueAction = () =>
                {
                    MonoSingleton<MenuSystem>.instance.Push("PVPTrackSelect");
                };
            MonoSingleton<MenuSystem>.instance.Push(pvpCollect);
        }
        else
        {
            ShowAdThenDoAction(delegate { 
            if(gameSystem.gameMode == GameSystem.GameMode.Jam)
            {
                RaceResults.ExitToMenu();
            }
            else if (gameSystem.gameMode == GameSystem.GameMode.Challenge)
            {
                Debug.Log("Exit to menu");
                SceneLoader.Load(Scenes.menuScene, delegate
                {
                    MonoSingleton<MenuSystem>.instance.Push("MainMenu", "PvPChallenges");
                });
            }
            else
            {
                MonoSingleton<MenuSystem>.instance.Pop();
            }
            });
        }
    }

    /// <summary>
    /// Picks the ad placement for the mode and hands the action to AdManager.ShowAd; modes without
    /// a placement run the action straight away. Callers need a GameSystem, since the instance is
    /// read without a hasInstance check.
    /// </summary>
    private void ShowAdThenDoAction(System.Action action)
    {
        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        AdManager adManager = MonoSingleton<AdManager>.instance;

        switch(gameSystem.gameMode)
        {
            case GameSystem.GameMode.Jam:
                adManager.ShowAd("Race Results Button Jam", action);
                break;
            case GameSystem.GameMode.Career:
            case GameSystem.GameMode.ReplayAttack:
                adManager.ShowAd("Race Results Button Career", action);
                break;
            case GameSystem.GameMode.Challenge:
                adManager.ShowAd("Race Results Button Versus", action);
                break;
            default:
                action();
                break;
        }
    }
}
