/*
 * Exposes the Unity layer indices for "Popup", "Menu" and "HUD", looked up by name on every read;
 * a layer that is not defined gives -1.
 */
using UnityEngine;

public static class GameObjectLayers
{
    public static int Popup
    {
        get
        {
            return LayerMask.NameToLayer("Popup");
        }
    }

    public static int Menu
    {
        get
        {
            return LayerMask.NameToLayer("Menu");
        }
    }

    public static int HUD
    {
        get
        {
            return LayerMask.NameToLayer("HUD");
        }
    }
}
