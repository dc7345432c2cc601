/*
 * Runs a pick-one-of-six card game. Each card has a front and a back face whose TweenRotation
 * components turn them edge-on around Y, so a front tween followed by a back tween looks like a
 * flip. OnClickPlayPositive1 to 6 pass indices 0 to 5 to gotoPlayPositive, which flips every card,
 * deals prize codes as back-face sprite names, and grants a free prize through WinGift1.
 * OnClickWinGift2 stores all dealt codes in RecvAndroidMessage.titleslist and calls BuyBike;
 * addwingift grants every stored code and clears the list.
 */
using UnityEngine;
using System.Collections.Generic;
public class TweenFlipCARDS : MonoBehaviour
{
    public GameObject positive;
    public GameObject reverse;
    public TweenFlipCARDS[] TweenFlipCARDSs;
    /// <summary>
    /// Indexed 0 to 5 by gotoPlayPositive, so it needs at least six entries; the sprite names
    /// double as prize codes.
    /// </summary>
    public UISprite[] reverses;
    public UILabel[] titles;
    public GameObject[] button_1;
    public GameObject button_2;
    public GameObject Freebutton;
    public UISprite Freespritname;
    public float duration = 1f;
    

    private TweenRotation mPositiveTween;
    private TweenRotation mReverseTween;
    /// <summary>
    /// Object last clicked, which decides whether a finished tween chains into the next half of the
    /// flip.
    /// </summary>
    private GameObject mNowDown;
    void Start()
    {
        // 正面的TweenRotation
        mPositiveTween = positive.GetComponent<TweenRotation>();
        if (mPositiveTween == null)
        {
            mPositiveTween = positive.AddComponent<TweenRotation>();
        }

        // 反面的TweenRotation
        mReverseTween = reverse.GetComponent<TweenRotation>();
        if (mReverseTween == null)
        {
            mReverseTween = reverse.AddComponent<TweenRotation>();
        }

        // 不自动播放
        mPositiveTween.enabled = false;
        mReverseTween.enabled = false;

        // 反面的角度需要预先设置成反面的效果
        reverse.gameObject.transform.localEulerAngles = new Vector3(0, 90f, 0);
        
        mPositiveTween.from = Vector3.zero;
        mPositiveTween.to = new Vector3(0, 90f, 0);
        mPositiveTween.duration = duration;

        mReverseTween.from = new Vector3(0, 90f, 0);
        mReverseTween.to = Vector3.zero;
        mReverseTween.duration = duration;

        UIEventListener.Get(positive.gameObject).onClick = ClickUIButton;
        UIEventListener.Get(reverse.gameObject).onClick = ClickUIButton;


        mPositiveTween.onFinished.Add(new EventDelegate(PositiveEventDelegate));
        mReverseTween.onFinished.Add(new EventDelegate(ReverseEventDelegate));
    }

    void ClickUIButton(GameObject click)
    {
        mNowDown = click;
    }


    public void PlayPositive()
    {
        Debug.Log(" aaaaaaaaaaaaaaaaaaa");
        mPositiveTween.Play(true);
    }

    public void OnClickPlayPositive1()
    {
        gotoPlayPositive(0);
    }

    public void OnClickPlayPositive2()
    {
        gotoPlayPositive(1);
    }

    public void OnClickPlayPositive3()
    {
        gotoPlayPositive(2); 
    }

    public void OnClickPlayPositive4()
    {
        gotoPlayPositive(3);
    }

    public void OnClickPlayPositive5()
    {
        gotoPlayPositive(4);
    }

    public void OnClickPlayPositive6()
    {
        gotoPlayPositive(5);
    }

    public void WinGift1()
    {
       Debug.Log("________________________ OnClickWinGift1 Freespritname.spriteName=" + Freespritname.spriteName);
        // Codes 0, 2 and 3 grant stamina and 1, 4 and 5 grant one rocket; any other sprite name
        // grants nothing.
        if (Freespritname.spriteName=="0"||Freespritname.spriteName=="2"||Freespritname.spriteName=="3")
        {       
            // Adds 20 stamina but never stores more than 20: with 7 stored, 27 exceeds 20, so 20
            // is written.
            PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") + 20 > 20 ? 20 : PlayerPrefs.GetInt("TiLiNeed") + 20);
        }
        if (Freespritname.spriteName=="1"||Freespritname.spriteName=="4"||Freespritname.spriteName=="5")
        {
            Purchases.instance.AddRocket(1);
        }
    }

    public void OnClickWinGift2()
    {
        // Copies one back-face code per title, so titles must not outnumber reverses.
        for(int u=0;u<titles.Length;u++)
        {
            RecvAndroidMessage.titleslist.Add(reverses[u].spriteName); 
        }
        Debug.Log("______________________________ OnClickWinGift2 11111111 titleslist=" + RecvAndroidMessage.titleslist.Count);
   RecvAndroidMessage.BuyBike(18);
    }

    public void addwingift()
    {
        // Once set, later deals in gotoPlayPositive replace the special codes with 11.
        PlayerPrefs.SetInt("WinGift2Success",1);
        Debug.Log("______________________________ OnClickWinGift2 22222222222 titleslist=" + RecvAndroidMessage.titleslist.Count);
        // Grants each stored code: 0, 2 and 3 give stamina capped at 20; 1, 4 and 5 give one
        // rocket; 10 buys bike 5, saves, and unlocks the bike5 achievement; 11 adds 500 rockets;
        // 12 starts a store purchase.
        for (int ss=0;ss<RecvAndroidMessage.titleslist.Count;ss++)
        {
            switch (RecvAndroidMessage.titleslist[ss])
            {
                case "0":      
                    PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") + 20 > 20 ? 20 : PlayerPrefs.GetInt("TiLiNeed") + 20);
                    break;
                case "1":
                    Purchases.instance.AddRocket(1);
                    break;
                case "2":
                    PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") + 20 > 20 ? 20 : PlayerPrefs.GetInt("TiLiNeed") + 20);
                    break;
                case "3":
                      PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") + 20 > 20 ? 20 : PlayerPrefs.GetInt("TiLiNeed") + 20);
                    break;
                case "4":
                    Purchases.instance.AddRocket(1);
                    break;
                case "5":
                     Purchases.instance.AddRocket(1);
                    break;
                case "10":      
                    Pits pitss = FindObjectOfType<Pits>();
                    Purchases.instance.PurchaseBike(5);
                    Purchases.instance.Save();
                    AchievementSystem instancess = AchievementSystem.instance;
                    Achievements.Achievement achievesss = instancess.GetAchievement("bike" + 5);
                    achievesss.Unlock(Achievements.DisplayMode.Notification);
                    break;  
                case "11":
                    Purchases.instance.AddRocket(500);
                    break;
                case "12":
                    Unibiller.biller.purchase("com.example.racinggame.pvpreward.bike_skin.a");
                    break;
                default:
                    break;
            }
        }
        // Clearing the list stops a second call from granting the same codes again; the
        // Button_2_wingift object is hidden if it exists.
        RecvAndroidMessage.titleslist.Clear();
        GameObject distenght=GameObject.Find("Button_2_wingift");
        if (distenght != null)
        {
            distenght.SetActive(false);
        }
    }

    public void gotoPlayPositive(int number)
    {
        foreach (TweenFlipCARDS numberlist in TweenFlipCARDSs)
        {
            numberlist.mPositiveTween.Play(true); 
            numberlist.mReverseTween.Play(true);
        }
        reverses[number].spriteName = number.ToString();  
        Debug.Log("_____________________ number=" + number); 
        List<int> listnumber = new List<int>();
        for(int i=0;i<6;i++)
        {
            if(i!=number)
            {
                listnumber.Add(i);
            }
        }
        // The loop bound uses the shrinking list count, so only three passes run: with 5 left, v =
        // 10 < 15, then 11 < 14, then 12 < 13, then 13 < 12 stops. Each pass gives code 10, 11 or
        // 12 (all 11 after WinGift2Success) to a random remaining card and removes that card from
        // the list.
        for(int v=10;v<listnumber.Count+10;v++)
        {
            int ss = Random.Range(0,listnumber.Count);
            reverses[listnumber[ss]].spriteName=v.ToString();
            if (PlayerPrefs.GetInt("WinGift2Success")==1)
            {       
                reverses[listnumber[ss]].spriteName="11";
            }
            Debug.Log("_____________________ 111111111 reverses=" +listnumber[ss] + "------------------------ aa=" + ss + "-------------------listnumber.Count=" + listnumber.Count);
            listnumber.Remove(listnumber[ss]);
        }
        // The two cards left over keep their own index as their code.
        for (int g=0;g<listnumber.Count;g++)
        {
            reverses[listnumber[g]].spriteName = listnumber[g].ToString();
            Debug.Log("_____________________ 22222222222 reverses=" + listnumber[g] + "----------------------- aa=" + g + "-------------------listnumber.Count=" + listnumber.Count);
        }
        if (button_1 != null && button_2 != null)
        {
            button_1[number].SetActive(true);
            button_2.SetActive(true);
        }

        Debug.Log("----------------listnumber.Count=" + listnumber.Count);
        for (int t=0;t<titles.Length;t++)
        {
            // Each title shows the localized text for its card's code followed by the WinGift
            // suffix.
            titles[t].text = Language.Get(reverses[t].spriteName + "WinGift");
        }
        // The free prize is granted right away, based on whatever sprite name Freespritname holds.
        WinGift1();
    }

    public void PlayReverse()
    {
        Debug.Log(" bbbbbbbbbbbbbbbbbbbb");
        mReverseTween.Play(false);
    }

    private void PositiveEventDelegate()
    {
        // 达到ruguo鼠标是按下的
        //　就播放背面的动画
        if (mNowDown == mPositiveTween.gameObject)
        {
            mReverseTween.Play(true);
        }
    }
    private void ReverseEventDelegate()
    {
        // When the back finishes and was the clicked face, the front tween runs backward from 90
        // to 0, turning the front face back into view.
        if (mNowDown == mReverseTween.gameObject)
        {
            mPositiveTween.Play(false);
        }
     }
  }
