/*
 * Polls a pending purchase-apply activity every frame; on success it shows the premium weeks left
 * in the cached jam round, then destroys its own GameObject.
 */
using UnityEngine;
using static Drasania.Net.PremiumJam;

internal class GiftPremiumApplier : MonoBehaviour
{
	PurchaseApplyActivity applyActivity;

	void Update()
	{
		if(this.applyActivity != null)
			this.applyActivity.Poll();
	}

	void OnSuccess()
	{
		this.applyActivity = null;
				
		Drasania.Net.JamRound jr = MonoSingleton<TurboNet>.instance.jamManager.cachedJamRound.Get();
		
		// Without a cached round no alert is shown, and the object is destroyed right away.
		if(jr != null)
			Alert.Show(null,
			           "You now have " + jr.premiumRoundsLeft + " premium weeks!",
			           Alert.Type.Ok,
			           delegate(MessagePopup popup, string action) { this.OnFinish(); }
				);
		else
			this.OnFinish();
	}

	void OnFinish()
	{
		this.applyActivity = null;
		Destroy(this.gameObject);
	}
}
