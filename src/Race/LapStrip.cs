/*
 * Shows a lap counter strip such as "2 / 3" by enabling its labels and sprite, playing three
 * animations, and hiding the parts again once the strip animation has stopped. The object starts
 * inactive and stays active after its first show.
 */
using System.Collections;
using UnityEngine;

public class LapStrip : MonoBehaviour
{
	[System.Serializable]
	public class References
	{
		public Animation stripAnimation;
		public Animation lapAnimation;
		public Animation valueAnimation;
		public UILabel lapLabel;
		public UILabel lapShadowLabel;
		public UILabel valueLabel;
		public UILabel valueShadowLabel;
		public UISprite stripSprite;
	}

	[SerializeField]
	private References refs;

	private void Awake()
	{
		EnableParts(false);
		base.gameObject.SetActive(false);
	}

	public void ShowLap(int lap, int maxLaps)
	{
		// Activated first because Unity cannot start a coroutine on an inactive object.
		base.gameObject.SetActive(true);
		UILabel valueLabel = refs.valueLabel;
		string text = string.Format("{0} / {1}", lap, maxLaps);
		refs.valueShadowLabel.text = text;
		valueLabel.text = text;
		StartCoroutine(ShowLapInternal());
	}

	private IEnumerator ShowLapInternal()
	{
		EnableParts(true);
		refs.stripAnimation.Play();
		refs.lapAnimation.Play();
		refs.valueAnimation.Play();
		// Checks once a frame; only the strip animation decides when the parts are hidden.
		do
		{
			yield return null;
		}
		while (refs.stripAnimation.isPlaying);
		EnableParts(false);
	}

	private void EnableParts(bool enabled)
	{
		refs.lapLabel.enabled = enabled;
		refs.lapShadowLabel.enabled = enabled;
		refs.valueLabel.enabled = enabled;
		refs.valueShadowLabel.enabled = enabled;
		refs.stripSprite.enabled = enabled;
	}
}
