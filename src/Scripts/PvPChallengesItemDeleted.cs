/*
 * Shows only the opponent's username for a deleted challenge.
 */
using UnityEngine;
using Drasania.Net;


public class PvPChallengesItemDeleted : PvPChallengesItemPlayer
{
    public UILabel userName;

    public override void Setup(Challenge challenge, int challengeIndex)
    {
        this.userName.text = challenge.opponent.username;
    }
}
