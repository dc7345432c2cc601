/*
 * Holds the widget references for one ranked row in the multi-player race result list.
 */
using UnityEngine;

public class RaceResultVsScore : MonoBehaviour
{
    public UILabel rank;
    public UISprite rankBG;
    public UILabel name;
    public UILabel time;
    public Transform offset;
    public UISprite bg;
    public UISprite pic;
    public MenuButton profileButton;
}
