/*
 * A popup that sells one customization item. Init shows the matching item object and resolves the
 * purchase id. Start then fetches the price, retrying until it succeeds. Purchase listeners are
 * attached while the popup is entered. A successful purchase with this id runs onPurchaseComplete
 * and closes the popup, and going back runs onPurchaseCancel.
 */
using UnityEngine;
using System.Collections.Generic;

public class BuyCustomizeItemPopup : Popup
{
	// Closing callbacks
	public System.Action onPurchaseComplete;
	public System.Action onPurchaseCancel;
	
	[SerializeField]
	private UILabel priceLabel;
	
	[SerializeField]
	private List<GameObject> items;
	
	private Purchases.ItemRetriever purchaseRetriever;
	
	private string purchaseKey;
	private string purchaseId;

	#region Initialization
	
	public static BuyCustomizeItemPopup Show(string itemName, string purchaseKey, System.Action onPurchaseComplete = null, System.Action onPurchaseCancel = null)
	{
		PopupSystem popupSystem = PopupSystem.instance;

		BuyCustomizeItemPopup popup = popupSystem.CreatePopup<BuyCustomizeItemPopup>("BuyCustomizeItemPopup");
	
		popup.Init(itemName, purchaseKey, onPurchaseComplete, onPurchaseCancel);
	
		popupSystem.Push(popup);

		return popup;
	}
	
	/// <summary>
	/// Init must run before Start, because GetPrice reads purchaseId; Show calls it right after
	/// creation.
	/// </summary>
	public void Init(string itemName, string purchaseKey, System.Action onPurchaseComplete, System.Action onPurchaseCancel)
	{
		this.onPurchaseComplete = onPurchaseComplete;
		this.onPurchaseCancel = onPurchaseCancel;
		
		this.purchaseKey = purchaseKey;
		
		purchaseId = PurchaseId.GetCustomizeItemPurchaseId(purchaseKey);
		
		// The price label stays empty until the price lookup succeeds.
		priceLabel.text = string.Empty;
		
		for(int i = 0; i < this.items.Count; i++)
		{
			// Only the child whose GameObject name equals itemName is shown, and every other child
			// is hidden.
			this.items[i].SetActive((itemName == this.items[i].name)?true:false);
			Debug.Log(itemName);
		}
	}
	
	#endregion
	
	#region Overrides
	
	protected override void Start()
	{
		base.Start();
		
		GetPrice();
	}
	
	public override void OnEnter()
	{
		Purchases.instance.AddListeners(OnPurchaseSuccessful);
	}
	
	public override void OnExit()
	{
		Purchases.instance.RemoveListeners(OnPurchaseSuccessful);
	}
	
	void OnDestroy()
	{
		// Removing the listener again on destroy covers a popup that is destroyed without OnExit.
		Purchases.instance.RemoveListeners(OnPurchaseSuccessful);
	}
	
	#endregion

	#region Purchase

	private void GetPrice()
	{
		// On success the label shows the item's price string. On failure the lookup is retried by
		// name after 0.1 seconds, and the retriever is replaced each time.
		purchaseRetriever = Purchases.instance.GetAllPurchasableItems
		(
			(items) =>
			{
				var purchaseItem = Purchases.instance.GetPurchasableItem(purchaseId);
	
				if (purchaseItem != null)
				{
					priceLabel.text = purchaseItem.GetPriceString();
				}
			},
			
			() =>
			{
				Invoke("GetPrice", 0.1f);
			}
		);
	}

	#endregion

	#region Event Handlers
	
	void OnClickBuy()
	{
		Purchases.instance.InitiatePurchase(purchaseId);
	}
	
	void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
	{
		// Every successful purchase reaches this handler, so only the id this popup was opened for
		// is acted on.
		if (item.Id == purchaseId)
		{
			if (onPurchaseComplete != null)
				onPurchaseComplete();

			// The popup pops only when it is on top, so it won't pop a different popup.
			if (PopupSystem.instance.Peek() == this)
			{
				PopupSystem.instance.Pop(null);
			}
		}
	}

	protected override void OnClickBack()
	{
		DoBack();
	}

	protected override void DoBack()
	{
		if (onPurchaseCancel != null)
			onPurchaseCancel();
		
		base.DoBack();
	}

	#endregion

	#region Unity Methods
	
	protected override void Update()
	{
		base.Update();
		
		// Polling advances the pending price lookup. The retriever is set in Start, which Unity
		// runs before the first Update.
		purchaseRetriever.Poll();
	}

	#endregion
}
