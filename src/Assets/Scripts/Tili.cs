/*
 * Shows the stamina count from PlayerPrefs each frame, or "  0" when no count has been saved, and
 * swaps in a localized label once the wuxiantili flag is 1.
 */
using System;
using UnityEngine;


public class Tili : MonoBehaviour
{

    public DateTime aaa;
    public UILabel lable_tili;
    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame


    void Update()
    {
        if (PlayerPrefs.HasKey("TiLiNeed"))
        {
            lable_tili.text = PlayerPrefs.GetInt("TiLiNeed").ToString();

        }
        else
        {
            lable_tili.text = "  0";
        }

        if (PlayerPrefs.GetInt("wuxiantili") == 1)
        {
            lable_tili.text = Language.Get("wuxiantilisd");
        }

    }
}
