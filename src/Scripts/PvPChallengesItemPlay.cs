/*
 * Fills the play view. A challenge without an opponent shows "Random" with a blank name and
 * record; otherwise it shows the opponent's username and their real name when they are a friend.
 * The taunt bubble shows only when a taunt exists, and the play button is bound to the challenge
 * index.
 */
using Drasania.Net;
using UnityEngine;

public class PvPChallengesItemPlay : PvPChallengesItemPlayer
{
    public MenuButton playButton;
    public MenuButton profileButton;
    public UILabel record;
    public UILabel userName;
    public UILabel fullName;
    public UISprite tauntBubble;
    public override void Setup(Challenge challenge, int challengeIndex)
    {
        // Runs before the opponent check, so for a random opponent the record it writes is then
        // blanked below.
        this.SetRecord(challenge.wins, challenge.losses);

        if (challenge.opponent == null)
        {
            this.userName.text = "Random";
            this.fullName.text = string.Empty;
            this.record.text = string.Empty;
        }
        else
        {
            this.userName.text = challenge.opponent.username;
            string realName = challenge.opponent.name;
            TurboNet.instance.followManager.SetRealNameIfFriend(challenge.opponent.facebookId, challenge.opponent.twitterId, challenge.opponent.twitterHandle, ref realName);
            this.fullName.text = realName;
        }
        tauntBubble.enabled = !string.IsNullOrEmpty(challenge.opponentTaunt);
        this.playButton.SetArgument(0, challengeIndex.ToString());
    }

    /// <summary>
    /// Swaps the localized &lt;wins&gt; and &lt;losses&gt; placeholders for format slots {0} and
    /// {1}; braces elsewhere in the template would make string.Format throw.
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
}
