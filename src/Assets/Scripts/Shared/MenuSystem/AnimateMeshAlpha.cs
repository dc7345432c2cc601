/*
 * Each frame, in edit mode too, writes one alpha into the color of every collected material,
 * optionally copying that alpha from an AnimatedAlpha on the same object. Start appends each
 * target's material to meshMaterials. With sharedMaterial set it uses the shared material, so
 * every renderer using that material changes; otherwise it uses a per-renderer instance.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class AnimateMeshAlpha : MonoBehaviour {
	public float alpha;
	public bool controlledByAnimatedAlpha;
	public List<Renderer> targets;
	public List<Material> meshMaterials;
	public bool sharedMaterial = true;
	AnimatedAlpha animatedAlpha;
	
	void Start () {
		if (controlledByAnimatedAlpha)
		{
			animatedAlpha = GetComponent<AnimatedAlpha>();
		}
		
		for (int i = 0; i < targets.Count; i++)
		{
			if (sharedMaterial)
			{
				meshMaterials.Add(targets[i].sharedMaterial);
			}
			else
			{
				meshMaterials.Add(targets[i].material);
			}
		}
	}
	void Update () {
		if (controlledByAnimatedAlpha)
		{
			alpha = animatedAlpha.alpha;
		}
		
		for (int i = 0; i < meshMaterials.Count; i++)
		{
			if (meshMaterials[i] != null)
			{
				var color = meshMaterials[i].color;
				color.a = alpha;
				meshMaterials[i].color = color;
			}
		}
	}
}
