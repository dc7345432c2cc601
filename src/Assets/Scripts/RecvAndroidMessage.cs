/*
 * Bridges the game and an Android Java class. Static request methods forward purchase, analytics
 * and exit calls through androidInterface, and the Java side answers with string keys that
 * OnCallback and OnCallbacks handle. A purchase makes a round trip through two tables filled in
 * Start: hashtable1 turns a bike number or product id into a product number sent with BillingReq,
 * and hashtable turns the returned key into the case that grants the item. Start must run first,
 * because it sets the static Java handles and fills the tables. Update also keeps two timers in
 * PlayerPrefs: a daily rockets countdown that other scripts read, and stamina regeneration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class RecvAndroidMessage : Popup
{
    /// <summary>
    /// The three Java handles are assigned only in Start on Android and stay null elsewhere, so the
    /// Java calls below are wrapped in a platform check.
    /// </summary>
    public static AndroidJavaClass unityPlayer;

    public static AndroidJavaObject curActivity;

    public static AndroidJavaClass androidInterface;

    /// <summary>
    /// Set in Start from this GameObject's name and passed to the Java side with the BillingReq and
    /// exit requests.
    /// </summary>
    public static string ComponentName;

    public static string trackname = string.Empty;

    /// <summary>
    /// Written only by BuyRocket in this class.
    /// </summary>
    public static string billingCode = "none";

    public static bool canuserockets = false;

    /// <summary>
    /// Timestamp of the latest OnCallback in yyyyMMddHHmmss form, sent with each success event.
    /// </summary>
    public static string time;

    /// <summary>
    /// Update writes the seconds and minutes of the current stamina interval here, or the fixed 60
    /// and 2 while no stamina is pending.
    /// </summary>
    public static int fullseconds;

    public static int fullminentecs;

    public static List<string> titleslist = new List<string>();

    /// <summary>
    /// Countdown text built each frame by Update, or the literal "00 : 00" once a day has passed;
    /// TimeRockets and Timeofok display it.
    /// </summary>
    public static string rocketstime;

    /// <summary>
    /// Maps a callback key string to a case value: "0" to "20" give 2, 4, 6 up to 24 for
    /// OnCallback, and "100" to "110" give 25 to 35 for OnCallbacks.
    /// </summary>
    public static Hashtable hashtable = new Hashtable();

    /// <summary>
    /// Maps a bike number (int key) or a product id string to the product number 0 to 20 sent with
    /// BillingReq; a boxed int 2 and the string "2" are different Hashtable keys, so the two kinds
    /// never collide.
    /// </summary>
    public static Hashtable hashtable1 = new Hashtable();

    /// <summary>
    /// When true, the purchase methods do not wait for Java and feed their product number straight
    /// into OnCallback.
    /// </summary>
    public static bool Demogame = false;//单机版用于测试屏幕的所有按钮

    /// <summary>
    /// OnCallbacks switches cmsim, helpphone, ShowTwoVersion and twogiftshow at runtime; bike5ifbuy
    /// is only read in OnCallback case 4.
    /// </summary>
    public static bool cmsim = true;//移动sim
    public static bool helpphone = true;//帮助   
    public static bool hiddengift101 = true;//1元礼包该配置，关闭界面然后点击则关闭，点击进入商城隐藏。如果需要开启设为false     

    public static bool ShowTwoVersion = true;//第二版本显示外部服务器。第二版没有显示 true第三版本显示 false第一版本
    public static bool twogiftshow = false;//第二版本显示两元礼包，第一版本没有显示 true第一版本显示 false第二版本
    public static bool bike5ifbuy = false;//5号车送高级手套已经购买 true为已经送的参数，如果客户需要不送，将参数设置为false


    /// <summary>
    /// Constructed directly only by BuyBike and BuyProducts in demo mode, to reach the instance
    /// method OnCallback.
    /// </summary>
    public RecvAndroidMessage()
    {
    }


    /// <summary>
    /// Sends Pause only when pausing; resuming goes through OnApplicationFocus instead.
    /// </summary>
    private void OnApplicationPause(bool pause)
    {
        if (Application.platform == RuntimePlatform.Android && pause)
        {
            Debug.Log("___________________ 111111111 pause =" + pause);
            androidInterface.CallStatic("Pause", curActivity);
        }
    }

    /// <summary>
    /// Sends Resume only when focus is gained; losing focus sends nothing from here.
    /// </summary>
    private void OnApplicationFocus(bool focus)
    {
        if (Application.platform == RuntimePlatform.Android && focus)
        {
            Debug.Log("___________________111111111111111 focus =" + focus);
            androidInterface.CallStatic("Resume", curActivity);
        }
    }

    // Use this for initialization
    void Start()
    {
        Debug.Log(" sdk ____________________________________ init 11111111111");
        // Kept across scene loads so the static state and the Update timers survive scene changes.
        DontDestroyOnLoad(transform.gameObject);

        ComponentName = transform.name;

        if (Application.platform == RuntimePlatform.Android)
        {
            // Gets the current activity through UnityPlayer and loads the Java interface class;
            // init runs here, before any request can use the handles.
            unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            curActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            androidInterface = new AndroidJavaClass("org.renbemex.MainActivity.AndroidInterface");
            Debug.Log(" sdk ____________________________________ init start");
            androidInterface.CallStatic("init", curActivity);
            Debug.Log(" sdk ____________________________________ init end");
        }

        // Hashtable.Add throws on an existing key and these tables are static, so this fill must
        // happen only once per process. For example, BuyBike(4) looks up 4 and sends product
        // number 1; in demo mode OnCallback then receives "1", which hashtable maps back to 4, and
        // bike 4 is granted.
        hashtable1.Add(2, 0);
        hashtable1.Add(4, 1);
        hashtable1.Add(6, 2);
        hashtable1.Add(7, 3);
        hashtable1.Add(8, 4);
        hashtable1.Add(9, 5);
        hashtable1.Add(10, 6);
        hashtable1.Add(11, 7);
        hashtable1.Add(12, 8);
        hashtable1.Add(13, 9);
        hashtable1.Add(14, 10);
        hashtable1.Add(15, 11);
        // Product id strings share the table with int keys; the black_rims id gives 12, and its
        // callback key "12" becomes case 16 in OnCallback.
        hashtable1.Add("com.drasania.madskillsmotocross2.pvpreward.black_rims.a", 12);
        hashtable1.Add("com.drasania.madskillsmotocross2.pvpreward.flames_helmet.a", 13);
        hashtable1.Add("com.drasania.madskillsmotocross2.pvpreward.fly_evolution_skin.a", 14);
        hashtable1.Add("com.drasania.madskillsmotocross2.pvpreward.flame_bike_skin.a", 15);
        hashtable1.Add("com.drasania.madskillsmotocross2.pvpreward.captain_helmet.a", 16);
        hashtable1.Add("com.drasania.madskillsmotocross2.pvpreward.fly_kinetic_glitch_skin.a", 17);
        // Keys 16 to 18 continue the int sequence after the product ids and give product numbers
        // 18 to 20.
        hashtable1.Add(16, 18);
        hashtable1.Add(17, 19);
        hashtable1.Add(18, 20);
        // Reverse direction. For bike numbers 2 to 15 the round trip returns the same number ("11"
        // gives 15, which hashtable1 sent as 11), the product ids land on 16 to 21, and bike
        // numbers 16 to 18 land on 22 to 24.
        hashtable.Add("0", 2);
        hashtable.Add("1", 4);
        hashtable.Add("2", 6);
        hashtable.Add("3", 7);
        hashtable.Add("4", 8);
        hashtable.Add("5", 9);
        hashtable.Add("6", 10);
        hashtable.Add("7", 11);
        hashtable.Add("8", 12);
        hashtable.Add("9", 13);
        hashtable.Add("10", 14);
        hashtable.Add("11", 15);
        hashtable.Add("12", 16);
        hashtable.Add("13", 17);
        hashtable.Add("14", 18);
        hashtable.Add("15", 19);
        hashtable.Add("16", 20);
        hashtable.Add("17", 21);
        hashtable.Add("18", 22);
        hashtable.Add("19", 23);
        hashtable.Add("20", 24);
        // OnCallback's switch has no cases 25 to 35, so these keys only have an effect in
        // OnCallbacks.
        hashtable.Add("100", 25);//游戏音乐开
        hashtable.Add("101", 26);//游戏音乐关
        hashtable.Add("102", 27);//退出
        hashtable.Add("103", 28);//cm sim
        hashtable.Add("104", 29);//非cm sim
        hashtable.Add("105", 30);//帮助开
        hashtable.Add("106", 31);//帮助关
        hashtable.Add("107", 32);//显示第二版（主要针对中国移动sim卡使用者 
        hashtable.Add("108", 33);//显示第一版（主要针对中国sim卡使用者 
        hashtable.Add("109", 34);//显示两块礼包（主要针对中国sim卡使用者
        hashtable.Add("110", 35);//显示一块礼包（主要针对中国sim卡使用者 
    }


    /// <summary>
    /// Calls androidInterface with no platform check, so it depends on Start having assigned the
    /// handles on Android.
    /// </summary>
    public static void ExitReq()
    {
        androidInterface.CallStatic("exit", curActivity, ComponentName);

    }

    /// <summary>
    /// Asks the Java side for the TelPhone action; off Android it does nothing.
    /// </summary>
    public static void Telpgone()
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            Debug.Log("_____________ Telpgone");
            androidInterface.CallStatic("TelPhone", curActivity);
        }
    }
    /// <summary>
    /// Only records the key; no billing request is sent from here.
    /// </summary>
    public static void BuyRocket(string key)
    {
        billingCode = key;
    }

    /// <summary>
    /// On Android, logs a click event for the bike number, then converts the number through
    /// hashtable1 and sends BillingReq. A number missing from hashtable1 yields null, and unboxing
    /// null to int throws NullReferenceException before BillingReq.
    /// </summary>
    public static void BuyBike(int bikenumber)
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            // Placeholder label; each case replaces it before logging, and numbers without a case
            // log nothing.
            string b = "Class";

            switch (bikenumber)
            {
                case 2:
                    b = "3#_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 4:
                    b = "5#_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 6:
                    b = "7#_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 7:
                    b = "8#_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 8:
                    b = "体力_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 9:
                    b = "无限火箭_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 10:
                    b = "100火箭_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 11:
                    b = "999火箭_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 12:
                    b = "黄金车架_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 13:
                    b = "牛魔王头盔_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 14:
                    b = "19元黄金礼包_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 15:
                    b = "29元VVIP礼包_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 16:
                    b = "0.1元礼包_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 17:
                    b = "1元礼包_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case 18:
                    b = "幸运大抽奖_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
            }

        }

        // Example: bikenumber 9 gives product number 5, which comes back as key "5" and becomes
        // case 9.
        int productnumber = (int)hashtable1[bikenumber];
        Debug.Log(" sdk ______________________ buybike productnumber=" + productnumber);
        if (Application.platform == RuntimePlatform.Android)
        {

            androidInterface.CallStatic("BillingReq", curActivity, productnumber, ComponentName);

        }
        Debug.Log(" sdk ____________________________________ buybike end");
        // Demo path: calls OnCallback on a fresh instance with the product number as key, as if
        // the Java side had confirmed the purchase.
        if (Demogame)
        {
            RecvAndroidMessage recvAndroidMessage = new RecvAndroidMessage();
            recvAndroidMessage.OnCallback(productnumber.ToString());
        }
    }
    /// <summary>
    /// Forwards a level identifier to MissionBagin; unlike the billing calls, no activity is
    /// passed.
    /// </summary>
    public static void levelacount(string aa)
    {
        Debug.Log("__________levelacount_________ aa=" + aa);

        if (Application.platform == RuntimePlatform.Android)
        {
            string b = "Class";
            b = aa;
            androidInterface.CallStatic("MissionBagin", b);
        }
    }
    /// <summary>
    /// Same pattern as levelacount, forwarding to MissionCompleted.
    /// </summary>
    public static void levelacountCompleted(string aa)
    {
        Debug.Log("____________levelacountCompleted_______ aa=" + aa);
        if (Application.platform == RuntimePlatform.Android)
        {
            string b = "Class";
            b = aa;
            androidInterface.CallStatic("MissionCompleted", b);
        }
    }
    /// <summary>
    /// Same pattern again, forwarding to MissionCompletedfail.
    /// </summary>
    public static void levelacountCompletedfail(string aa)
    {
        Debug.Log("____________levelacountCompleted_______ aa=" + aa);
        if (Application.platform == RuntimePlatform.Android)
        {
            string b = "Class";
            b = aa;
            androidInterface.CallStatic("MissionCompletedfail", b);
        }
    }


    /// <summary>
    /// Same flow as BuyBike, but for the string product ids: hashtable1 sends 12 to 17 for them,
    /// and OnCallback later hands the same id to Purchases.InitiatePurchase.
    /// </summary>
    public static void BuyProducts(string productname)
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            string b = "Class";

            switch (productname)
            {
                case "com.drasania.madskillsmotocross2.pvpreward.black_rims.a":
                    b = "黑色轮圈_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case "com.drasania.madskillsmotocross2.pvpreward.flames_helmet.a":
                    b = "地狱之火_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case "com.drasania.madskillsmotocross2.pvpreward.fly_evolution_skin.a":
                    b = "飞人套装_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case "com.drasania.madskillsmotocross2.pvpreward.flame_bike_skin.a":
                    b = "烈焰车贴_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case "com.drasania.madskillsmotocross2.pvpreward.captain_helmet.a":
                    b = "太白金星头盔_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;
                case "com.drasania.madskillsmotocross2.pvpreward.fly_kinetic_glitch_skin.a":
                    b = "氢化车手服_付费点击";
                    androidInterface.CallStatic("LogEvent", curActivity, b);
                    break;

            }


        }

        // A product id missing from hashtable1 unboxes null and throws here.
        int productnumber = (int)hashtable1[productname];

        Debug.Log(" sdk ____________________ BuyProducts productname=" + productname + "------------------productnumber=" + productnumber);

        if (Application.platform == RuntimePlatform.Android)
        {

            androidInterface.CallStatic("BillingReq", curActivity, productnumber, ComponentName);
        }

        if (Demogame)
        {
            RecvAndroidMessage recvAndroidMessage = new RecvAndroidMessage();
            recvAndroidMessage.OnCallback(productnumber.ToString());
        }
    }

    /// <summary>
    /// Shows a localized OK alert with no callback.
    /// </summary>
    public static void NeedRocket()
    {
        Alert.Show(Language.Get("huojian_need"), Alert.Type.Ok, null);
    }

    /// <summary>
    /// Handles settings keys "100" to "110" from the Java side; each maps through hashtable to 25
    /// to 35 and then sets a static flag, writes the sound prefs or quits. Keys "0" to "20" map to
    /// 2 to 24 and fall to the default, and a key absent from hashtable throws when its null value
    /// is unboxed.
    /// </summary>
    void OnCallbacks(string key)
    {

        Debug.Log("_____________________ OnCallbacksss key=" + key);

        int values = (int)hashtable[key];

        // Paired cases set one flag each way; for example, "107" gives 32 and sets ShowTwoVersion
        // to true, while "108" gives 33 and sets it to false.
        switch (values)
        {
            case 35:
                twogiftshow = false;
                break;
            case 34:
                twogiftshow = true;
                break;
            case 33:
                ShowTwoVersion = false;
                break;
            case 32:
                ShowTwoVersion = true;
                break;
            case 31:
                helpphone = false;
                break;
            case 30:
                helpphone = true;
                break;
            case 29:
                cmsim = false;
                break;
            case 28:
                cmsim = true;
                break;
            case 27:
                Application.Quit();
                break;
            case 26:
                // Sound and music are switched together: 26 turns both off and 25 turns both on.
                PlayerPrefs.SetInt("enableSound", 0);
                PlayerPrefs.SetInt("enableMusic", 0);
                break;
            case 25:
                PlayerPrefs.SetInt("enableSound", 1);
                PlayerPrefs.SetInt("enableMusic", 1);
                break;
            default:

                break;

        }

    }

    /// <summary>
    /// Grants the item for a purchase confirmation key and, on Android, sends a success event
    /// stamped with the shared time field. Through hashtable, bike keys give cases between 2 and
    /// 15, product id keys give 16 to 21 and gift keys give 22 to 24; settings keys fall to the
    /// default, and an unknown key throws on unboxing.
    /// </summary>
    void OnCallback(string key)
    {

        Debug.Log("_____________________ OnCallback key=" + key);
        time = System.DateTime.Now.ToString("yyyyMMddHHmmss");
        // The current scene may have no Pits object, so the refresh loops below check for null.
        Pits pits = FindObjectOfType<Pits>();
        AchievementSystem systems = AchievementSystem.instance;
        Achievements.Achievement achievement;
        Purchases purchases = Purchases.instance;


        int values = (int)hashtable[key];
        switch (values)
        {
            // The bike cases rely on the case value being the bike number itself: it goes to
            // PurchaseBike and forms the achievement name, so case 6 unlocks "bike6".
            case 2:
                Purchases.instance.PurchaseBike(values);
                Purchases.instance.Save();
                achievement = systems.GetAchievement("bike" + values);
                achievement.Unlock(Achievements.DisplayMode.Notification);

                if (pits != null)
                {
                    // Refreshes items 0 to 7 so every bike item reflects the purchase.
                    for (int i = 0; i < 8; i++)
                    {
                        pits.RefreshBikeItem(i);
                    }
                }

                if (Application.platform == RuntimePlatform.Android)
                {

                    // The last argument is the number of rockets granted, 0 for items without
                    // rockets; compare 100 and 999 in cases 10 and 11.
                    androidInterface.CallStatic("PaysuccessLogEvent", time, "3#_付费成功", 600, 0);
                }

                break;
            case 4:
                Purchases.instance.PurchaseBike(values);
                Purchases.instance.Save();
                achievement = systems.GetAchievement("bike" + values);
                achievement.Unlock(Achievements.DisplayMode.Notification);

                // Extra flag recorded only for bike 4.
                PlayerPrefs.SetInt("buybike#5", 1);


                if (pits != null)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        pits.RefreshBikeItem(i);
                    }
                }
                //5号车送高级手套
                if (bike5ifbuy)
                {
                    // With bike5ifbuy set, also puts bike 4 into the player's profile and saves
                    // it.
                    PublicProfile publicProfile = PublicProfile.GetMe();
                    publicProfile.playerSkin.bikeId = 4;
                    publicProfile.bikeClass = 4;
                    publicProfile.UpdateModificationDateAndSave();
                }

                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "5#_付费成功", 800, 0);

                }

                break;
            case 6:
                Purchases.instance.PurchaseBike(values);
                Purchases.instance.Save();
                achievement = systems.GetAchievement("bike" + values);
                achievement.Unlock(Achievements.DisplayMode.Notification);
                if (pits != null)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        pits.RefreshBikeItem(i);
                    }
                }
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "7#_付费成功", 1000, 0);

                }

                break;
            case 7:
                Purchases.instance.PurchaseBike(values);
                Purchases.instance.Save();
                achievement = systems.GetAchievement("bike" + values);
                achievement.Unlock(Achievements.DisplayMode.Notification);
                if (pits != null)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        pits.RefreshBikeItem(i);
                    }
                }
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "8#_付费成功", 1200, 0);

                }

                break;
            case 8:
                // Tili reads this flag and then shows a localized label instead of a number.
                PlayerPrefs.SetInt("wuxiantili", 1);

                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "体力_付费成功", 800, 0);

                }

                break;
            case 9:
                // Setting timerocketsok to 1 stops the rocket countdown in Update and makes
                // TimeRockets hide its rockets object.
                PlayerPrefs.SetInt("addfreerockets", 10000000);
                PlayerPrefs.SetInt("timerocketsok", 1);

                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "无限火箭_付费成功", 1900, 0);

                }

                break;
            case 10:

                // Adds 100 rockets through Purchases; the fourth event argument repeats that
                // count.
                Purchases.instance.AddRocket(100);
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "100火箭_付费成功", 1000, 100);

                }

                break;
            case 11:
                Purchases.instance.AddRocket(999);

                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "999火箭_付费成功", 1900, 999);

                }

                break;
            case 12:

                // Marks the frame in PlayerPrefs, then runs the unlock helper on a fresh instance.
                PlayerPrefs.SetInt("C-GoldenBikeFrame", 1);
                GoldenFrameUnlock goldenFrameUnlock = new GoldenFrameUnlock();
                goldenFrameUnlock.addAchievement();
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "黄金车架_付费成功", 800, 0);

                }

                break;

            case 13:

                // Marks the helmet in PlayerPrefs, then runs the helmet helper on a fresh
                // instance; case 15 repeats these two steps.
                PlayerPrefs.SetInt("E-BrireRoHelmet", 1);
                JamDivisionUpdate jamDivisionUpdate = new JamDivisionUpdate();
                jamDivisionUpdate.addbullhelme();
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "牛魔王头盔_付费成功", 1600, 0);

                }

                break;
            case 14:

                // Bundle: the stamina flag, 388 rockets and bike 6, saved and announced like a
                // single bike purchase.
                PlayerPrefs.SetInt("19RMBGIFTSuccess", 1);
                PlayerPrefs.SetInt("wuxiantili", 1);
                Purchases.instance.AddRocket(388);
                Purchases.instance.PurchaseBike(6);
                Purchases.instance.Save();
                achievement = systems.GetAchievement("bike" + 6);
                achievement.Unlock(Achievements.DisplayMode.Notification);
                if (pits != null)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        pits.RefreshBikeItem(i);
                    }
                }
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "19元黄金礼包_付费成功", 1900, 388);

                }
                break;
            case 15:
                // Bundle: the helmet from case 13, 999 rockets and bike 7.
                PlayerPrefs.SetInt("29RMBGIFTSuccess", 1);
                PlayerPrefs.SetInt("E-BrireRoHelmet", 1);
                JamDivisionUpdate jamDivisionUpdate1 = new JamDivisionUpdate();
                jamDivisionUpdate1.addbullhelme();
                Purchases.instance.AddRocket(999);
                Purchases.instance.PurchaseBike(7);
                Purchases.instance.Save();
                achievement = systems.GetAchievement("bike" + 7);
                achievement.Unlock(Achievements.DisplayMode.Notification);
                if (pits != null)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        pits.RefreshBikeItem(i);
                    }
                }
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "29元VVIP礼包_付费成功", 2900, 999);

                }

                break;
            case 16:

                // Hands the same product id that BuyProducts started from to
                // Purchases.InitiatePurchase, so each id makes the trip id to 12–17, then to
                // 16–21, then back to id.
                purchases.InitiatePurchase("com.drasania.madskillsmotocross2.pvpreward.black_rims.a");
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "黑色轮圈_付费成功", 600, 0);

                }

                break;

            case 17:

                purchases.InitiatePurchase("com.drasania.madskillsmotocross2.pvpreward.flames_helmet.a");
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "地狱之火_付费成功", 1200, 0);

                }

                break;

            case 18:


                purchases.InitiatePurchase("com.drasania.madskillsmotocross2.pvpreward.fly_evolution_skin.a");
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "飞人套装_付费成功", 1900, 0);

                }

                break;
            case 19:
                purchases.InitiatePurchase("com.drasania.madskillsmotocross2.pvpreward.flame_bike_skin.a");
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "烈焰车贴_付费成功", 400, 0);

                }

                break;
            case 20:

                purchases.InitiatePurchase("com.drasania.madskillsmotocross2.pvpreward.captain_helmet.a");
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "太白金星_付费成功", 1400, 0);

                }

                break;
            case 21:

                purchases.InitiatePurchase("com.drasania.madskillsmotocross2.pvpreward.fly_kinetic_glitch_skin.a");
                if (Application.platform == RuntimePlatform.Android)
                {

                    androidInterface.CallStatic("PaysuccessLogEvent", time, "氢化车手服_付费成功", 600, 0);

                }

                break;

            case 22:

                // Records that this gift was bought, then adds 3 rockets.
                PlayerPrefs.SetInt("01RMBGIFTSuccess", 1);

                Purchases.instance.AddRocket(3);
                if (Application.platform == RuntimePlatform.Android)
                {
                    androidInterface.CallStatic("PaysuccessLogEvent", time, "0.1元礼包_付费成功", 10, 3);

                }

                break;
            case 23:

                PlayerPrefs.SetInt("1RMBGIFTSuccess", 1);
                Purchases.instance.AddRocket(33);
                if (Application.platform == RuntimePlatform.Android)
                {
                    androidInterface.CallStatic("PaysuccessLogEvent", time, "1元礼包_付费成功", 100, 33);

                }
                break;
            case 24:
                // Lucky draw: runs the win handler on a new instance.
                TweenFlipCARDS tweenFlipCARDS = new TweenFlipCARDS();
                tweenFlipCARDS.addwingift();
                if (Application.platform == RuntimePlatform.Android)
                {
                    androidInterface.CallStatic("PaysuccessLogEvent", time, "幸运大抽奖_付费成功", 1900, 0);

                }
                break;


            default:

                break;

        }


    }



    // Update is called once per frame
    void Update()
    {

        // Rocket countdown, run every frame until timerocketsok is 1. The start time is stored
        // once under time_rocket, and the remaining time is 23:59:59 minus the elapsed hours,
        // minutes and seconds; for example, 1 h 5 min 30 s elapsed gives "22:54:29".
        if (PlayerPrefs.GetInt("timerocketsok") != 1)
        {
            if (!PlayerPrefs.HasKey("time_rocket"))
            {
                PlayerPrefs.SetString("time_rocket", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            // Both the stored and the current time pass through the same seconds-precision string
            // format, so elapsed time is measured in whole seconds.
            string time1 = PlayerPrefs.GetString("time_rocket");
            string time2 = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            System.DateTime dt1 = System.Convert.ToDateTime(time1);
            System.DateTime dt2 = System.Convert.ToDateTime(time2);
            System.TimeSpan ts1 = new System.TimeSpan(dt1.Ticks);
            System.TimeSpan ts2 = new System.TimeSpan(dt2.Ticks);
            double minute = ts2.Subtract(ts1).TotalMinutes;
            System.TimeSpan ts = dt2 - dt1;

            // Seconds are not zero-padded, so 8 seconds left shows as "8", while hours and minutes
            // keep two digits.
            string secondsrk = (59 - ts.Seconds).ToString();
            string minuterk = (59 - ts.Minutes) >= 10 ? (59 - ts.Minutes).ToString()
                               : "0" + (59 - ts.Minutes).ToString();

            string hourrk = (23 - ts.Hours) >= 10 ? (23 - ts.Hours).ToString()
                               : "0" + (23 - ts.Hours).ToString();

            rocketstime = hourrk + ":" + minuterk + ":" + secondsrk;
            // After a full day the text becomes the fixed "00 : 00", the exact string Timeofok
            // compares against.
            if (ts.Days >= 1)
            {
                rocketstime = "00 : 00";
            }
        }

        // Stamina regeneration, active while addvalue is positive; time_tili holds the start of
        // the current interval.
        if (PlayerPrefs.GetInt("addvalue") > 0)
        {
            if (!PlayerPrefs.HasKey("time_tili"))
            {
                PlayerPrefs.SetString("time_tili", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            string time1 = PlayerPrefs.GetString("time_tili");
            string time2 = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            System.DateTime dt1 = System.Convert.ToDateTime(time1);
            System.DateTime dt2 = System.Convert.ToDateTime(time2);
            System.TimeSpan ts1 = new System.TimeSpan(dt1.Ticks);
            System.TimeSpan ts2 = new System.TimeSpan(dt2.Ticks);
            double minute = ts2.Subtract(ts1).TotalMinutes;

            // Convert.ToInt32 rounds to the nearest integer with ties to even rather than
            // truncating, so 3 minutes gives 0.5 and then 0, 3.1 minutes gives 1, and 9 minutes
            // gives 1.5 and then 2.
            int tiliwhole = System.Convert.ToInt32(minute / 6);



            System.TimeSpan ts = dt2 - dt1;
            fullseconds = ts.Seconds;
            fullminentecs = ts.Minutes;
            // Each award adds tiliwhole points capped at 20, restarts the interval by deleting
            // time_tili, and takes one from addvalue however many points were added. For example,
            // TiLiNeed 18 with 13 minutes elapsed gains 2 points and reaches 20, so addvalue is
            // cleared.
            if (tiliwhole >= 1)
            {
                if (PlayerPrefs.GetInt("TiLiNeed") < 20)
                {
                    PlayerPrefs.SetInt("TiLiNeed", (PlayerPrefs.GetInt("TiLiNeed") + tiliwhole) > 20 ? 20 : (PlayerPrefs.GetInt("TiLiNeed") + tiliwhole));
                    PlayerPrefs.DeleteKey("time_tili");
                    PlayerPrefs.SetInt("addvalue", (PlayerPrefs.GetInt("addvalue") - 1));
                    if (PlayerPrefs.GetInt("TiLiNeed") == 20)
                    {
                        PlayerPrefs.SetInt("addvalue", 0);
                    }
                }
                else
                {
                    // Already at 20 or above: the pending count and the interval are dropped
                    // without adding points.
                    PlayerPrefs.DeleteKey("time_tili");
                    PlayerPrefs.SetInt("addvalue", 0);
                }
            }
        }
        else
        {
            // Fixed values written while no stamina is pending.
            fullminentecs = 2;
            fullseconds = 60;
        }
    }



}
