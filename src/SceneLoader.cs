/*
 * A static Load call creates a SceneLoader object that survives the scene change and runs the
 * transition from Update. Update starts a fade-in once no level is loading. When alpha reaches 1,
 * the LoadScene coroutine loads the scene asynchronously, calls onDoneLoading and starts the
 * fade-out. When the fade-out ends, the loading screen and the loader are destroyed, isLoading is
 * cleared and onDoneLoadingAfterFade runs. The static sFade holds the newest fade direction across
 * loader instances.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

// Handles loading between scenes and data preservation across loads.
public class SceneLoader : MonoBehaviour
{
    private const float fadeSpeedFactor = 2f;

    // Async scene loading operation.
    private AsyncOperation async = null;
    // Name of the scene to load.
    private string scene;
    // Name of the previous scene (before loading.)
    private string previousScene;

    // Action to invoke on fully loaded (non async).
    private OnDoneLoadingDelegate onDoneLoading = null;
    /// <summary>
    /// Runs last, after the loader has been destroyed and isLoading has been cleared.
    /// </summary>
    private OnDoneLoadingDelegate onDoneLoadingAfterFade = null;

    // Fade effect.
    private float m_fadeAlpha = 0f;
    private Fade fade = Fade.NONE;
    private bool startedFade = false;
    /// <summary>
    /// Shared by every loader and set by each FadeIn or FadeOut, so an older loader can see that a
    /// newer fade has started.
    /// </summary>
    private static Fade sFade = Fade.NONE;

    private float fadeAlpha
    {
        get { return m_fadeAlpha; }
        set
        {
            // Every write is clamped to 0..1 and passed to the loading screen, so a fade step in
            // Update can overshoot safely: for example, 0.98 + 0.04 stores 1.
            m_fadeAlpha = Mathf.Clamp01(value);
            UpdateLoadingScreen(m_fadeAlpha);
        }
    }

    private int wait = 0;

    private LoadingScreen loadingScreen = null;

    public delegate void OnDoneLoadingDelegate();

    public static bool isLoading
    {
        get;
        private set;
    }

    public static void Load(string scene,
        OnDoneLoadingDelegate onDoneLoading = null,
        OnDoneLoadingDelegate onDoneLoadingAfterFade = null,
        Arguments arguments = null)
    {
        // Set first, so callers see a load in progress at once. Only the fade-out branch of Update
        // clears it.
        isLoading = true;
        arguments = arguments ?? new Arguments();

        // An event passed by the caller wins. Otherwise the event from the current game settings
        // is used for the loading screen.
        if (arguments.evnt == null && GameSystem.hasInstance)
        {
            arguments.evnt = GameSystem.instance.settings.evnt;
        }

        if (AchievementSystem.hasInstance && AchievementSystem.instance.isDirty)
        {
            AchievementSystem.instance.Save();
        }

        PlayerProfilePopup.ClearCache();

        // The loader sits on its own object that is kept across the load, so its Update and
        // coroutine keep running. It destroys itself when the fade-out ends.
        GameObject o = new GameObject("SceneLoader");
        DontDestroyOnLoad(o);
        SceneLoader l = o.AddComponent<SceneLoader>();
        l.LoadInternal(scene, onDoneLoading, onDoneLoadingAfterFade, arguments);

        // The joystick check object is created only when Find returns none, so the check starts
        // once and that object persists through later loads.
        string n = "Joystick Checker";
        GameObject go = GameObject.Find(n);
        if (go == null)
        {
            go = new GameObject(n);
            DontDestroyOnLoad(go);
            CoroutineStarter starter = go.AddComponent<CoroutineStarter>();
            Config.instance.CheckForJoysticks(starter);
        }

        // Sleep is disabled only in the game scene. Every other scene uses the system setting.
        if(scene != Scenes.gameScene)
        {
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }
        else
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }
    }

    private void LoadInternal(string scene, OnDoneLoadingDelegate onDoneLoading, OnDoneLoadingDelegate onDoneLoadingAfterFade, Arguments arguments)
    {
        this.scene = scene;
        // Recorded before the load so that LoadScene can tell which scene is being left when it
        // chooses whether to show an ad.
        this.previousScene = Application.loadedLevelName;
        this.onDoneLoading = onDoneLoading;
        this.onDoneLoadingAfterFade = onDoneLoadingAfterFade;

        // Menu and popup input is switched off for the transition. Nothing in this class switches
        // it back on.
        if (MenuSystem.hasInstance)
        {
            MenuSystem.instance.inputEnabled = false;
        }

        if (PopupSystem.hasInstance)
        {
            PopupSystem.instance.inputEnabled = false;
        }

        GameObject o = GameObject.FindGameObjectWithTag("LoadingScreen");
        if (o != null)
        {
            // The tagged loading screen is kept across the load so it can cover the transition. It
            // starts at alpha 0 and is destroyed when the fade-out finishes.
            DontDestroyOnLoad(o);
            this.loadingScreen = o.GetComponent<LoadingScreen>();

            InitLoadingScreen(arguments);
            UpdateLoadingScreen(0f);

        }
    }

    void Update()
    {
        // The real frame time is clamped to fixedDeltaTime so a long frame cannot jump the fade.
        // At speed factor 2 with fixedDeltaTime 0.02, each frame adds at most 0.04, so a full fade
        // needs at least 25 frames.
        float dt = Mathf.Clamp(RealTime.deltaTime, 0f, Time.fixedDeltaTime);

        // startedFade stops the fade-in from restarting after fade returns to NONE at full alpha.
        if (!Application.isLoadingLevel
            && fade == Fade.NONE
            && !this.startedFade)
        {
            FadeIn();
            this.startedFade = true;
        }

        switch (fade)
        {
            case Fade.IN:
                // While LoadScene runs, fade stays NONE, so Update does nothing until FadeOut is
                // called.
                if (fadeAlpha >= 1f)
                {
                    fade = Fade.NONE;
                    this.StartCoroutine(LoadScene());
                }
                else
                {
                    fadeAlpha += dt * fadeSpeedFactor;
                }
                break;

            case Fade.OUT:
                // The fade-out continues only while sFade is still OUT. If a newer loader calls
                // FadeIn, this loader skips the rest of its fade and finishes at once.
                if (sFade == Fade.OUT
                    && fadeAlpha > 0f)
                {
                    fadeAlpha -= dt * fadeSpeedFactor;
                }
                else
                {
                    if (sFade != Fade.OUT)
                    {
                        sFade = Fade.NONE;
                    }
                    fade = Fade.NONE;

                    if (this.loadingScreen != null)
                    {
                        GameObject.DestroyImmediate(this.loadingScreen.gameObject);
                        this.loadingScreen = null;
                    }

                    // Destroy takes effect at the end of the frame, so the callback below still
                    // runs.
                    Destroy(this.gameObject);
                    isLoading = false;

                    if (this.onDoneLoadingAfterFade != null)
                    {
                        this.onDoneLoadingAfterFade();
                    }
                }
                break;
        }
    }

    private IEnumerator LoadScene()
    {

        if (TurboNet.hasInstance)
        {
            TurboNet.instance.OnLoadNewScene();
        }

        GameSystem.GameMode gameMode = GameSystem.GameMode.Career;
        if (GameSystem.hasInstance)
        {
            gameMode = GameSystem.instance.gameMode;
        }

        async = Application.LoadLevelAsync(scene);
        print("Loading Scene " + scene + "...");

        // Alpha is set to 1 both before and after the wait, so the screen stays fully opaque while
        // the new scene appears.
        fadeAlpha = 1f;

        yield return async;

        fadeAlpha = 1f;

        // Memory is freed while the screen still covers everything, before the fade-out is
        // started.
        GC.Collect();
        Resources.UnloadUnusedAssets();

        FadeOut();
        Platform.SetFullFrameRate();

        // Ads are shown only when going from the game scene to the menu. In Challenge mode the
        // second placement is tried only if the first one did not show.
        if (scene == Scenes.menuScene && previousScene == Scenes.gameScene)
        {
            if (gameMode == GameSystem.GameMode.Challenge)
            {
                bool didShowAd = AdManager.instance.ShowAd("From Versus To Menus", null);

                if (!didShowAd)
                {
                    AdManager.instance.ShowAd("From Race To Menus", null);
                }
            }
            else
            {
                AdManager.instance.ShowAd("From Race To Menus", null);
            }
        }

        // This runs once the scene has loaded and the fade-out has just begun, before
        // onDoneLoadingAfterFade.
        if (onDoneLoading != null)
        {
            onDoneLoading();
        }

        print("Loading complete");
    }

    private void InitLoadingScreen(Arguments arguments)
    {
        if (loadingScreen != null)
        {
            // The jam event is shown only in Jam mode with an existing event. Otherwise the next
            // bike is shown, with the caller's text when entering the game scene and empty text
            // for any other scene.
            if (scene == Scenes.gameScene)
            {
                Debug.Log("______________________________銆\u008011111111");       
                if (arguments.gameMode == GameSystem.GameMode.Jam && arguments.evnt != null && arguments.evnt.exists)
                {
                    Debug.Log("______________________________銆\u008022222");
                    loadingScreen.ShowJamEvent(arguments.loadingText, arguments.evnt);
                }
                else
                {
                    Debug.Log("______________________________銆\u00803333333333");
                    loadingScreen.ShowNextBike(arguments.loadingText);
                }
            }
            else
            {
                Debug.Log("______________________________銆\u008044444444444");

                if (arguments.gameMode == GameSystem.GameMode.Jam && arguments.evnt != null && arguments.evnt.exists)
                {
                    Debug.Log("______________________________銆\u0080555555555555");
                    loadingScreen.ShowJamEventReturnToMenu(arguments.evnt);
                }
                else
                {
                    Debug.Log("______________________________銆\u0080666666666");
                    loadingScreen.ShowNextBike(string.Empty);
                }
            }
        }
    }

    private void UpdateLoadingScreen(float alpha)
    {
        if (loadingScreen != null)
        {
            loadingScreen.SetAlpha(alpha);
            // Touches pass through only when alpha is 0, so input stays blocked during any partial
            // fade.
            loadingScreen.SetEnableTouches(alpha <= 0f);
        }
    }

    public class Arguments
    {
        public string loadingText;
        public GameSystem.GameMode gameMode;
        public Drasania.Net.JamEvent evnt;
    }

    private void FadeIn()
    {
        fadeAlpha = 0f;
        this.fade = (sFade = Fade.IN);
    }

    private void FadeOut()
    {
        fadeAlpha = 1f;
        this.fade = (sFade = Fade.OUT);
    }

    private enum Fade
    {
        NONE,
        IN,
        OUT
    }
}
