/*
 * Each LateUpdate applies width to x and z and higth to y of the local scale. Awake applies it
 * once right away.
 */
using UnityEngine;

public class AnimatedScale : MonoBehaviour
{
	Transform myTransform;
	public float width =1f;
	public float higth =1f;

	void Awake() {
		myTransform = transform;
		LateUpdate();
	}

	void LateUpdate() {
		myTransform.localScale = new Vector3(width, higth, width);
	}
}
