/*
 * Drives one bike card in the pits screen. Setting bikeNumber derives the card's id and its "#n"
 * label. isUnlocked combines free, purchased and achievement-unlocked state. SetAchievements
 * builds one cup row per achievement requirement the first time it runs, and may unlock the
 * achievement itself. UpdateAchievements later flips the cup sprites in the rows that were built.
 * Equip writes the bike to the player's profile before telling the owning Pits; Buy passes the
 * bike number to RecvAndroidMessage.
 */
using System.Collections.Generic;
using UnityEngine;


public class PitsBikeItem : PitsItem
{
    /// <summary>
    /// Shows the one-based bike number, for example "#3" for bike 2.
    /// </summary>
    public UILabel label;
    public UIButton equipButton;
    public UIButton buyButton;
    public UILabel buyButtonLabel;
    public UISprite equipped;
    public Transform bikePosition;
    /// <summary>
    /// Becomes the first requirement row and is also the object cloned for every later row.
    /// </summary>
    public PitsItemCup templateCup;
    public MenuBike bike;
    
    /// <summary>
    /// Cups appended in the order SetAchievements builds them; UpdateAchievements reads them by
    /// requirement index.
    /// </summary>
    public List<PitsItemCup> achievementRequirements;
    public List<UISprite> speedDots;
    public List<UISprite> accelerationDots;

    /// <summary>
    /// Stop-sign object; its active state is also what isPurchaseAllowed reports.
    /// </summary>
    public GameObject locked;

    /// <summary>
    /// Parent object for the built cup rows; null until SetAchievements first builds them, and
    /// after that the rows are only re-shown, not rebuilt.
    /// </summary>
    GameObject requirements;

    int m_bikeNumber;

    /// <summary>
    /// Assigning a number stores it, derives id as "bike" plus the number (bike 2 gives "bike2",
    /// the key isUnlocked looks up), and labels the card with the number plus one.
    /// </summary>
    public int bikeNumber
    {
        set
        {
            m_bikeNumber = value;
            this.id = "bike" + bikeNumber;
            this.label.text = "#" + (m_bikeNumber + 1);
        }
        get
        {
            return m_bikeNumber;
        }
    }

    public void ShowStopSign(bool show)
    {
        this.locked.SetActive(show);
    }
    
    /// <summary>
    /// True exactly while the stop sign set by ShowStopSign is active.
    /// </summary>
    public bool isPurchaseAllowed {
        get {
            return this.locked.activeSelf;
        }
    }

    /// <summary>
    /// Bike 0 is always available. Any other bike counts as unlocked if it has been bought, or if
    /// an achievement with this item's id exists and is unlocked. HasAchievement is checked first
    /// so GetAchievement is only asked for ids that exist.
    /// </summary>
    public override bool isUnlocked
    {
        get
        {
            if (this.bikeNumber == 0) return true;
            if (MonoSingleton<Purchases>.instance.IsBikePurchased(this.bikeNumber)) return true;
            if (MonoSingleton<AchievementSystem>.instance.HasAchievement(this.id))
            {
                Achievements.Achievement achievement = MonoSingleton<AchievementSystem>.instance.GetAchievement(this.id);
                if (achievement.unlocked) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Runs each frame after Update and keeps the 3D bike's render order tied to the card label.
    /// </summary>
    void LateUpdate()
    {
        if (this.bike != null)
        {
            this.bike.SetRenderOrderTarget(this.label);
        }
    }

    /// <summary>
    /// Lights the first N dots of each row. Speed 3 on five dots enables indices 0 to 2; zero or a
    /// negative value lights none, and a value above the dot count lights all of them.
    /// </summary>
    public void SetupStats(int speed, int acceleration)
    {
        for (int i = 0; i < this.speedDots.Count; i++)
        {
            this.speedDots[i].enabled = i < speed;
        }

        for (int i = 0; i < this.accelerationDots.Count; i++)
        {
            this.accelerationDots[i].enabled = i < acceleration;
        }
    }

    /// <summary>
    /// Re-reads each requirement's fulfilled state and swaps the lit and unlit cup sprites to
    /// match. It indexes achievementRequirements by requirement index, so that list must hold a cup
    /// for every index up to achievement.requirements.Count.
    /// </summary>
    public void UpdateAchievements(Achievements.Achievement achievement)
    {
        for (int i = 0; i < achievement.requirements.Count; i++)
        {
            bool fulfilled = achievement.requirements[i].isFulfilled;
            this.achievementRequirements[i].cupEnabled.gameObject.SetActive(fulfilled);
            this.achievementRequirements[i].cupDisabled.gameObject.SetActive(!fulfilled);
        }
    }

    /// <summary>
    /// With no achievement or no requirements, it hides the template cup and any rows that were
    /// built. Once rows exist, it only re-shows them and returns. Otherwise it builds the rows,
    /// positions them and fills in their text.
    /// </summary>
    public void SetAchievements(Achievements.Achievement achievement)
    {
        AchievementSystem pvpAchievements = MonoSingleton<AchievementSystem>.instance;
        Divisions divisions = Divisions.instance;
        if (achievement == null || achievement.requirements.Count < 1)
        {
            this.templateCup.gameObject.SetActive(false);
            if (this.requirements != null)
            {
                this.requirements.SetActive(false);
            }
            return;
        }
        else
        {
            // Rows are built once; later calls re-activate them and leave the texts as they were.
            if (this.requirements != null)
            {
                this.templateCup.gameObject.SetActive(true);
                this.requirements.SetActive(true);
                return;
            }

            // If not unlocked, just combine all requirements to see if they're all fulfilled with this bike.
            if (!achievement.unlocked)
            {
                // AND of every requirement. The list has at least one entry here, so true means
                // every requirement really is fulfilled.
                bool completed = true;
                foreach (Achievements.Requirement item in achievement.requirements)
                {
                    completed &= item.isFulfilled;
                }

                if (completed)
                {
                    achievement.Unlock();
                }
            }

            int tracksComplete;
            int tracksWon;
            // Counted once before the loop, for the career progress suffixes further down.
            divisions.CountCompletedTracks(out tracksComplete, out tracksWon);

            this.requirements = new GameObject();
            this.requirements.transform.parent = this.transform;
            // Only UnlockedAchievementRequirement entries whose referenced achievement is found
            // get a cup; any other requirement adds no row.
            for (int i = 0; i < achievement.requirements.Count; i++)
            {
                Achievements.Requirement req = achievement.requirements[i];
                if (req is Achievements.UnlockedAchievementRequirement)
                {
                    Achievements.UnlockedAchievementRequirement unlockedReq = req as Achievements.UnlockedAchievementRequirement;

                    Achievements.Achievement reqAchievement = pvpAchievements.GetAchievement(unlockedReq.achievementId);
                    if (reqAchievement != null)
                    {
                        // Index 0 reuses the template itself, and later indices get a clone that
                        // keeps the template's name.
                        PitsItemCup cup = this.templateCup;
                        if (i != 0)
                        {
                            cup = GameObjectTools.Instantiate<PitsItemCup>(this.templateCup.gameObject);
                            cup.name = this.templateCup.name;
                        }
                        cup.transform.parent = this.requirements.transform;

                        // Each row sits 35 units below the template per index; index 2 lands 70
                        // below. Storing the Vector2 back into position sets z to 0.
                        Vector2 position = this.templateCup.transform.position;
                        position.y -= i * 35;
                        cup.transform.position = position;

                        this.achievementRequirements.Add(cup);
                        UILabel label = cup.GetComponentInChildren<UILabel>();
                        
                        
                        // Set the text.
                        string newDescription = reqAchievement.description;

                        if (reqAchievement.id == "race_against_1_country_leaderboard_players")
                        {
                            newDescription = string.Format("国家比赛：[F9D042]丘陵[-]赛道上获胜计时赛");
                        }
                        else if (reqAchievement.id == "career_rocket_mission_1")
                        {
                            newDescription = string.Format("28秒内完成[F9D042]永恒赛道[-] (可用火箭)");
                        }
                        else if (reqAchievement.id == "race_against_1_jam_players")
                        {
                            newDescription = string.Format("参加多玩家[F9D042]Jam[-]模式");
                        }
                        else if (reqAchievement.id == "career_mission_2")
                        {
                            newDescription = string.Format("在[F9D042]精挑细选[-]赛道上获胜并做倒翻筋斗");
                        }
                        else if (reqAchievement.id == "career_mission_3")
                        {
                            newDescription = string.Format("在[F9D042]冒险[-]赛道上获胜并做前空翻");
                        }
                        else if (reqAchievement.id == "career_mission_4")
                        {
                            newDescription = string.Format("在[F9D042]黑马[-]赛道上获胜并做6个倒翻筋斗");
                        }
                        else if (reqAchievement.id == "career_rocket_mission_2")
                        {
                            newDescription = string.Format("38秒内完成[F9D042]无名洞窟[-]必须要用[F9D042]火箭[-]");
                        }
                        // Only achievements that are still locked get a live progress suffix. It
                        // comes from achievement variables or from the track counts, and it is
                        // left off once the count reaches its target. For example, tracksComplete
                        // 2 for career_beat_4_tracks gives " (2/4)", while 4 or more gives no
                        // suffix. When the suffix is left off, string.Format simply ignores the
                        // extra argument.
                        if (!reqAchievement.unlocked)
                        {
                            if (reqAchievement.id == "social_1000_attempts")
                            {
                                int attempts = pvpAchievements.GetVariable<int>("social_attempts");
                                newDescription = string.Format(" [F9D042]随便[-] 排行上一千次尝试" + (attempts < 1000 ? " ({0}/1000)" : ""), attempts);
                            }
                            else if (reqAchievement.id == "jam_win_against_3_players_today")
                            {
                                int jamWins = pvpAchievements.GetVariable<int>("jam_race_wins_today");
                                newDescription = string.Format("一天内获胜3个[F9D042]Jam[-]赛道" + (jamWins < 3 ? " ({0}/3)" : ""), jamWins);
                            }
                            else if (reqAchievement.id == "jam_race_3_days_consecutively")
                            {
                                int jamDaysInRow = pvpAchievements.GetVariable<int>("jam_races_consecutive_days");
                                newDescription = string.Format("一天内获胜3个[F9D042]Jam[-]比赛" + (jamDaysInRow < 3 ? " ({0}/3)" : ""), jamDaysInRow);
                            }
                            else if (reqAchievement.id == "jam_win_3_rounds_consecutively")
                            {
                                int jamRacesWon = pvpAchievements.GetVariable<int>("jam_races_won_consecutive_jam_rounds");
                                newDescription = string.Format("连续3周获胜[F9D042]Jam[-]比赛" + (jamRacesWon < 3 ? " ({0}/3)" : ""), jamRacesWon);
                            }
                            else if (reqAchievement.id == "career_beat_4_tracks")
                            {
                                newDescription = string.Format("生涯中完成4个赛道" + (tracksComplete < 4 ? " ({0}/4)" : ""), tracksComplete);
                            }
                            else if (reqAchievement.id == "career_beat_9_tracks")
                            {
                                newDescription = string.Format("生涯中完成9个赛道" + (tracksComplete < 9 ? " ({0}/9)" : ""), tracksComplete);
                            }
                            else if (reqAchievement.id == "career_beat_4_aces")
                            {
                                newDescription = string.Format("生涯模式中4个赛道上占第一名" + (tracksWon < 4 ? " ({0}/4)" : ""), tracksWon);
                            }
                            else if (reqAchievement.id == "career_beat_18_tracks")
                            {
                                newDescription = string.Format("生涯模式中完成18个赛道" + (tracksComplete < 18 ? " ({0}/18)" : ""), tracksComplete);
                            }
                            else if (reqAchievement.id == "career_beat_21_aces")
                            {
                                newDescription = string.Format("生涯模式中21个赛道上占第一名" + (tracksWon < 21 ? " ({0}/21)" : ""), tracksWon);
                            }
                            else if (reqAchievement.id == "career_beat_36_tracks")
                            {
                                newDescription = string.Format("生涯模式中完成36个赛道" + (tracksComplete < 36 ? " ({0}/36)" : ""), tracksComplete);
                            }
                            else if (reqAchievement.id == "career_beat_32_aces")
                            {
                                newDescription = string.Format("生涯模式中32个赛道上占第一名" + (tracksWon < 32 ? " ({0}/32)" : ""), tracksWon);
                            }
                        }
                        label.text = newDescription;

                        // Set the cup.
                        cup.cupEnabled.gameObject.SetActive(reqAchievement.unlocked);
                        // Unlocked achievements show the lit cup and locked ones the unlit cup;
                        // the two are always opposite.
                        cup.cupDisabled.gameObject.SetActive(!reqAchievement.unlocked);
                    }
                    else
                    {
                        // The requirement gets no cup row, and the loop goes on to the next one.
                        Debug.LogWarning("Failed to load achievement: " + unlockedReq.achievementId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The profile is updated and saved before Pits is notified, so Pits sees the new bike already
    /// stored on the profile.
    /// </summary>
    public void OnClickEquip()
    {
        PublicProfile me = PublicProfile.GetMe();
        me.playerSkin.bikeId = this.bikeNumber;
        me.bikeClass = this.bikeNumber;
        me.UpdateModificationDateAndSave();

        this.pits.OnClickEquip(this.bikeNumber);
    }

    /// <summary>
    /// Hands the purchase to RecvAndroidMessage.BuyBike with this card's bike number, then logs the
    /// number.
    /// </summary>
    public void OnClickBuy()
    {
        RecvAndroidMessage.BuyBike(bikeNumber);
        Debug.Log(" _______________ bikeNumber=" + bikeNumber);
    }
}
