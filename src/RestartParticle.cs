/*
 * Clears and replays this object's particle system on each re-enable.
 */
using UnityEngine;


public class RestartParticle : MonoBehaviour
{
	ParticleSystem particle;
	public bool restartOnEnable = true;
	
	// Use this for initialization
	void Start()
	{
		particle = gameObject.GetComponent<ParticleSystem>();	
	}
	
	void OnEnable()
	{
		if (restartOnEnable)
			Restart();
	}

	void Restart()
	{
		// Unset on the first OnEnable, which precedes Start.
		if (particle)
		{
			particle.Clear();
			particle.Play();
		}
	}
}
