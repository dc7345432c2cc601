/*
 * Turns an invite count into the two label texts of the invites header.
 */
using UnityEngine;

public class PvPChallengesItemInviteCategory : MonoBehaviour
{
    [SerializeField]
    private UILabel inviteLabel;

    [SerializeField]
    private UILabel buttonLabel;

    /// <summary>
    /// Write-only: a value of 3 gives "3 players want to race you!" and "3 invites".
    /// </summary>
    private int numberOfInvites
    {
        set
        {
            this.inviteLabel.text = value + " players want to race you!";
            this.buttonLabel.text = value + " invites";
        }
    }
}
