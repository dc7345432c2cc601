// Stand-in for UnityEngine.Animation, AnimationState and AnimationClip (Unity engine, not available here):
// clips have a length and no curves; a playing state advances its time each frame by speed and stops at the
// clip's end (or its start when played backwards).
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        /// <summary>
        /// Settable in this stub, whereas a Unity clip's length is read-only and comes from its
        /// curves.
        /// </summary>
        public float length { get; set; }
    }

    public class AnimationState
    {
        internal readonly Animation owner;

        internal AnimationState(Animation owner, AnimationClip clip, string name)
        {
            this.owner = owner;
            this.clip = clip;
            this.name = name;
        }

        public AnimationClip clip { get; private set; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float length { get { return clip.length; } }
        public float normalizedTime
        {
            get { return length > 0f ? time / length : 1f; }
            set { time = value * length; }
        }
    }

    public class Animation : Behaviour
    {
        List<AnimationState> m_states = new List<AnimationState>();

        // A copied Animation starts with the original's states; it gets its own on first use.
        List<AnimationState> states
        {
            get
            {
                if (m_states.Count > 0 && m_states[0].owner != this)
                    m_states = m_states.ConvertAll(s => new AnimationState(this, s.clip, s.name) { speed = s.speed, time = s.time, enabled = s.enabled, weight = s.weight });
                return m_states;
            }
        }

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;

        public AnimationState this[string name] { get { return states.Find(s => s.name == name); } }

        public bool isPlaying { get { return states.Exists(s => s.enabled); } }

        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState(this, clip, newName));
        }

        public AnimationClip GetClip(string name)
        {
            AnimationState s = this[name];
            return s != null ? s.clip : null;
        }

        public bool Play()
        {
            return clip != null && Play(clip.name);
        }

        public bool Play(string animation)
        {
            if (this[animation] == null && clip != null && clip.name == animation) AddClip(clip, animation);
            AnimationState state = this[animation];
            if (state == null || !isActiveAndEnabled) return false;
            foreach (AnimationState s in states)
                if (s != state) Halt(s);
            state.enabled = true;
            state.weight = 1f;
            return true;
        }

        public void Stop()
        {
            foreach (AnimationState s in states) Halt(s);
        }

        static void Halt(AnimationState s)
        {
            s.enabled = false;
            s.weight = 0f;
            s.time = 0f;
        }

        void OnEnable()
        {
            if (playAutomatically) Play();
        }

        void Update()
        {
            foreach (AnimationState s in states.ToArray())
            {
                if (!s.enabled) continue;
                s.time += Time.deltaTime * s.speed;
                if ((s.speed > 0f && s.time >= s.length) || (s.speed < 0f && s.time <= 0f)) Halt(s);
            }
        }
    }

    /// <summary>
    /// Any name works here: a bool never set reads false and SetBool stores it, whereas Unity's
    /// Animator only knows the parameters of its controller and warns on any other name.
    /// </summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public bool GetBool(string name)
        {
            bool value;
            return bools.TryGetValue(name, out value) && value;
        }

        public void SetBool(string name, bool value) { bools[name] = value; }
    }
}
