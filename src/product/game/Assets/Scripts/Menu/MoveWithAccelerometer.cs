/*
 * Shifts the object in x and y opposite to the accelerometer reading, scaled tenfold, around its
 * starting local position.
 */
using UnityEngine;

public class MoveWithAccelerometer : MonoBehaviour
{
	private Vector3 originalLocalPosition;

	void Start()
	{
		originalLocalPosition = transform.localPosition;
	}
	
	void Update()
	{
		Vector3 p = Input.acceleration * -10;
		p.z = 0.0F;
		transform.localPosition = originalLocalPosition + p;
	}
}
