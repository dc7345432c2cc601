/*
 * Keeps a queue of premium-round purchases and submits them to the server one at a time, front
 * first. SavePurchase turns a store receipt or gift code into request parameters, queues them and
 * credits the local profile at once. Poll sends the front entry when it is idle and due, and
 * retries every 10 seconds. On success it drops the entry and raises the cached jam round's
 * premium count. PurchaseApplyActivity shows a progress popup, polls until the queue is empty, and
 * offers a retry when the front purchase reports an error.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net {

public class PremiumJam : Pollable {
	private const float RetrySeconds = 10;
	private AuthenticatedClient client;
	private CachedJamRound cachedJamRound;
	private List<Purchase> purchases = new List<Purchase>();

	public PremiumJam (JamManager jamManager) {
		this.cachedJamRound = jamManager.cachedJamRound;
	}
	
	public void SavePurchase(long numRounds, PurchaseReceipt receipt, string giftCode = null) {
		var request = new PurchasePremiumRoundsRequest();
		// A null receipt means a gift. Otherwise only the field for the receipt's store is filled
		// and the others stay null, so ToDictionary leaves them out.
		Purchases.Store store = (receipt == null ? Purchases.Store.Gift : receipt.store);
		request.premiumRoundsPurchased = numRounds;
		request.appleReceipt = (store == Purchases.Store.Apple ? receipt.unibillReceipt : null);
		request.googleReceipt = (store == Purchases.Store.Google ? receipt.unibillReceipt : null);
		request.amazonReceipt = (store == Purchases.Store.Amazon ? receipt.unibillReceipt : null);
		request.giftCode = giftCode;
		var purchase = new Purchase();
		purchase.requestParameters = request.ToDictionary();
		this.purchases.Add(purchase);
		// Profile counters are credited locally before the server confirms the purchase.
		if (giftCode == null) {
			PrivateProfile.instance.premiumRoundsBought += numRounds;
		} else {
			PrivateProfile.instance.premiumRoundsFree += numRounds;
		}
	}

	public void RetryNow() {
		if (purchases.Count == 0) {
			return;
		}
		Purchase p = purchases[0];
		if (p.inProgress) {
			return;
		}
		// Restores the state of a freshly queued purchase so the next Poll sends it; nothing
		// changes while a request is already running.
		p.lastRequestTime = DateTime.MinValue;
		p.error = null;
	}
	
	public void Poll() {
		if (client != null) {
			client.Poll();
		}
		if (purchases.Count == 0) {
			return;
		}
		Purchase p = purchases[0];
		// Only the front entry is ever sent, so a purchase that keeps failing holds back every
		// later one.
		if (p.inProgress || TimeUtil.IsUpToDate(DateTime.UtcNow, p.lastRequestTime, RetrySeconds)) {
			return;
		}
		client = client ?? TurboNet.instance.InstantiateAuthenticatedClient();
		p.inProgress = true;
		client.SendRequest(
			"jam/purchasepremiumrounds",
			p.requestParameters,
			(responseData, success, status) => {
				p.inProgress = false;
				if (success) {
					p.error = null;
					purchases.Remove(p);
					long premiumRoundsLeft = responseData.GetValue<long>("premiumRoundsLeft", 0);
					UpdatePremiumRounds(premiumRoundsLeft);
				} else {
					// A failed purchase stays queued with its error message, which
					// PurchaseApplyActivity reads.
					p.error = responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
				}
			});
		// Records the attempt time after sending so Poll waits RetrySeconds before trying again.
		p.lastRequestTime = DateTime.UtcNow;
	}

	private void UpdatePremiumRounds(long premiumRoundsLeft) {
		JamRound jamRound = cachedJamRound.Get();
		if (jamRound == null) {
			return;
		}
		// The cached round's count is only raised, never lowered. When it is raised, the cached
		// file is deleted and marked out of date so it is fetched again.
		if (premiumRoundsLeft > jamRound.premiumRoundsLeft) {
			jamRound.premiumRoundsLeft = premiumRoundsLeft;
			cachedJamRound.DeleteFile();
			cachedJamRound.MarkOutOfDate();
		}
		GameAnalytics.SpendPremiumRounds(jamRound);
	}
	
	private class Purchase {
		public Dictionary<string, object> requestParameters = null;
		public bool inProgress = false;
		public DateTime lastRequestTime = DateTime.MinValue;
		public string error = null;
	}

	public class PurchaseApplyActivity : Pollable {
		private PremiumJam premiumJam;
		private bool askingForRetry = false;
		private bool started = false;
		private bool done = false;
		private Action onSuccess = null;
		private Action onFailure = null;
		
		public PurchaseApplyActivity (PremiumJam premiumJam, Action onSuccess, Action onFailure) {
			this.premiumJam = premiumJam;
			this.onSuccess = onSuccess;
			this.onFailure = onFailure;
		}

		public void Show() {
			ActivityPopup.Show("Adding Premium Weeks...");
			started = true;
		}

		public void Poll() {
			premiumJam.Poll();
			// Nothing is checked once done or while the retry alert is open, so the alert isn't
			// reopened on every Poll.
			if (done || askingForRetry) {
				return;
			}
			// An empty queue counts as success, including a queue that was already empty before
			// Show.
			if (premiumJam.purchases.Count == 0) {
				OnApplySuccess();
				return;
			}
			Purchase purchase = premiumJam.purchases[0];
			if (purchase.error != null) {
				OnApplyFailure(purchase.error);
			}
		}
		
		private void OnApplySuccess() {
			PopupSystem.instance.Pop();
			done = true;
			if (onSuccess != null) {
				onSuccess();
			}
		}

		private void OnApplyFailure(string errorMessage) {
			PopupSystem.instance.Pop();
			// askingForRetry holds Poll back until the user answers. A retry clears the error
			// through RetryNow, so the same error doesn't reopen the alert.
			askingForRetry = true;
			Alert.ShowError(
				"Your premium weeks couldn't be added right now. They will automatically be added as soon as you get an Internet connection. Do you want to wait for them to be added?",
				errorMessage,
				Alert.Type.YesNo,
				(MessagePopup popup, string action) => {
					// For the action compared here, the purchase is retried and the popup shown
					// again; any other action calls onFailure while the purchase stays queued.
					if (action == "是") {
						premiumJam.RetryNow();
						Show();
					} else {
						if (onFailure != null) {
							onFailure();
						}
					}
					askingForRetry = false;
				});
		}
	}
}

}
