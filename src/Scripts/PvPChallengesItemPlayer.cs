/*
 * Base for challenge row views: a lazily created level badge, a profile picture, and an abstract
 * Setup.
 */
using Drasania.Net;
using UnityEngine;

public abstract class PvPChallengesItemPlayer : MonoBehaviour
{
    /// <summary>
    /// Created at runtime by InitBadge rather than assigned in the inspector.
    /// </summary>
    [HideInInspector]
    public LevelBadge levelBadge;

    public UISprite profilePicture;

    /// <summary>
    /// Creates the badge only on the first call, parents it here at 0.45 scale and local position
    /// (78, 20). It returns false only when LevelBadge.Instantiate yields nothing; later calls
    /// return true without creating another badge.
    /// </summary>
    public bool InitBadge()
    {
        if (this.levelBadge == null)
        {
            this.levelBadge = LevelBadge.Instantiate();
            if(this.levelBadge)
            {
                Transform badgeTransform = levelBadge.transform;
                GameObjectTools.AddChild(this.transform, badgeTransform);
                badgeTransform.localScale = new Vector3(0.45f, 0.45f, 0.45f);
                badgeTransform.localPosition = new Vector2(78, 20);
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    public abstract void Setup(Challenge challenge, int challengeIndex);
}
