/*
 * Fills the waiting view. It shows the record, the opponent's names (or "Random" with no
 * opponent), binds the poke and hide buttons, and lets challenge.CanPoke decide whether the poke
 * button or the waiting node is visible.
 */
using Drasania.Net;
using UnityEngine;

public class PvPChallengesItemWaiting : PvPChallengesItemPlayer
{
    public GameObject waitingNode;
    public MenuButton profileButton;
    public UILabel record;
    public UILabel userName;
    public UILabel fullName;
    public MenuButton pokeButton;
    public MenuButton hideButton;

    public override void Setup(Challenge challenge, int challengeIndex)
    {
        this.SetRecord(challenge.wins, challenge.losses);

        if (challenge.opponent != null)
        {
            this.userName.text = challenge.opponent.username;
            string realName = challenge.opponent.name;
            TurboNet.instance.followManager.SetRealNameIfFriend(challenge.opponent.facebookId, challenge.opponent.twitterId, challenge.opponent.twitterHandle, ref realName);
            this.fullName.text = realName;
        }
        else
        {
            this.userName.text = "Random";
            this.fullName.text = string.Empty;
        }

        this.pokeButton.SetArgument(0, challengeIndex.ToString());
        // Hide is keyed by the challenge id, while poke, like the other views' buttons, uses the
        // row index.
        this.hideButton.SetArgument(0, challenge.challengeId);
        this.canPoke = challenge.CanPoke();
    }

    /// <summary>
    /// Same record formatting as the other views: &lt;wins&gt; becomes {0} and &lt;losses&gt;
    /// becomes {1}; braces elsewhere in the localized template would make string.Format throw.
    /// </summary>
    private void SetRecord(long wins, long losses)
    {
        if (this.record)
        {
            string recordString = Language.Get("ACTIVECHALLENGES_RECORD");
            recordString = recordString.Replace("<wins>", "{0}");
            recordString = recordString.Replace("<losses>", "{1}");
            this.record.text = string.Format(recordString, wins, losses);
        }
    }

    /// <summary>
    /// The poke button and the waiting node are mutually exclusive: true shows poke, false shows
    /// the waiting indicator.
    /// </summary>
    public bool canPoke
    {
        set
        {
            this.pokeButton.gameObject.SetActive(value);
            waitingNode.SetActive(!value);
        }
    }
}
