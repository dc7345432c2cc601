/*
 * Each physics step, pulls the particles of the first active system in particleSystems toward this
 * object's position. Speed grows as a power of particle age, delayed per particle by an offset
 * taken from its random seed. A particle whose step would pass the target is snapped onto it with
 * zero lifetime. Before each removal, onRemoveParticle receives the number of particles still
 * counted as remaining.
 */
using System;
using UnityEngine;
using System.Linq;
using Drasania.Net;

public class ParticleAttractor : MonoBehaviour
{
    public float scale = 0.5f;
    public float power = 4;
    public float timeScale = 0.75f;
    public float timeOffsetInterval = 0.5f;
	public Action<int> onRemoveParticle;

    Transform cachedTransform;

    public ParticleSystem[] particleSystems;

    ParticleSystem.Particle[] particles = new ParticleSystem.Particle[100];

    void Start()
    {
        cachedTransform = transform;
    }

    void FixedUpdate()
    {
        var activeSystem = particleSystems.FirstOrDefault(p => p.gameObject.activeInHierarchy);
        if (activeSystem == null) {
            return;
        }
        var particleCount = activeSystem.particleCount;

        // The buffer grows with 50 spare slots so it is not reallocated every step, and it never
        // shrinks.
        if (particleCount > particles.Length)
            particles = new ParticleSystem.Particle[particleCount + 50];

        particleCount = activeSystem.GetParticles(particles);
        var remainingCount = particleCount;

        for (int i = 0; i < particleCount; i++)
        {
            // Age is start lifetime minus remaining lifetime; timeOffset lies between 0 and
            // timeOffsetInterval.
            float lifetime = particles[i].startLifetime - particles[i].lifetime;
            float timeOffset = timeOffsetInterval * particles[i].randomSeed / uint.MaxValue;

            Vector3 delta = cachedTransform.position - particles[i].position;
            Vector3 direction = Vector3.Normalize(delta);
            // Speed stays zero until age passes the offset. With age 1, offset 0, timeScale 0.75,
            // power 4 and scale 0.5, the step is 0.75^4 × 0.5 ≈ 0.158 units.
            Vector3 speed = direction * Mathf.Pow(Mathf.Max(0, lifetime - timeOffset) * timeScale, power) * scale;

            // Zero lifetime makes the particle system drop the particle once the array is written
            // back.
            if (delta.sqrMagnitude < speed.sqrMagnitude)
            {
                particles[i].position = cachedTransform.position;
                particles[i].velocity = Vector3.zero;
                particles[i].lifetime = 0f;
                if (onRemoveParticle != null) {
                    // Gets the count before decrementing, so the first removal in a step reports
                    // particleCount.
                    onRemoveParticle(remainingCount);
                }
				remainingCount--;
            }
            else
            {
                particles[i].position += speed;
            }
        }
        
        activeSystem.SetParticles(particles, particleCount);
    }
}
