/*
 * Audio hub kept alive across scene loads: it owns the AudioListener and one AudioSource per
 * effect group, loads clips, and adjusts the ambient volume every frame. PreloadEffect either
 * loads a clip synchronously from Resources or, when a .wav exists in the app content folder,
 * starts a WWW request that Update polls through UpdateDownloads until it finishes and fires the
 * callback. SetupRaceSounds prepares the start-gate, win, lose and ambient clips for a race.
 * ResetSounds restarts the ambient fade-in and re-arms the one-shot end-of-race sound. Race
 * effects are gated by isRaceSoundEnabled, while PlayEffect itself checks only the global sound
 * setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class GameSoundManager : MonoSingleton<GameSoundManager>
{
    [Serializable]
    public class Sound
    {
        /// <summary>
        /// Stays null while a download is pending; downloadComplete runs once it is filled.
        /// </summary>
        public AudioClip clip;

        public string name;

        public WWW downloadWWW;

        public Action<Sound> downloadComplete;
    }

    public BikeSound bikeSound;

    private AudioSource backgroundAmbient;

    private string backgroundAmbientFile;

    private Sound backgroundAmbientId;

    private float backgroundAmbientDefaultGain = 0.7f;

    /// <summary>
    /// Gain the ambient fade starts from; ResetSounds sets it to 0.
    /// </summary>
    private float backgroundAmbientStartGain;

    private bool backgroundAmbientStartFadeDone;

    /// <summary>
    /// Seconds elapsed in the ambient fade-in, which lasts one second.
    /// </summary>
    private float backgroundAmbientStartFade;

    /// <summary>
    /// Shared by PlayRaceWon and PlayRaceLost, so only the first of the two sounds per race until
    /// ResetSounds.
    /// </summary>
    private bool playedEndRace;

    private AudioSource startGate;

    private Sound startGateId;

    private AudioSource menuWhoosh;

    private Sound menuWhooshId;

    private AudioSource menuClick;

    private Sound menuClickId;

    private Sound menuBuyId;

    private AudioSource endRace;

    public Sound raceWonId;

    public Sound raceLostId;

    /// <summary>
    /// Sounds whose WWW request is still pending; order is not kept, because finished entries are
    /// swap-removed.
    /// </summary>
    private List<Sound> asyncLoadedSounds = new List<Sound>();

    public float masterVolume { get; private set; }

    public bool muteRaceSounds
    {
        private get;
        set;
    }

    public bool adIsShowing
    {
        private get;
        set;
    }

    public bool isRaceSoundEnabled
    {
        get
        {
            return Config.instance.enableSound && !muteRaceSounds && !adIsShowing;
        }
    }

    protected override void Init()
    {
        AudioListener audioListener = base.gameObject.AddComponent<AudioListener>();
        audioListener.enabled = true;
        bikeSound = new BikeSound(this);
        backgroundAmbient = base.gameObject.AddComponent<AudioSource>();
        startGate = base.gameObject.AddComponent<AudioSource>();
        endRace = base.gameObject.AddComponent<AudioSource>();
        menuWhoosh = base.gameObject.AddComponent<AudioSource>();
        PreloadEffect("menu_whoosh", ref menuWhooshId);
        menuClick = base.gameObject.AddComponent<AudioSource>();
        PreloadEffect("menu_click", ref menuClickId);
        PreloadEffect("menu_buy", ref menuBuyId);
        UnityEngine.Object.DontDestroyOnLoad(base.gameObject);
    }

    private void UpdateDownloads()
    {
        for (int i = 0; i < asyncLoadedSounds.Count; i++)
        {
            Sound sound = asyncLoadedSounds[i];
            // isDone is tested first: a finished request yields a clip and runs its callback even
            // if an error string is also set, and the error is then logged as well.
            bool isDone = sound.downloadWWW.isDone;
            bool flag = !string.IsNullOrEmpty(sound.downloadWWW.error);
            if (isDone || flag)
            {
                if (isDone)
                {
                    sound.clip = sound.downloadWWW.GetAudioClip(false);
                    if (sound.downloadComplete != null)
                    {
                        sound.downloadComplete(sound);
                    }
                }
                if (flag)
                {
                    Debug.LogError(sound.downloadWWW.error);
                }
                sound.downloadWWW = null;
                // Swap-remove: the last entry overwrites slot i, and i is stepped back so the
                // moved entry is checked next. Example: [A,B,C] with A finished becomes [C,B], and
                // C is examined at index 0.
                asyncLoadedSounds[i--] = asyncLoadedSounds.Last();
                asyncLoadedSounds.RemoveAt(asyncLoadedSounds.Count - 1);
            }
        }
    }

    public void ResetSounds()
    {
        playedEndRace = false;
        // With the start gain at zero, the next second of Update ramps the ambient from silence up
        // to the default gain.
        backgroundAmbientStartGain = 0f;
        backgroundAmbientStartFadeDone = false;
        backgroundAmbientStartFade = 0f;
    }

    public void SetupAmbientSound(string ambientSound)
    {
        bool ambientBackgroundSound = DebugSettings.instance.ambientBackgroundSound;
        // A null name clears the ambient; the empty Sound has no clip, so Update will not put one
        // back on the source.
        if (ambientSound == null)
        {
            backgroundAmbientFile = null;
            backgroundAmbientId = new Sound();
            backgroundAmbient.clip = backgroundAmbientId.clip;
            return;
        }
        // Ambient clips are looked up as Sounds/amb_<name>; passing the same name as last time
        // skips reloading.
        string text = "amb_" + ambientSound;
        if (!(text == backgroundAmbientFile))
        {
            backgroundAmbientFile = text;
            // The setting is captured at setup time, so the callback, which may run frames later
            // for a downloaded clip, plays only if it was on then. The volume starts at 0 and the
            // fade in Update raises it while that fade is still running.
            PreloadEffect(backgroundAmbientFile, ref backgroundAmbientId, delegate(Sound sound)
            {
                backgroundAmbient.clip = sound.clip;
                backgroundAmbient.loop = true;
                backgroundAmbient.volume = 0f;
                masterVolume = 0.2f;
                if (ambientBackgroundSound)
                {
                    backgroundAmbient.Play();
                }
            });
            // PreloadEffect leaves the reference untouched when neither a file nor a resource
            // exists, so this only triggers when no Sound was set before; the empty Sound gives
            // Update a non-null object to read.
            if (backgroundAmbientId == null)
            {
                Debug.LogError((object)("ambient sound (" + backgroundAmbientFile + ") does not exist"));
                backgroundAmbientId = new Sound();
            }
        }
    }

    public void SetupRaceSounds(MutableDictionary environmentInfo, ReplayRecorder bikeRecorder)
    {
        bikeSound.Setup(bikeRecorder);
        // A null ambientSound entry clears the ambient instead of keeping the previous one.
        string ambientSound = (string)environmentInfo["ambientSound"];
        SetupAmbientSound(ambientSound);
        PreloadEffect("start_gate", ref startGateId);
        PreloadEffect("lose", ref raceLostId);
        PreloadEffect("win", ref raceWonId);
    }

    public void PlayOpenStartGate()
    {
        if (isRaceSoundEnabled)
        {
            PlayEffect(startGate, startGateId, 1f, 0f, 1f);
        }
    }

    public void PlayMenuWoosh()
    {
        PlayEffect(menuWhoosh, menuWhooshId, 1f, 0f, DebugSettings.instance.menuWhooshVolume);
    }

    public void PlayMenuBuy()
    {
        // Shares the whoosh source, so a buy sound cuts off a whoosh that is still playing, and
        // the reverse.
        PlayEffect(menuWhoosh, menuBuyId, 1f, 0f, 1f);
    }

    /// <summary>
    /// Falls back to the bundled click only when SystemSound.PlayClick returns false.
    /// </summary>
    public void PlayMenuClick()
    {
        if (!SystemSound.PlayClick())
        {
            PlayEffect(menuClick, menuClickId, 1f, 0f, DebugSettings.instance.menuClickVolume);
        }
    }

    public void PlayRaceLost()
    {
        if (!playedEndRace)
        {
            playedEndRace = true;
            PlayEffect(endRace, raceLostId, 1f, 0f, 1f);
        }
    }

    public void PlayRaceWon()
    {
        if (!playedEndRace)
        {
            playedEndRace = true;
            PlayEffect(endRace, raceWonId, 1f, 0f, 1f);
        }
    }

    private void Update()
    {
        // flag is true outside a game (no GameSystem). In that case the race mute is ignored for
        // the ambient, and its volume is cut to one eighth.
        bool flag = !MonoSingleton<GameSystem>.hasInstance;
        float deltaTime = Time.deltaTime;
        UpdateDownloads();
        // Restores the ambient clip once a level is loaded, if the source has none while its Sound
        // already holds one.
        if (MonoSingleton<GameSystem>.hasInstance && MonoSingleton<GameSystem>.instance.isLevelLoaded && backgroundAmbient.clip == null && backgroundAmbientId.clip != null)
        {
            backgroundAmbient.clip = backgroundAmbientId.clip;
        }
        bool flag2 = Config.instance.enableSound && (!muteRaceSounds || flag) && !adIsShowing;
        backgroundAmbient.mute = !flag2;
        if (bikeSound != null)
        {
            bikeSound.UpdateSounds();
        }
        // One-second fade from backgroundAmbientStartGain to 0.7. Example after ResetSounds: at
        // 0.5 s the gain is 0.35, multiplied by ambientBackgroundVolume, and by 0.125 more outside
        // a game. Once the fade is done the volume is not touched again until ResetSounds.
        if (!backgroundAmbientStartFadeDone)
        {
            backgroundAmbientStartFade += deltaTime;
            float up;
            if (backgroundAmbientStartFade < 1f)
            {
                up = backgroundAmbientStartFade / 1f;
                up = Mathf.Lerp(backgroundAmbientStartGain, backgroundAmbientDefaultGain, up);
            }
            else
            {
                backgroundAmbientStartFadeDone = true;
                up = backgroundAmbientDefaultGain;
            }
            masterVolume = up;
            if ((bool)backgroundAmbient)
            {
                float num = up * DebugSettings.instance.ambientBackgroundVolume;
                if (flag)
                {
                    num *= 0.125f;
                }
                backgroundAmbient.volume = num;
            }
        }
    }

    public void PreloadEffect(string name, ref Sound sound, Action<Sound> callbackOnLoad = null)
    {
        // Skips work when the reference already holds a clip under the same name.
        if (sound != null && sound.clip != null && name.Equals(sound.name))
        {
            return;
        }
        string path = "Sounds/" + name;
        string url = Path.Combine(Paths.AppContentDataUri.ToString(), path + ".wav");
        string text = Path.Combine(Paths.AppContentDataPath, path + ".wav");
        // A .wav on disk takes priority and is fetched asynchronously through its URI; otherwise
        // the clip is loaded from Resources synchronously, and the callback runs before this
        // method returns.
        bool flag = !File.Exists(text);
        if (flag)
        {
            AudioClip audioClip = Resources.Load(path) as AudioClip;
            // If the resource is missing too, sound is not replaced and callbackOnLoad is never
            // called.
            if (audioClip != null)
            {
                sound = new Sound();
                sound.clip = audioClip;
                sound.downloadComplete = callbackOnLoad;
                if (flag && sound.downloadComplete != null)
                {
                    sound.downloadComplete(sound);
                }
            }
        }
        else
        {
            // The reference is replaced at once by a Sound with no clip, so callers see a null
            // clip until UpdateDownloads completes the request.
            sound = new Sound();
            sound.downloadComplete = callbackOnLoad;
            sound.downloadWWW = new WWW(url);
            asyncLoadedSounds.Add(sound);
        }
    }

    public void PlayEffect(AudioSource source, Sound sound, float pitch, float pan, float gain)
    {
        if (Config.instance.enableSound)
        {
            // Assigning a clip and calling Play restarts the source, so each source plays one
            // effect at a time.
            source.clip = sound.clip;
            source.pitch = pitch;
            source.pan = pan;
            source.volume = gain;
            source.Play();
        }
    }
}
