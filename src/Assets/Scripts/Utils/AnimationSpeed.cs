/*
 * Sets the playback speed of the Animation's default clip once at Start, so later changes to
 * animationSpeed have no effect.
 */
using UnityEngine;

public class AnimationSpeed : MonoBehaviour
{
	public float animationSpeed;

	Animation anim;
	string clipName;

	void Start()
	{
		anim = GetComponent<Animation>();
		clipName = anim.clip.name;
		anim[clipName].speed = animationSpeed;
	}
}
