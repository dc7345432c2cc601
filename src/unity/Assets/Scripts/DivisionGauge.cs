/*
 * Drives a division gauge needle. StartGauge resets it and starts a 0.5 s timer, after which
 * Update plays the rev-up animation. RevComplete then either plays the max animation or sets a
 * target angle, and Update eases the needle toward it.
 */
using UnityEngine;

public class DivisionGauge : MonoBehaviour
{
	
	public Transform gaugeSprite;
	Animation gaugeAnim;

	public float minRotate = 95f;
	public float maxRotate =-85f;
	
	float timer = .5f;//time to play the animation

	float divisionIncrement;

	bool moveToRotation = false;
	Quaternion rotateTo;
	
	// Use this for initialization
	void Start () 
	{
		gaugeAnim = GetComponent<Animation>();
	}
		
	// Update is called once per frame
	void Update () {

		if(timer>0)
		{
			timer -= Time.deltaTime;
		}
		else if(timer < 0)
		{
			gaugeAnim.Play ("Division Gauge RevUp");
			timer = 0;
		}
		else if(moveToRotation)
		{
			// The step shrinks with the remaining angle, so the needle slows as it nears the
			// target: 180° away moves at 250° per second.
			float step = (Quaternion.Angle (gaugeSprite.rotation, rotateTo)/360) * 500 * Time.deltaTime;

			gaugeSprite.rotation = Quaternion.RotateTowards(gaugeSprite.rotation, rotateTo, step);
			if(gaugeSprite.rotation == rotateTo)
			{
				moveToRotation = false;
			}
		}
	}

	public void StartGauge(int division)
	{
		gaugeSprite.localEulerAngles = new Vector3(0,0,maxRotate);

		// Maps the division to 0..1; division 2 of 5 divisions gives 0.5, which RevComplete turns
		// into 5° between -85 and 95.
		divisionIncrement = (float)division/(float)(Divisions.instance.divisions.Count-1);
		
		timer = .5f;
		moveToRotation = false;
	}

	public void RevComplete()
	{
		if (divisionIncrement >= .999f)
		{
			gaugeAnim.Play ("Division Gauge Max");
		}
		else
		{
			float zEuler = Mathf.Lerp(maxRotate, minRotate, divisionIncrement);
		
			rotateTo = Quaternion.Euler(0,0,zEuler);
		
			moveToRotation = true;
		}
	}
}
