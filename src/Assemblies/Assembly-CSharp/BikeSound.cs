/*
 * Holds three AudioSources added to the sound manager's object (one for bike effects, one for body
 * hits, one for the rider's voice) and the preloaded clip handle of each sound. Setup must run
 * before the Play methods, since it loads the handles and sets the recorder. UpdateSounds must run
 * each frame to keep the sources' mute in step with the manager's race-sound setting and to count
 * down the voice pause. Each Play method records its replay event first and plays second, so
 * events are recorded even while race sound is off.
 */
using UnityEngine;

// The one-shot sounds of the followed bike (jumps, impacts, the rider's voice, rocket).
// Every sound played while a recorder is set up is also saved as a replay event.
public class BikeSound
{
    public enum RiderVoice : byte { Male, Female }

    private const float VoicePause = 1.5f;   // seconds between two shouts

    private readonly GameSoundManager manager;
    private readonly AudioSource effects;
    private readonly AudioSource body;
    private readonly AudioSource voiceSource;
    private ReplayRecorder recorder;
    private RiderVoice voice;
    /// <summary>
    /// Seconds left before the next shout may play; at 60 frames a second the 1.5 s pause lasts
    /// about 90 UpdateSounds calls.
    /// </summary>
    private float voiceCooldown;

    private GameSoundManager.Sound jumpId, impactId, crunchId, rocketId, torsoHitId, limbHitId, arghId;

    public BikeSound(GameSoundManager manager)
    {
        this.manager = manager;
        effects = manager.gameObject.AddComponent<AudioSource>();
        body = manager.gameObject.AddComponent<AudioSource>();
        voiceSource = manager.gameObject.AddComponent<AudioSource>();
    }

    public void Setup(ReplayRecorder recorder)
    {
        this.recorder = recorder;
        voiceCooldown = 0f;
        manager.PreloadEffect("bike_jump", ref jumpId);
        manager.PreloadEffect("bike_impact", ref impactId);
        manager.PreloadEffect("wheel_crunch", ref crunchId);
        manager.PreloadEffect("rocket", ref rocketId);
        manager.PreloadEffect("body_torso_hit", ref torsoHitId);
        manager.PreloadEffect("body_limb_hit", ref limbHitId);
        // Reloads the shout clip for the current voice, so a voice chosen before Setup still takes
        // effect.
        SetVoice(voice);
    }

    public void SetVoice(RiderVoice voice)
    {
        this.voice = voice;
        // The clip name is the enum name in lower case, e.g. Female loads "argh_female".
        manager.PreloadEffect("argh_" + voice.ToString().ToLowerInvariant(), ref arghId);
    }

    public void UpdateSounds()
    {
        voiceCooldown = Mathf.Max(0f, voiceCooldown - Time.deltaTime);
        bool mute = !manager.isRaceSoundEnabled;
        effects.mute = body.mute = voiceSource.mute = mute;
    }

    public void PlayJump(float loudness, float pitch)
    {
        Record(ReplayEventType.Jump, 1f);
        Play(effects, jumpId, loudness, pitch);
    }

    public void PlayBikeImpact(float strength, float loudness, float pitch)
    {
        Record(ReplayEventType.BikeImpact, strength);
        Play(effects, impactId, strength * loudness, pitch);
    }

    public void PlayWheelCrunch(float strength, float loudness, float pitch)
    {
        Record(ReplayEventType.WheelCrunch, strength);
        Play(effects, crunchId, strength * loudness, pitch);
    }

    public void PlayRocket(float loudness, float pitch)
    {
        Record(ReplayEventType.StartsRocket, 1f);
        Play(effects, rocketId, loudness, pitch);
    }

    public void PlayRiderArgh(float strengthBooster, float loudness)
    {
        // A shout during the pause is dropped entirely: neither played nor recorded.
        if (voiceCooldown > 0f)
            return;
        voiceCooldown = VoicePause;
        Record(ReplayEventType.RiderArgh, 1f);
        // Play clamps the gain, e.g. 1 + 0 plays at full volume; a pitch offset of 0 keeps the
        // clip's own pitch.
        Play(voiceSource, arghId, strengthBooster + loudness, 0f);
    }

    public void PlayBodyTorsoHit(float strength, float strengthBooster, float loudness)
    {
        Record(ReplayEventType.BodyTorsoHit, strength);
        Play(body, torsoHitId, strength * strengthBooster + loudness, 0f);
    }

    public void PlayBodyLimbHit(float strength, float strengthBooster, float loudness)
    {
        Record(ReplayEventType.BodyLimbHit, strength);
        Play(body, limbHitId, strength * strengthBooster + loudness, 0f);
    }

    private void Record(ReplayEventType type, float strength)
    {
        if (recorder != null && recorder.isWriteFileOpen)
        {
            ReplayEvent replayEvent = new ReplayEvent(type);
            // Saved strength stays within 0..1, e.g. a strength of 1.4 is saved as 1.
            replayEvent.strength = Mathf.Clamp01(strength);
            recorder.SaveEvent(replayEvent);
        }
    }

    // pitch is an offset from the clip's own pitch.
    private void Play(AudioSource source, GameSoundManager.Sound sound, float gain, float pitch)
    {
        // Nothing plays while the clip failed to load or race sound is off; the replay event has
        // already been saved by then.
        if (sound != null && sound.clip != null && manager.isRaceSoundEnabled)
        {
            manager.PlayEffect(source, sound, 1f + pitch, 0f, Mathf.Clamp01(gain));
        }
    }
}
