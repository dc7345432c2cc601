/*
 * Holds one requirement row's lit cup, unlit cup and label.
 */
using UnityEngine;

public class PitsItemCup : MonoBehaviour
{
    public UISprite cupEnabled;
    public UISprite cupDisabled;
    public UILabel label;
}
