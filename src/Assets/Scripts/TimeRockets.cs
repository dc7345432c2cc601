/*
 * Each frame, hides the rockets object once timerocketsok is 1, or else copies
 * RecvAndroidMessage.rocketstime into the caption; the caption stops changing once the flag is
 * set.
 */
using UnityEngine;


public class TimeRockets : MonoBehaviour
{
    public UILabel timecaption;
    public GameObject rockets1;
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (PlayerPrefs.GetInt("timerocketsok") == 1)
        {
            if (rockets1 != null)
            {
                rockets1.SetActive(false);
            }
        }
        else
        {
            if (timecaption != null)
            {
                timecaption.text = RecvAndroidMessage.rocketstime;
            }
        }
    }
}
