// Stand-in for UnityEngine.AudioClip, AudioSource and AudioListener (Unity engine, not available here): no sound is made.
// A clip knows its length (read from WAV data); a source keeps its settings and "plays" its clip for the
// clip's length (scaled by pitch), or forever when looping.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public int samples { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        // A clip from RIFF/WAVE bytes; other data gives an empty clip, as Unity does for unreadable audio.
        internal static AudioClip FromWav(string name, byte[] data)
        {
            AudioClip clip = new AudioClip { name = name };
            if (data == null || data.Length < 12 || BitConverter.ToInt32(data, 0) != 0x46464952 || BitConverter.ToInt32(data, 8) != 0x45564157) return clip;
            int bits = 16;
            for (int at = 12; at + 8 <= data.Length;)
            {
                int id = BitConverter.ToInt32(data, at), size = BitConverter.ToInt32(data, at + 4);
                if (id == 0x20746D66 && at + 24 <= data.Length)
                {
                    clip.channels = BitConverter.ToInt16(data, at + 10);
                    clip.frequency = BitConverter.ToInt32(data, at + 12);
                    bits = BitConverter.ToInt16(data, at + 22);
                }
                else if (id == 0x61746164)
                {
                    int bytesPerFrame = Math.Max(1, clip.channels * bits / 8);
                    clip.samples = Math.Min(size, data.Length - at - 8) / bytesPerFrame;
                    break;
                }
                at += 8 + size + (size & 1);
            }
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float pan { get; set; }
        public float panLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float time { get; set; }

        public bool isPlaying { get { return playing && clip != null && isActiveAndEnabled; } }

        public void Play()
        {
            playing = clip != null;
            if (playing && time >= clip.length) time = 0f;
        }

        public void Stop()
        {
            playing = false;
            time = 0f;
        }

        void Update()
        {
            if (!isPlaying) return;
            // Playback moves only with frame time here; Unity plays audio on its own clock, apart
            // from frames.
            time += Time.deltaTime * pitch;
            if (time < clip.length) return;
            if (loop) time = clip.length > 0f ? Mathf.Repeat(time, clip.length) : 0f;
            else Stop();
        }
    }

    // The ears of the scene; with no sound made it has nothing more to do.
    public class AudioListener : Behaviour
    {
    }
}
