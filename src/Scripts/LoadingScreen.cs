using Drasania.Net;
using UnityEngine;

// Covers the screen while SceneLoader changes scenes: the next bike to unlock, or the jam event's background.
[RequireComponent(typeof(UIPanel), typeof(BoxCollider))]
public class LoadingScreen : MonoBehaviour
{
	[SerializeField]
	private UILabel loadingLabel;
	[SerializeField]
	private UISprite bikeSprite;
	[SerializeField]
	private UITexture eventBackground;

	public void ShowNextBike(string loadingText)
	{
		int bike = GameAchievements.GetNextBikeIndex();
		bikeSprite.gameObject.SetActive(bike >= 0);
		bikeSprite.spriteName = "bike" + bike;
		eventBackground.gameObject.SetActive(false);
		loadingLabel.text = loadingText;
	}

	public void ShowJamEvent(string loadingText, JamEvent evnt)
	{
		bikeSprite.gameObject.SetActive(false);
		eventBackground.mainTexture = MonoSingleton<TurboNet>.instance.jamEventManager.GetTexture(evnt, "jam_background");
		eventBackground.gameObject.SetActive(true);
		loadingLabel.text = loadingText;
	}

	public void ShowJamEventReturnToMenu(JamEvent evnt)
	{
		ShowJamEvent(string.Empty, evnt);
	}

	public void SetAlpha(float alpha)
	{
		GetComponent<UIPanel>().alpha = alpha;
	}

	// While the screen is up it swallows touches meant for the scene below.
	public void SetEnableTouches(bool enable)
	{
		GetComponent<BoxCollider>().enabled = !enable;
	}
}
