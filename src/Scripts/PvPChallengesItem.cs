/*
 * Fills one row of the challenge list. It hides every sub-view, then shows exactly one chosen by
 * the challenge status: waiting, collect, play or invite. When there is an opponent, it sets up a
 * level badge and points the profile button at them. It then sets the row marker and loads the
 * profile picture. A placeholder is used when there is no opponent; otherwise the avatar is
 * fetched asynchronously and applied only if the row still belongs to the same opponent.
 */
using Drasania.Net;
using UnityEngine;

public class PvPChallengesItem : MonoBehaviour
{
    public PvPChallengesItemPlay play;
    public PvPChallengesItemCollect collect;
    public PvPChallengesItemWaiting waiting;
    public PvPChallengesItemInvite invite;
    public PvPChallengesItemInviteCategory inviteCategory;

    public GameObject marker;
    
    /// <summary>
    /// Only assigned when the challenge has an opponent, so it can keep a previous opponent's id
    /// after a setup without one.
    /// </summary>
    public string userId { get; private set; }

    public void Setup(Challenge challenge, int challengeIndex, AvatarManager avatarManager, bool shouldMarkItem)
    {
        bool hasOpponent = challenge.opponent != null;
        if (hasOpponent)
        {
            this.userId = challenge.opponent.userId;
        }

        // Clears whatever sub-view a previous Setup showed, so only the one chosen below stays
        // visible.
        this.HideAll();
        UISprite profileSprite = null;
        UIButton profileButton = null;

        switch (challenge.status)
        {
            case Challenge.Status.WaitingForOpponent:
                this.waiting.gameObject.SetActive(true);
                this.waiting.Setup(challenge, challengeIndex);
                if (hasOpponent)
                {
                    this.waiting.InitBadge();
                    this.waiting.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                    this.waiting.profileButton.SetArgument(0, challenge.opponent.userId);
                }
                else
                {
                    this.waiting.profileButton.enabled = false; // enabled in-turn disables the component that handles clicks
                }

                profileButton = this.waiting.profileButton.GetComponent<UIButton>();
                profileSprite = this.waiting.profilePicture;
                break;

            // Active and Completed share one path: a pending reward id shows the collect view,
            // otherwise the play view.
            case Challenge.Status.Active:
            case Challenge.Status.Completed:
                if (challenge.rewardId != null)
                {
                    this.collect.gameObject.SetActive(true);
                    this.collect.Setup(challenge, challengeIndex);
                    if (hasOpponent)
                    {
                        this.collect.InitBadge();
                        this.collect.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                        this.collect.profileButton.SetArgument(0, challenge.opponent.userId);
                    }
                    else
                    {
                        this.collect.profileButton.enabled = false; // enabled in-turn disables the component that handles clicks
                    }

                    profileButton = this.collect.profileButton.GetComponent<UIButton>();
                    profileSprite = this.collect.profilePicture;
                }
                else
                {
                    this.play.gameObject.SetActive(true);
                    this.play.Setup(challenge, challengeIndex);
                    if (hasOpponent)
                    {
                        this.play.InitBadge();
                        this.play.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                        this.play.profileButton.SetArgument(0, challenge.opponent.userId);
                    }
                    else
                    {
                        this.play.profileButton.enabled = false; // enabled in-turn disables the component that handles clicks
                    }

                    profileButton = this.play.profileButton.GetComponent<UIButton>();
                    profileSprite = this.play.profilePicture;
                }
                break;

            case Challenge.Status.Invited:
                this.invite.gameObject.SetActive(true);
                this.invite.Setup(challenge, challengeIndex);
                if (hasOpponent)
                {
                    this.invite.InitBadge();
                    this.invite.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                    this.invite.profileButton.SetArgument(0, challenge.opponent.userId);
                }
                else
                {
                    this.invite.profileButton.enabled = false; // enabled in-turn disables the component that handles clicks
                }

                profileButton = this.invite.profileButton.GetComponent<UIButton>();
                profileSprite = this.invite.profilePicture;
                break;

            // An unknown status leaves every sub-view hidden and profileSprite null, so the
            // picture step below is skipped.
            default:
                Debug.LogError("Unknown challenge status: " + challenge.status);
                break;
        }

        this.marker.SetActive(shouldMarkItem);

        if (profileSprite != null)
        {
            // The opponent null check is needed in addition to userId, because userId may still
            // hold an earlier opponent's id.
            if (string.IsNullOrEmpty(this.userId) || challenge.opponent == null)
            {
                // Without an opponent, the picture and every profile button state use the same
                // placeholder sprite.
                profileSprite.spriteName = "unknown_profile_picture";
                if (profileButton)
                {
                    profileButton.normalSprite = "unknown_profile_picture";
                    profileButton.hoverSprite = "unknown_profile_picture";
                    profileButton.pressedSprite = "unknown_profile_picture";
                    profileButton.disabledSprite = "unknown_profile_picture";
                }
            }
            else
            {
                Profile profile = challenge.opponent.ToProfile();

                // The avatar arrives later through a callback. By then this row may have been set
                // up for another opponent, so the picture is only applied when userId still
                // matches this challenge's opponent.
                avatarManager.GetAvatar(profile, (Avatar avatar) =>
                {
                    if (this.userId == challenge.opponent.userId)
                    {
                        AvatarManager.SetPicture(avatar.texture, profileSprite);
                    }
                });
            }
        }
    }

    /// <summary>
    /// inviteCategory is hidden here as well and is never shown by Setup.
    /// </summary>
    private void HideAll()
    {
        this.play.gameObject.SetActive(false);
        this.collect.gameObject.SetActive(false);
        this.waiting.gameObject.SetActive(false);
        this.invite.gameObject.SetActive(false);
        this.inviteCategory.gameObject.SetActive(false);
    }
}
