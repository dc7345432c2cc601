/*
 * Each frame, copies the rocket countdown text into a label and picks sprite "2" when the text
 * equals the finished "00 : 00" form, otherwise sprite "3".
 */
using UnityEngine;


public class Timeofok : MonoBehaviour
{

    public UILabel timeshow;
    public UISprite timebutton;
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (timeshow != null)
        {
            timeshow.text = RecvAndroidMessage.rocketstime;
        }
        if (RecvAndroidMessage.rocketstime == "00 : 00" && timebutton != null)
        {
            timebutton.spriteName = "2";
        }
        else if (timebutton != null)
        {
            timebutton.spriteName = "3";
        }
    }
}
