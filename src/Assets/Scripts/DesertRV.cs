/*
 * Sets render-queue order for the vehicle's material and for its smoke particles' material.
 */
using UnityEngine;

public class DesertRV : MonoBehaviour {
	
	[SerializeField] ParticleSystem smoke;
	
	public void Setup(GameRenderQueue vehicleQueue, GameRenderQueue smokeQueue)
	{
		renderer.sharedMaterial.renderQueue = (int)vehicleQueue;
		smoke.renderer.sharedMaterial.renderQueue = (int)smokeQueue;
	}
	
}
