/*
 * Spins a prize wheel needle, once for 3 rockets or as a ten-spin run for 30. Each spin draws a
 * weighted index from RandomController, replaces it with fixed results on the first three spins
 * recorded in PlayerPrefs, reads that prize's angle range from XmlMgr, and tweens the needle to a
 * random angle inside it. When a tween ends, DesTween or DesTweens grants the prize named in
 * namenumber and destroys the tween; DesTweens also sets panduan so Update starts the next spin of
 * the run.
 */
using UnityEngine;


public class SceneTurntable : MonoBehaviour
{ 
    public GameObject needle;
    public GameObject btnStart;
    public GameObject btnStart1;
    /// <summary>
    /// Weights of all prizes, loaded once in Start and passed to every draw.
    /// </summary>
    private float[] mArea;
    /// <summary>
    /// Tween of the spin in progress; once destroyed it compares equal to null under Unity's object
    /// equality, which lets the buttons start a new spin again.
    /// </summary>
    private TweenRotation mNowTween;
    /// <summary>
    /// Set to start the next spin of a ten-spin run on the following Update; cleared as soon as
    /// Update reads it.
    /// </summary>
    public bool panduan;
    public int tongji;
    public string namenumber;
    

    void Start()
    {
        panduan=false;
        UIEventListener btnStartEvent = UIEventListener.Get(btnStart);
        btnStartEvent.onClick = ClickUIButton;
        UIEventListener btnStart1Event = UIEventListener.Get(btnStart1);
        btnStart1Event.onClick = ClickUIButton1;
        mArea = XmlMgr.GetInstance().GetProbabilityAll();
    }
    void ClickUIButton(GameObject click)
    {
        if (mNowTween != null)
        {
            return;
        }

        // Without at least 3 rockets, the rocket purchase popup is shown instead of spinning, and
        // nothing is charged.
        if (Purchases.instance.GetNumberOfAvailableRockets() < 3)
        {
            BuyRocketsPopup popups = PopupSystem.instance.CreatePopup<BuyRocketsPopup>("BuyRockets");
            popups.Init(false, "main_menu", null);
            PopupSystem.instance.Push(popups);

            return;
        }
        Purchases.instance.AddRocket(-3);
        int index = RandomController.GetInstance().GetRanking(mArea);
        // Until drawonce is 1 the draw is overridden: with no drawone key the result is 4, when
        // drawone is 1 it is 5, otherwise 2, after which drawonce is set so later spins keep the
        // random index.
        if (PlayerPrefs.GetInt("drawonce") != 1)
        {
            if (!PlayerPrefs.HasKey("drawone"))
            {
                index = 4;
                PlayerPrefs.SetInt("drawone",1);
            }
            else
            {
                if (PlayerPrefs.GetInt("drawone") == 1)
                {
                    index = 5;
                    PlayerPrefs.SetInt("drawone",2);
                }
                else
                {
                    index = 2;
                    PlayerPrefs.SetInt("drawone",3);
                    PlayerPrefs.SetInt("drawonce",1);
                }
          
            }
        }
        AwardsData data = XmlMgr.GetInstance().GetTopInfo(index);

        // Picks a landing angle inside the prize's min-max range; -1800 degrees is five full
        // turns, so the needle spins about five times before stopping at that angle.
        float wang = UnityEngine.Random.Range(data.min, data.max);
        // The existing TweenRotation on the needle only supplies the animation curve; a fresh
        // tween is added for each spin.
        TweenRotation tween = needle.GetComponent<TweenRotation>();
        
        TweenRotation mtween = needle.AddComponent<TweenRotation>();
        mtween.from = new Vector3(0,0,tween.transform.localEulerAngles.z);
        mtween.to = new Vector3(0,0,-1800 + wang);
        mtween.duration = 5f;
        mtween.callWhenFinished="DesTween";
        mtween.onFinished.Add(new EventDelegate(DesTween));
        mtween.animationCurve = tween.animationCurve;
        mtween.Play(true);
        mNowTween = mtween;
        Debug.Log("获得：" + data.name);
        namenumber = data.name;
    }

    public void Update()
    {
        if (panduan != true)
        { return; }
        panduan = false;
        // Starts at most ten spins per run: tongji counts 0 up to 10, and once it is 10 the flag
        // stays cleared and the run ends.
        if (tongji < 10)
        {
            tongji++;
        }
        else
        { return; }
        // Uses the same fixed-result sequence as the single spin, so a run also consumes those
        // three results.
        int indexs = RandomController.GetInstance().GetRanking(mArea);
        if (PlayerPrefs.GetInt("drawonce") != 1)
        {
            if (!PlayerPrefs.HasKey("drawone"))
            {
                indexs = 4;
                PlayerPrefs.SetInt("drawone", 1);
            }
            else
            {
                if (PlayerPrefs.GetInt("drawone") == 1)
                {
                    indexs = 5;
                    PlayerPrefs.SetInt("drawone", 2);
                }
                else
                {
                    indexs = 2;
                    PlayerPrefs.SetInt("drawone", 3);
                    PlayerPrefs.SetInt("drawonce", 1);
                }

            }
        }
        
        AwardsData datas = XmlMgr.GetInstance().GetTopInfo(indexs);

        float wang = UnityEngine.Random.Range(datas.min, datas.max);
        TweenRotation tweens = needle.GetComponent<TweenRotation>();

        TweenRotation mtweens = needle.AddComponent<TweenRotation>();
        mtweens.from = new Vector3(0,0,tweens.transform.localEulerAngles.z);
        mtweens.to = new Vector3(0,0, -1800 + wang);
        mtweens.duration = 5f;
        mtweens.callWhenFinished = "DesTweens";
        mtweens.onFinished.Add(new EventDelegate(DesTweens));
        mtweens.animationCurve = tweens.animationCurve;
        mtweens.Play(true);
        mNowTween = mtweens;
        Debug.Log("获得：" + datas.name);
        namenumber = datas.name;

    }

    void ClickUIButton1(GameObject click)
    {
        if (mNowTween != null)
        {
            return;
        }

        // The ten-spin run costs 30 rockets, charged once up front; with fewer, the purchase popup
        // opens instead.
        if (Purchases.instance.GetNumberOfAvailableRockets() < 30)
        {
            BuyRocketsPopup popup = PopupSystem.instance.CreatePopup<BuyRocketsPopup>("BuyRockets");
            popup.Init(false, "main_menu", null);
            PopupSystem.instance.Push(popup);
            return;
        }

        Purchases.instance.AddRocket(-30);
        tongji=0;
        panduan=true;

    }

    void DesTweens()
    {
        // Grants the prize whose name matches namenumber: stamina is added to the TiLiNeed
        // preference with no cap, rockets go through Purchases, and an unmatched name grants
        // nothing.
        switch (namenumber)
        {
            case "10个体力":
                PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed")+10);
                break;
            case "20个火箭":
                Purchases.instance.AddRocket(20);
                break;
            case "5个体力":
                PlayerPrefs.SetInt("TiLiNeed",PlayerPrefs.GetInt("TiLiNeed") + 5);
                break;
            case "1个体力":
                PlayerPrefs.SetInt("TiLiNeed",PlayerPrefs.GetInt("TiLiNeed") + 1);
                break;
            case "2个火箭":
                Purchases.instance.AddRocket(2);
                break;
            case "200个火箭":
                Purchases.instance.AddRocket(200);
                break;
            default:
                break;
        }
        Destroy(mNowTween);
        panduan = true;
    }

    void DesTween()
    {
        switch (namenumber)
        {
            case "10个体力":
                PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") + 10);
                break;
            case "20个火箭":
                Purchases.instance.AddRocket(20);
                break;
            case "5个体力":
                PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") + 5);
                break;
            case "1个体力":
                PlayerPrefs.SetInt("TiLiNeed", PlayerPrefs.GetInt("TiLiNeed") + 1);
                break;
            case "2个火箭":
                Purchases.instance.AddRocket(2);
                break;
            case "200个火箭":
                Purchases.instance.AddRocket(200);
                break;
            default:
                break;
        }
        Destroy(mNowTween);
    }
}
