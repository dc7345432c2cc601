/*
 * Writes UV into the main texture offset every frame, on this object's material or the target's;
 * sharedMaterial edits the shared asset instead of a per-renderer instance.
 */
using UnityEngine;

public class AnimateUV : MonoBehaviour
{
	public GameObject target;
	public Vector2 UV;
	private Material myMaterial;
	public bool sharedMaterial;

	void Awake(){
		if (target == null) {
			if(!sharedMaterial) myMaterial = gameObject.renderer.material;
			else myMaterial = gameObject.renderer.sharedMaterial;
		} else {
			if(!sharedMaterial) myMaterial = target.renderer.material;
			else myMaterial = target.renderer.sharedMaterial;
		}
	}
	
	void Update () {
		myMaterial.SetTextureOffset ("_MainTex", UV);
	}
}
