/*
 * Shows the experience a player earned from a PvP challenge as a staged count-up, then animates
 * the level badge and, on continue, may show a level-up reward, a paragon tutorial or a
 * next-reward prompt before closing. Setup stores the reward and resets the display,
 * GainExperience starts counting, and Update steps countState from 0 to 5 through score, victory
 * bonus, second bonus, multiplier, bonus multiplier and finish. Stages that call SwitchState end
 * with a 0.3 second pause before the next one. oldExpTotal carries the running total between
 * stages, while oldExpTotalNoMultiplier keeps the pre-multiplier sum so that ApplyBonusExperience,
 * called by the boost popup, can replay from the multiplier stage with new values. OnClickContinue
 * branches on which of the levelUp, nextReward and paragonTutorial panels is active.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class PVPCollect : Popup
{
	private const string unicodeMultiplier = "×";

	public Animation experienceAnimation;

	public Animation bonus1FailedAnimation;

	public Animation bonus2FailedAnimation;

	public Animation bonusXPAnimation;

	public ParticleSystem levelUpParticle;

	public ParticleSystem xpBoostIncreasedParticle;

	public ParticleSystem nextRewardParticle;

	/// <summary>
	/// Played one per finished stage by SwitchState, indexed by countState; ApplyBonusExperience
	/// also plays indices 0 and 1 directly, so the list needs at least two entries.
	/// </summary>
	public List<Animation> arrows;

	public LevelBadge levelBadge;

	public UILabel titleLabel;

	public UILabel xpToNextLabel;

	public UILabel xpToNextTitle;

	public UILabel xpGainedLabel;

	public PVPCollect.Bonus scoreItem;

	public PVPCollect.Bonus bonusItem1;

	public PVPCollect.Bonus bonusItem2;

	public PVPCollect.Bonus multiplierItem;

	public PVPCollect.Bonus totalXPItem;

	public GameObject xpMultiplierFrame;

	public GameObject levelUp;

	public GameObject nextReward;

	public GameObject paragonTutorial;

	public UILabel paragonDescription;

	public UISprite nextRewardSprite;

	public UISprite clockRewardSprite;

	public UISprite unlockedRewardSprite;

	public UILabel unlockedTitle;

	public UILabel unlockedDescription;

	public UILabel rewardTitle;

	public UILabel rewardDescription;

	public GameObject unlockedContinueButton;

	public GameObject unlockedEquipButton;

	public GameObject unlockedDontEquipButton;

	public PopupButton nextRewardUnlockButton;

	public PopupButton nextRewardContinueButton;

	[SerializeField]
	private GameObject freeBoostBubble;

	[SerializeField]
	private GameObject freeBoostBubbleTapText;

	[SerializeField]
	private GameObject freeBoostBubbleVideoText;

	[NonSerialized]
	public bool didWatchVideo;

	public bool canGetFreeBoost;

	/// <summary>
	/// Time scale for the count-up timer and the pauses between stages: 1 normally, 3 after
	/// OnClickSkipAnim.
	/// </summary>
	private float skipAnimFactor = 1f;

	private Achievements.Achievement rewardAchievement;

	/// <summary>
	/// Running total shown in the total label: the sum of score and bonuses after stages 0 to 2,
	/// then multiplied in stages 3 and 4.
	/// </summary>
	private long oldExpTotal;

	/// <summary>
	/// Sum of score and bonuses only; ApplyBonusExperience restores oldExpTotal from it before
	/// replaying the multiplier stages.
	/// </summary>
	private long oldExpTotalNoMultiplier;

	private bool isCounting;

	/// <summary>
	/// Pause left before the current stage runs; Update only advances a stage once this is below
	/// zero.
	/// </summary>
	private float delayBetweenStages;

	/// <summary>
	/// Current count-up stage: 0 score, 1 victory bonus, 2 second bonus, 3 multiplier, 4 bonus
	/// multiplier, 5 finish.
	/// </summary>
	private int countState;

	private float countUpTimer;

	/// <summary>
	/// True after a skip or during a bonus replay, so stage 5 does not play the end animation a
	/// second time.
	/// </summary>
	private bool didSkip;

	/// <summary>
	/// Lets the first OnEnter pass without replaying the end animation.
	/// </summary>
	private bool isFirstTime = true;

	/// <summary>
	/// Makes AnimateLevelBadge call AnimateBonusExp instead of Animate.
	/// </summary>
	private bool isApplyingBonusExp;

	/// <summary>
	/// Never reset, so bonusXPAnimation plays at most once per popup instance.
	/// </summary>
	private bool hasPlayedBonusAnimation;

	/// <summary>
	/// When set, Close calls it instead of base.OnClickBack.
	/// </summary>
	public Action continueAction;

	private ChallengeManager.Reward reward;

	/// <summary>
	/// True once the stored count of PvP matches reaches the threshold from the A/B test settings.
	/// </summary>
	private bool didPlayEnoughMatchesForFreeXpBoost
	{
		get
		{
			AchievementSystem instance = MonoSingleton<AchievementSystem>.instance;
			int matchesPlayed = instance.GetVariable<int>("pvp_matches_played", 0);
			return matchesPlayed >= GameABTests.pvp.matchesPlayedUntilFreeXPBoost;
		}
	}

	/// <summary>
	/// The shown value reaches the full score at half the stage time and holds for the rest.
	/// Example: score 200, timer 0.25 gives Lerp at 0.5, so 100, shown as prefix plus 100 with
	/// total oldExpTotal + 100. At timer 1 the stage ends and the score is added to both totals.
	/// </summary>
	private void CountUp(long score, PVPCollect.Bonus bonus, string prefix = "")
	{
		long current = (long)Mathf.Lerp(0f, (float)score, Mathf.Clamp01(this.countUpTimer * 2f));
		bonus.value.text = prefix + current;
		this.SetTotalExp(this.oldExpTotal + current);
		if (this.countUpTimer >= 1f)
		{
			this.SwitchState();
			this.oldExpTotal += score;
			this.oldExpTotalNoMultiplier += score;
		}
	}

	protected override void Update()
	{
		// A stage only runs after the pause set by SwitchState has counted below zero; otherwise
		// the pause is counted down at the bottom.
		if (this.isCounting && this.delayBetweenStages < 0f)
		{
			this.countUpTimer += Time.deltaTime * this.skipAnimFactor;
			switch (this.countState)
			{
			case 0:
				this.CountUp(this.reward.expScore, this.scoreItem, string.Empty);
				break;
			case 1:
			{
				// With no victory bonus the failed animation is played instead of counting; this
				// branch does not call SwitchState itself.
				if (this.reward.expWinBonus == 0L)
				{
					this.bonus1FailedAnimation.Play();
					break;
				}
				this.CountUp(this.reward.expWinBonus, this.bonusItem1, "+");
				break;
			}
			case 2:
			{
				if (this.reward.expFinishBonus == 0L)
				{
					this.bonus2FailedAnimation.Play();
					break;
				}
				this.CountUp(this.reward.expFinishBonus, this.bonusItem2, "+");
				break;
			}
			case 3:
			{
				// The total shows oldExpTotal times the climbing multiplier, floored at 1 so it
				// never dips below the pre-multiplier sum. Example: sum 300, multiplier 1.5, timer
				// 0.25 gives 0.75, so 300 is shown; at timer 0.5 it shows 450 and the label
				// "×1.5".
				float multiplier = (float)this.reward.expMultiplier;
				float currentMultiplier = Mathf.Lerp(0f, multiplier, Mathf.Clamp01(this.countUpTimer * 2f));
				this.multiplierItem.value.text = "×" + string.Format("{0:F1}", currentMultiplier);
				this.SetTotalExp((long)((float)this.oldExpTotal * Mathf.Max(currentMultiplier, 1f)));
				if (this.countUpTimer >= 1f)
				{
					this.SwitchState();
					// expMultiplier is a double, so the product is computed in double and
					// truncated back to long.
					this.oldExpTotal = (long)(this.oldExpTotal * this.reward.expMultiplier);
				}
				break;
			}
			case 4:
			{
				// No bonus multiplier: the stage is passed at once, though SwitchState still plays
				// the arrow and adds the 0.3 second pause.
				if (!this.reward.expBonusMultiplier.HasValue)
				{
					this.SwitchState();
					break;
				}
				// The label shows the base plus the growing bonus, for example 1.5 + 0.5 gives
				// "×2.0", while the total is scaled by 1 plus the current bonus.
				float baseMultiplier = (float)this.reward.expMultiplier;
				float bonusMultiplier = (float)this.reward.expBonusMultiplier.Value;
				float currentBonus = Mathf.Lerp(0f, bonusMultiplier, Mathf.Clamp01(this.countUpTimer * 2f));
				this.multiplierItem.value.text = "×" + string.Format("{0:F1}", baseMultiplier + currentBonus);
				if (!this.hasPlayedBonusAnimation)
				{
					this.bonusXPAnimation.Play();
					this.hasPlayedBonusAnimation = true;
				}
				this.SetTotalExp((long)((float)this.oldExpTotal * (1f + currentBonus)));
				if (this.countUpTimer >= 1f)
				{
					this.SwitchState();
					this.oldExpTotal = (long)(this.oldExpTotal * this.reward.expBonusMultiplier.Value);
				}
				break;
			}
			case 5:
			{
				// A skip already played the end animation. Clearing isCounting stops Update from
				// touching the stages again.
				if (!this.didSkip)
				{
					this.experienceAnimation.Play("PVPCollect Experience Gained End");
				}
				this.AnimateLevelBadge();
				this.isCounting = false;
				break;
			}
			}
		}
		else if (this.isCounting)
		{
			this.delayBetweenStages -= Time.deltaTime * this.skipAnimFactor;
		}
	}

	/// <summary>
	/// On a later entry, such as returning from the boost popup, the end animation is replayed
	/// unless a follow-up panel is showing. The purchase listener is what lets OnPurchaseSuccessful
	/// react to a reward unlock.
	/// </summary>
	public override void OnEnter()
	{
		if (this.isFirstTime)
		{
			this.isFirstTime = false;
		}
		else if (!this.levelUp.activeSelf && !this.nextReward.activeSelf && !this.paragonTutorial.activeSelf)
		{
			this.experienceAnimation.Play("PVPCollect Experience Gained End");
		}
		MonoSingleton<Purchases>.instance.AddListeners(new Action<PurchasableItem, PurchaseReceipt, bool>(this.OnPurchaseSuccessful), null, null, null);
	}

	/// <summary>
	/// The Purchases singleton may already be gone at teardown, hence the hasInstance check.
	/// </summary>
	private void OnDestroy()
	{
		if (MonoSingleton<Purchases>.hasInstance)
		{
			MonoSingleton<Purchases>.instance.RemoveListeners(new Action<PurchasableItem, PurchaseReceipt, bool>(this.OnPurchaseSuccessful), null, null, null);
		}
	}

	private void SetTotalExp(long exp)
	{
		this.totalXPItem.value.text = exp.ToString();
	}

	/// <summary>
	/// Called with the boosted reward after a boost succeeds. It restarts counting at the
	/// multiplier stage from the pre-multiplier sum, sets didSkip so the end animation is not
	/// replayed, and sets isApplyingBonusExp so the badge uses AnimateBonusExp.
	/// </summary>
	public void ApplyBonusExperience(ChallengeManager.Reward reward)
	{
		this.reward = reward;
		this.isCounting = true;
		this.countState = 3;
		this.oldExpTotal = this.oldExpTotalNoMultiplier;
		this.didSkip = true;
		this.countUpTimer = 0f;
		this.skipAnimFactor = 1f;
		this.isApplyingBonusExp = true;
		this.xpToNextLabel.text = reward.newLevelExperienceLeft.ToString();
		this.xpGainedLabel.text = reward.newLevelExperience.ToString();
		this.freeBoostBubble.SetActive(false);
		this.arrows[0].Play();
		this.arrows[1].Play();
		this.xpMultiplierFrame.SetActive(true);
	}

	/// <summary>
	/// Resets the popup for a new reward, labels the second bonus by win or loss, decides which
	/// free-boost bubble to show and records the finished challenge in the player's profile.
	/// </summary>
	public void Setup(ChallengeManager.Reward reward)
	{
		this.reward = reward;
		this.levelBadge.Set(reward.oldLevel, reward.oldParagon, reward.oldLevelProgress, null);
		// Fires during the badge animation when a level is crossed; OnClickContinue clears it.
		this.levelBadge.onNewLevel = delegate(int newLevel)
		{
			this.titleLabel.text = "Level Up";
			this.levelUpParticle.Play();
		};
		this.xpToNextTitle.text = "XP TO NEXT LEVEL";
		this.xpToNextLabel.text = reward.newLevelExperienceLeft.ToString();
		this.xpGainedLabel.text = reward.newLevelExperience.ToString();
		this.titleLabel.text = "Experience Gained";
		this.oldExpTotal = 0L;
		this.didSkip = false;
		this.skipAnimFactor = 1f;
		this.isApplyingBonusExp = false;
		this.bonusItem1.title.text = "VICTORY\nBONUS";
		if (reward.won)
		{
			this.bonusItem2.title.text = "DOMINATION\nBONUS";
		}
		else
		{
			this.bonusItem2.title.text = "CLOSE\nCALL";
		}
		this.freeBoostBubble.SetActive(false);
		this.freeBoostBubbleTapText.SetActive(false);
		this.freeBoostBubbleVideoText.SetActive(false);
		if (this.didPlayEnoughMatchesForFreeXpBoost)
		{
			// With no boost on this reward yet, a free boost is offered; the video bubble needs a
			// loaded rewarded video and the daily video limit not reached. With a multiplier above
			// 1 the tap bubble is shown instead.
			if (reward.expMultiplier <= 1.0)
			{
				this.canGetFreeBoost = true;
				if (MonoSingleton<AdManager>.instance.hasRewardedVideo && PVPIncreaseXPMultiplier.IsAllowedToWatchRewardedVideo())
				{
					this.freeBoostBubble.SetActive(true);
					this.freeBoostBubbleVideoText.SetActive(true);
				}
			}
			else
			{
				this.freeBoostBubble.SetActive(true);
				this.freeBoostBubbleTapText.SetActive(true);
			}
		}
		// Runs on every Setup call, so calling Setup twice for one reward records the challenge
		// twice.
		PublicProfile me = PublicProfile.GetMe();
		me.pvpStats.CompleteChallenge(new bool?(reward.won));
		me.UpdateModificationDateAndSave();
	}

	public void GainExperience()
	{
		this.isCounting = true;
		// A negative delay lets the first stage start on the next Update with no pause.
		this.delayBetweenStages = -1f;
	}

	private void AnimateLevelBadge()
	{
		// The callback is assigned before animating so the finished level is saved when the badge
		// stops.
		this.levelBadge.onFinished = new Action(this.OnFinishAnimatingLevelBadge);
		if (this.isApplyingBonusExp)
		{
			this.levelBadge.AnimateBonusExp(reward.newLevel, reward.newParagon, reward.newLevelProgress);
		}
		else
		{
			this.levelBadge.Animate(reward.newLevel, reward.newParagon, reward.newLevelProgress);
		}
	}

	private void OnFinishAnimatingLevelBadge()
	{
		AchievementSystem instance = MonoSingleton<AchievementSystem>.instance;
		instance.SetVariable<int>("player_level", (int)this.reward.newLevel);
		instance.SaveIfDirty();
	}

	/// <summary>
	/// Plays the arrow for the stage just finished, if there is one; leaving stage 5 in a
	/// four-arrow list is skipped by the bounds check. Then it starts the 0.3 second pause and
	/// resets the timer.
	/// </summary>
	public void SwitchState()
	{
		if (this.countState < this.arrows.Count)
		{
			this.arrows[this.countState].Play();
		}
		this.delayBetweenStages = 0.3f;
		this.countUpTimer = 0f;
		this.countState++;
	}

	/// <summary>
	/// Clears the badge callbacks so a running animation no longer changes the title, and saves the
	/// new level. A shown next-reward or paragon panel closes; a shown level-up panel moves on to
	/// the paragon tutorial only when this reward first reached the max level. Otherwise this is
	/// the first continue, which shows a level-up panel, a next-reward nag or closes.
	/// </summary>
	protected void OnClickContinue()
	{
		this.levelBadge.onNewLevel = null;
		this.levelBadge.onFinished = null;
		this.experienceAnimation.playAutomatically = false;
		AchievementSystem instance = MonoSingleton<AchievementSystem>.instance;
		instance.SetVariable<int>("player_level", (int)this.reward.newLevel);
		// Example: old level 4, new level 6 gives 2 levels gained.
		int levelsGained = (int)(this.reward.newLevel - this.reward.oldLevel);
		int paragonsGained = (int)(this.reward.newParagon - this.reward.oldParagon);
		bool didLevelUp = levelsGained > 0 || paragonsGained > 0;
		bool isLevelUpShown = this.levelUp.activeSelf;
		bool isNextRewardShown = this.nextReward.activeSelf;
		bool isParagonTutorialShown = this.paragonTutorial.activeSelf;
		if (isNextRewardShown || isParagonTutorialShown)
		{
			this.Close();
		}
		else if (isLevelUpShown)
		{
			if (this.reward.oldLevel < this.reward.maxLevel && this.reward.newLevel == this.reward.maxLevel)
			{
				Animation levelUpAnimation = this.levelUp.GetComponent<Animation>();
				levelUpAnimation.Play("PVPCollect Level Up Move Out");
				this.paragonTutorial.SetActive(true);
				// Replace only changes the text while the placeholder is still in it.
				this.paragonDescription.text = this.paragonDescription.text.Replace("<LVL>", this.reward.newLevel.ToString());
			}
			else
			{
				this.Close();
			}
		}
		else
		{
			this.TrackOnlySwrve("gameplay.challenge.collect.continue");
			List<Achievements.Achievement> pvpRewardAchievements = GameAchievements.GetPvpRewardAchievements();
			this.experienceAnimation.Play("PVPCollect Experience Gained Out");
			Achievements.Achievement nextPvpRewardAchievement = GameAchievements.GetNextPvpRewardAchievement(pvpRewardAchievements);
			// The nag is skipped until the stored counter reaches the interval, then the counter
			// resets. Example with interval 3: counts 0, 1 and 2 close and increment; at 3 it
			// resets to 0 and the next reward may show.
			bool skipNag = true;
			if (GamePrefs.PVPNextRewardNagIndex >= GameABTests.pvp.nextLevelUpRewardNagInterval)
			{
				skipNag = false;
				GamePrefs.PVPNextRewardNagIndex = 0;
			}
			if (didLevelUp)
			{
				// Setting the counter to int.MaxValue makes the next continue without a level-up
				// show the nag; the increment path needs a value below the interval, so it cannot
				// overflow.
				GamePrefs.PVPNextRewardNagIndex = int.MaxValue;
				Achievements.Achievement achievement = GameAchievements.CheckShowPVPRewardUnlocked(pvpRewardAchievements);
				bool hasUnlockedReward = achievement != null;
				this.unlockedRewardSprite.gameObject.SetActive(hasUnlockedReward);
				this.clockRewardSprite.gameObject.SetActive(!hasUnlockedReward);
				bool isMaxLevel = this.reward.newLevel >= this.reward.maxLevel;
				if (isMaxLevel)
				{
					this.unlockedTitle.text = "You've Reached All-Star Level " + this.reward.newParagon;
				}
				else
				{
					this.unlockedTitle.text = "You've Reached Level " + this.reward.newLevel;
				}
				if (hasUnlockedReward)
				{
					this.TrackOnlySwrve("gameplay.challenge.collect.unlocked_reward");
					this.unlockedRewardSprite.atlas.SetTextureQuality();
					this.unlockedRewardSprite.spriteName = PvPRewards.GetSpriteName(achievement);
					this.unlockedRewardSprite.MakePixelPerfect();
					this.unlockedRewardSprite.SetDimensions((int)((float)this.unlockedRewardSprite.width * 1.5f), (int)((float)this.unlockedRewardSprite.height * 1.5f));
					this.rewardAchievement = achievement;
					string achievementTitle = this.rewardAchievement.title;
					this.unlockedDescription.text = achievementTitle + " Unlocked!";
					// Levels beyond the first give time extenders, for example 3 levels gained
					// gives 2.
					if (levelsGained > 1)
					{
						MonoSingleton<Purchases>.instance.AddFreeTimeExtenders(levelsGained - 1, "pvp_levelup");
					}
				}
				else
				{
					this.TrackOnlySwrve("gameplay.challenge.collect.unlocked_clock");
					// Max guards against a zero or negative sum, so at least one minute is
					// granted; for example 0 levels and 1 paragon gives 1 minute.
					int extraMinutes = Mathf.Max(levelsGained + paragonsGained, 1);
					MonoSingleton<Purchases>.instance.AddFreeTimeExtenders(extraMinutes, "pvp_levelup");
					this.unlockedDescription.text = string.Concat(new object[]
					{
						"You got ",
						extraMinutes,
						" extra minute",
						(extraMinutes <= 1) ? string.Empty : "s",
						"!"
					});
				}
				// Equip and don't-equip replace the single continue button only for an equippable
				// unlocked reward.
				bool canEquip = hasUnlockedReward && PvPRewards.CanEquip(achievement);
				this.unlockedEquipButton.SetActive(canEquip);
				this.unlockedDontEquipButton.SetActive(canEquip);
				this.unlockedContinueButton.SetActive(!canEquip);
				// Saves the time extenders granted above.
				MonoSingleton<Purchases>.instance.SaveIfDirty();
				this.nextReward.SetActive(false);
				this.paragonTutorial.SetActive(false);
				this.levelUp.SetActive(true);
			}
			else if (skipNag)
			{
				GamePrefs.PVPNextRewardNagIndex++;
				this.Close();
			}
			else if (nextPvpRewardAchievement != null)
			{
				this.TrackOnlySwrve("gameplay.challenge.collect.next_reward");
				string title = nextPvpRewardAchievement.title;
				this.rewardAchievement = nextPvpRewardAchievement;
				bool didShowNextReward = false;
				// Only requirements whose id starts with "level" set the text, reading the
				// required level from that level achievement's first requirement; if several
				// match, the last one's text stays. The unlock button shows only when the reward
				// can be bought.
				for (int i = 0; i < nextPvpRewardAchievement.requirements.Count; i++)
				{
					Achievements.UnlockedAchievementRequirement unlockedAchievementRequirement = nextPvpRewardAchievement.requirements[i] as Achievements.UnlockedAchievementRequirement;
					if (unlockedAchievementRequirement.achievementId.StartsWith("level"))
					{
						Achievements.Achievement levelAchievement = instance.GetAchievement(unlockedAchievementRequirement.achievementId);
						Achievements.VariableRequirement<int> variableRequirement = levelAchievement.requirements[0] as Achievements.VariableRequirement<int>;
						int requiredValue = variableRequirement.requiredValue;
						this.rewardDescription.text = "Unlock " + title + " at Level " + requiredValue;
						this.nextRewardUnlockButton.gameObject.SetActive(nextPvpRewardAchievement.purchaseKey != null);
						this.nextReward.SetActive(true);
						this.nextRewardSprite.atlas.SetTextureQuality();
						this.nextRewardSprite.spriteName = PvPRewards.GetSpriteName(nextPvpRewardAchievement);
						this.nextRewardSprite.MakePixelPerfect();
						this.nextRewardSprite.SetDimensions((int)((float)this.nextRewardSprite.width * 1.5f), (int)((float)this.nextRewardSprite.height * 1.5f));
						this.levelUp.SetActive(false);
						didShowNextReward = true;
					}
				}
				// No level requirement matched, so there is nothing to show and the popup closes.
				if (!didShowNextReward)
				{
					this.Close();
				}
			}
			else
			{
				this.Close();
			}
		}
		// Runs after every branch, saving the nag counter and the player level variable.
		if (GamePrefs.isDirty)
		{
			GamePrefs.Save();
		}
		instance.SaveIfDirty();
	}

	private void Close()
	{
		this.TrackOnlySwrve("gameplay.challenge.collect.close");
		// The ad is shown only when closing inside the game scene.
		if (Scenes.IsCurrentScene(Scenes.gameScene))
		{
			MonoSingleton<AdManager>.instance.ShowAd("Close Collect In Race", null);
		}
		if (this.continueAction != null)
		{
			this.continueAction();
		}
		else
		{
			base.OnClickBack();
		}
	}

	/// <summary>
	/// Empty override, so any path that reaches DoBack does nothing for this popup.
	/// </summary>
	protected override void DoBack()
	{
	}

	/// <summary>
	/// Works once per count-up: triples the speed of counting, pauses and bonus-failed clips and
	/// jumps the experience animation to its end.
	/// </summary>
	private void OnClickSkipAnim()
	{
		if (this.isCounting && !this.didSkip)
		{
			this.didSkip = true;
			this.skipAnimFactor = 3f;
			this.bonus1FailedAnimation["BonusFailed"].speed = 3f;
			this.bonus2FailedAnimation["BonusFailed"].speed = 3f;
			this.experienceAnimation.Play("PVPCollect Experience Gained End");
		}
	}

	private void OnClickXPBoost()
	{
		this.TrackOnlySwrve("gameplay.challenge.collect.click_xp_boost");
		// Passes this popup so the boost popup can call ApplyBonusExperience and update
		// didWatchVideo and canGetFreeBoost.
		PVPIncreaseXPMultiplier popup = MonoSingleton<PopupSystem>.instance.CreatePopup<PVPIncreaseXPMultiplier>("PVPIncreaseXPMultiplier");
		popup.Init(this.reward, this.canGetFreeBoost, this);
		MonoSingleton<PopupSystem>.instance.Push(popup);
	}

	private void OnClickUnlockNow()
	{
		if (this.rewardAchievement != null)
		{
			Purchases instance = MonoSingleton<Purchases>.instance;
			// The purchase id comes from the reward's purchaseKey through the A/B test settings.
			string rewardPurchaseId = GameABTests.pvp.GetRewardPurchaseId(this.rewardAchievement.purchaseKey);
			instance.InitiatePurchase(rewardPurchaseId);
		}
	}

	/// <summary>
	/// Reacts only when the bought item maps to the purchase key of the reward being shown. It then
	/// moves the don't-equip label onto the unlock button and wires it to Continue, puts the equip
	/// label and Equip action on the continue button, and stops the nag for now.
	/// </summary>
	private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		if (this.rewardAchievement != null && PurchaseId.IsPvpRewardPurchaseId(item.Id) && PurchaseId.GetPvpRewardPurchaseKey(item.Id) == this.rewardAchievement.purchaseKey)
		{
			string continueText = this.unlockedDontEquipButton.GetComponentsInChildren<UILabel>(true)[0].text;
			string equipText = this.unlockedEquipButton.GetComponentsInChildren<UILabel>(true)[0].text;
			this.nextRewardUnlockButton.GetComponentsInChildren<UILabel>(true)[0].text = continueText;
			this.nextRewardUnlockButton.functionName = "Continue";
			this.nextRewardContinueButton.GetComponentsInChildren<UILabel>(true)[0].text = equipText;
			this.nextRewardContinueButton.functionName = "Equip";
			this.rewardDescription.text = this.rewardAchievement.title + " Unlocked!";
			GamePrefs.PVPNextRewardNagIndex = int.MaxValue;
			GamePrefs.Save();
			this.nextRewardParticle.Play();
		}
	}

	private void OnClickEquip()
	{
		// Equips only when allowed, then follows the usual continue path.
		if (PvPRewards.CanEquipWithMessage(this.rewardAchievement))
		{
			PvPRewards.ToggleEquip(this.rewardAchievement, null);
			this.OnClickContinue();
		}
	}

	private void TrackOnlySwrve(string evnt)
	{
		bool hasInstance = MonoSingleton<GameSystem>.hasInstance;
	}

	/// <summary>
	/// Title and value labels for one row of the count-up, set in the inspector.
	/// </summary>
	[Serializable]
	public class Bonus
	{
		public UILabel title;

		public UILabel value;
	}
}
