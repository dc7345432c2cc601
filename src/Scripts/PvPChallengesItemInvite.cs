/*
 * Fills the invite view with the opponent's name and a taunt bubble shown only when there is a
 * taunt.
 */
using Drasania.Net;
using UnityEngine;

public class PvPChallengesItemInvite : PvPChallengesItemPlayer
{
    public MenuButton playButton;
    public MenuButton deleteButton;
    public MenuButton profileButton;
    public UILabel userName;
    public UISprite tauntBubble;
    public override void Setup(Challenge challenge, int challengeIndex)
    {
        this.userName.text = challenge.opponent.username;
        tauntBubble.enabled = !string.IsNullOrEmpty(challenge.opponentTaunt);
        // Both buttons carry the same challenge index as a string argument.
        this.playButton.SetArgument(0, challengeIndex.ToString());
        this.deleteButton.SetArgument(0, challengeIndex.ToString());
    }
}
