// Stand-in for UnityEngine.ParticleSystem (Unity engine, not available here): keeps the emitted particles and
// moves and ages them each frame unless paused; particles whose lifetime runs out are removed. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float size { get; set; }
            public float rotation { get; set; }
            public float lifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 color { get; set; }
            public uint randomSeed { get; set; }
        }

        readonly List<Particle> particles = new List<Particle>();

        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public int particleCount { get { return particles.Count; } }

        public void Play() { Play(true); }

        /// <summary>
        /// Unlike Unity, Play starts no emission and ignores withChildren; particles appear only
        /// through Emit or SetParticles.
        /// </summary>
        public void Play(bool withChildren)
        {
            isPlaying = true;
            isPaused = false;
        }

        public void Pause(bool withChildren)
        {
            isPlaying = false;
            isPaused = true;
        }

        public void Clear() { particles.Clear(); }
        public void Clear(bool withChildren) { particles.Clear(); }

        public void Emit(Particle particle) { particles.Add(particle); }

        public int GetParticles(Particle[] buffer)
        {
            int n = Math.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, n);
            return n;
        }

        public void SetParticles(Particle[] buffer, int size)
        {
            particles.Clear();
            for (int i = 0; i < size; i++)
                if (buffer[i].lifetime > 0f) particles.Add(buffer[i]);
        }

        void Update()
        {
            if (isPaused) return;
            float dt = Time.deltaTime;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.lifetime -= dt;
                p.position += p.velocity * dt;
                if (p.lifetime <= 0f) particles.RemoveAt(i);
                else particles[i] = p;
            }
        }
    }
}
