/*
 * Fades the tutorial in over five seconds and out over 2.5 seconds, then sets pitsTutorial so
 * Update does nothing afterward.
 */
using UnityEngine;

public class showtutorial : MonoBehaviour
{

	public AnimatedAlpha Tutorial;
	public float timecount;
	public bool panduan;

	void Start ()
	{
		timecount=0;
		panduan=true;
	}
		
	
	void Update ()
	{
		if(PlayerPrefs.GetInt("pitsTutorial")==1)
			{
				return;}

		if(panduan)
		{
			timecount+=Time.deltaTime*0.3f;
			Tutorial.alpha=timecount;
			if(timecount>1.5)
				{
					panduan=false;
				}
		}
		else
		{
			timecount-=Time.deltaTime*0.6f;
			Tutorial.alpha=timecount;
			if(timecount<0)
				{
					PlayerPrefs.SetInt("pitsTutorial",1);
				}
		}
	}
}
