/*
 * Pairs an avatar texture with whether the player chose it, plus a placeholder picture name.
 */
using UnityEngine;


public struct Avatar
{
    public const string randomOpponentAvatar = "unknown_profile_picture";
    
    public Texture2D texture;
    public bool hasChosenAvatar;
    
    public Avatar(Texture2D texture = null, bool hasChosenAvatar = false)
    {
        this.texture = texture;
        this.hasChosenAvatar = hasChosenAvatar;
    }
}
