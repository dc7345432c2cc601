/*
 * Shows a "N.NNs Stoppie" label that follows the player's front wheel on the GUI camera. Init
 * picks the wheel and Show starts a fade-in-then-blink routine. LateUpdate repositions the label
 * every frame.
 */
using System.Collections;
using System;
using UnityEngine;
using Drasania.Net;

public class StoppieDisplay : MonoBehaviour
{
	[SerializeField]
	private UILabel label;
	private GameObject target;
	private Camera worldCamera;
	[SerializeField]
	private Camera guiCamera;
	
	private float maxAlpha;
	private float currentTime = 0f;
	
	void Start()
	{
		// The label's authored alpha becomes the fade target, and the label starts hidden.
		maxAlpha = label.color.a;
		label.alpha = 0;
	}
	
	public void Init(PlayerBike bike)
	{
		Transform target = bike.transform.FindChild("FrontWheel");
		this.target = target.gameObject;
	}
	
	public void Show(float stoppieTime)
	{
		// A time shorter than the one on display is ignored; currentTime drops back to 0 when the
		// routine finishes.
		if (target == null || stoppieTime < currentTime)
			return;
	
		currentTime = stoppieTime;	
		
		StopAllCoroutines();
		StartCoroutine(RadicalRoutine.Create(ShowInternal(stoppieTime)).enumerator);		
	}
	
	public void Hide()
	{
		StopAllCoroutines();
		label.alpha = 0;
	}
		
	private IEnumerator ShowInternal(float stoppieTime)
	{
		label.text = String.Format("{0:0.00}s Stoppie", stoppieTime);
		
		// Alpha rises by deltaTime each frame up to maxAlpha, so fading in to an alpha of 1 takes
		// about a second.
		yield return new DoWhile(
			() => label.alpha = Mathf.Min(maxAlpha, label.alpha + Time.deltaTime),
			() => label.alpha < maxAlpha,
			3.0f
			);
		
		yield return new Wait(1f);
		label.alpha = 0;
		yield return new Wait(0.3f);
		label.alpha = maxAlpha;
		yield return new Wait(0.3f);
		label.alpha = 0;
		yield return new Wait(0.3f);
		label.alpha = maxAlpha;
		yield return new Wait(0.3f);
		label.alpha = 0;
		yield return new Wait(0.3f);
		label.alpha = maxAlpha;
		yield return new Wait(0.3f);
		label.alpha = 0;
		currentTime = 0f;
	}
	
	private void LateUpdate()
	{
		if (target == null)
		{
			return;
		}
		worldCamera = MonoSingleton<GameSystem>.instance.bikeCamera.camera;
		// Carries the wheel position through viewport space from the bike camera into GUI world
		// space, then adds an offset converted from a screen-pixel vector.
		Vector3 pos = worldCamera.WorldToViewportPoint(target.transform.position);
		pos = guiCamera.ViewportToWorldPoint(pos);
		
		Vector3 offset = guiCamera.ScreenToViewportPoint(Vector3.right * 100 + Vector3.down * 50);
		pos.x += offset.x;
		pos.y += offset.y;
		pos.z = 0f;
		
		this.transform.position = pos;
	}
}
