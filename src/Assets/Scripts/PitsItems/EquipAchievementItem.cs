/*
 * Shows one achievement reward in the pits: its name, its equip state, and either an equip,
 * trackpack or purchase button. Init binds the achievement and then calls UpdateItem, which sets
 * the equip label and shows the equip button only for unlocked rewards. Per-object overrides keyed
 * on the GameObject name and on PlayerPrefs flags adjust the buttons afterwards. Items form a
 * chain through nextItem: a successful purchase refreshes the bought item and reveals the purchase
 * option on the next locked, purchasable item. The purchase listener is added in OnEnable and
 * removed in OnDisable and OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

public class EquipAchievementItem : PitsItem
{
	[SerializeField] UILabel nameLabel;
	[SerializeField] UILabel equipLabel;
    [SerializeField] UISprite graphics;
	[SerializeField] GameObject requirements;
	[SerializeField] GameObject cupEnabled;
	[SerializeField] GameObject cupDisabled;
	[SerializeField] UILabel requirementLabel;

    public MenuButton buyButton;
    [SerializeField]
    MenuButton equipButton;
	[SerializeField] string equipButtonText;
	[SerializeField] string unequipButtonText;

	[SerializeField] GameObject lockedRoot;
	[SerializeField] GameObject equippedRoot;

	public PitsItemCup templateCup;
	List<PitsItemCup> achievementRequirements = new List<PitsItemCup>();

	/// <summary>
	/// A missing achievement counts as locked.
	/// </summary>
	public override bool isUnlocked { get { return achievement != null && achievement.unlocked; } }

	Achievements.Achievement achievement;

	public EquipAchievementItem nextItem;
    public string purchaseId;
    /// <summary>
    /// Static, so one value is shared by every item.
    /// </summary>
    public static MenuButton equipButtons;
    public MenuButton buynow;
    public UILabel buyprice;


    /// <summary>
    /// True only when a buy button exists and is active.
    /// </summary>
    public bool isPurchaseButtonShowing { get { return buyButton != null && buyButton.gameObject != null && buyButton.gameObject.activeSelf; } }

    public void Init(Achievements.Achievement achievement, string purchaseId = null, bool shouldSetSprite = false, string name = null)
	{
		this.achievement = achievement;
		id = achievement.id;
		this.purchaseId = purchaseId;

        if (shouldSetSprite)
        {
            graphics.spriteName = PvPRewards.GetSpriteName(achievement);
            graphics.MakePixelPerfect();
        }

		if (name != null)
		{
			nameLabel.text = name;
		}

		// Rewards with a trackpack field turn the equip button into a link to that pack and are
		// always shown as not equipped.
		if (achievement.fields.ContainsKey("trackpack"))
		{
			string target = achievement.fields.GetValue<string>("trackpack");
			equipButtonText = "Go there";
			equipButton.functionName = "OpenTrackPack";
			equipButton.SetArgument(0, target);
			UpdateItem(false);
		}
		else
		{
			UpdateItem();
		}

        // Runs after UpdateItem, so the buy button is shown exactly when the equip button ended up
        // hidden.
        if (buyButton != null)
        {
            buyButton.gameObject.SetActive(!equipButton.gameObject.activeSelf);
        }
        // This reward starts locked with its buy button hidden; the WinGift2Success flag set to 1
        // unlocks its equip button.
        if (achievement.id == "pvpreward_turbozilla_bike_skin")
        {
            buyButton.gameObject.SetActive(false);
            lockedRoot.SetActive(true);
            if (PlayerPrefs.GetInt("WinGift2Success") == 1)
            {
                buyButton.gameObject.SetActive(false);
                lockedRoot.SetActive(false);
                equipButton.gameObject.SetActive(true);

            }
        }
        if(gameObject.name == "C-GoldenBikeFrame")
        {
            // The price label is built from two localized strings with fixed price text between
            // them.
            buyprice.text = Language.Get("buycar") + "8元" + Language.Get("BUTTON_BUYNOW");
        }

        if (gameObject.name == "E-BrireRoHelmet")
        {
            buyprice.text = Language.Get("buycar") + "16元" + Language.Get("BUTTON_BUYNOW");
        }
    }

	public void ShowPurchaseButton()
	{
        // Walks the nextItem chain to the first item that is both locked and has a purchase id,
        // and hides that item's locked overlay. For example, if A is unlocked and B is locked with
        // an id, B's overlay is hidden and the walk stops.
        if (!isUnlocked && !string.IsNullOrEmpty(purchaseId))
        {
            lockedRoot.SetActive(false);

        }
        else if (nextItem != null)
		{
			nextItem.ShowPurchaseButton();
		}
	}

	public void UpdateItem(bool? isEquipped = null)
	{
        var a = MonoSingleton<AchievementSystem>.instance;

        // Without an explicit value, the equipped state is read from PvPRewards.
        if (isEquipped == null)
        {
            isEquipped = PvPRewards.IsEquipped(achievement);
        }

        // One of two fixed labels is chosen, depending on the equipped state.
        if(isEquipped.Value == true)
        {
            equipLabel.text = "卸下";

        }
        else
        {
            equipLabel.text = "安装";
        }
		

        equippedRoot.SetActive(isEquipped.Value);
        bool unlocked = isUnlocked;
        // The equip button follows the unlocked state, except where the two name-keyed PlayerPrefs
        // flags below force it on and hide buynow.
        equipButton.gameObject.SetActive(unlocked);
        if (buynow != null&& PlayerPrefs.GetInt("C-GoldenBikeFrame") == 1 && gameObject.name== "C-GoldenBikeFrame")
        {
            Debug.Log("1111111111");
            buynow.gameObject.SetActive(false);
            equipButton.gameObject.SetActive(true);
        }
        if (buynow != null && PlayerPrefs.GetInt("E-BrireRoHelmet") == 1 && gameObject.name == "E-BrireRoHelmet")
        {
            Debug.Log("222222222");
            buynow.gameObject.SetActive(false);
            equipButton.gameObject.SetActive(true);
        }
    }

	void OnClickOpenTrackPack(MenuButton.ClickEvent e)
	{
		// Rebuilds the stack as MainMenu, GameMode, DivisionSelect so that back navigation passes
		// through both menus.
		MonoSingleton<MenuSystem>.instance.PopUntil<MainMenu>(null);
		GameMode gameMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<GameMode>("GameMode", null);
		DivisionSelect divisionSelect = MonoSingleton<MenuSystem>.instance.CreateMenu<DivisionSelect>("DivisionSelect", null);
		int? divisionIndex = null;
		for (int i = 0; i < Divisions.instance.NumDivisions; ++i)
		{
			DivisionDescriptor d = Divisions.instance.divisions[i];
			// Only an unlocked division whose filename matches the argument is chosen; if none
			// matches, the push still ends on DivisionSelect without opening a division.
			if (d.filename == e.arguments[0] && d.unlocked)
			{
				divisionIndex = i;
				Divisions.instance.currentDivision = d;
				break;
			}
		}
		MonoSingleton<MenuSystem>.instance.Push(
			(Menu m) => {
				// Runs after the push, so the division opens on top of the rebuilt stack.
				if (divisionIndex != null) {
					divisionSelect.ClickDivision(divisionIndex.Value);
				}
			},
			gameMenu,
			divisionSelect
		);
	}

	public void OnClickToggleEquip()
	{
		// The toggle happens only when CanEquipWithMessage allows it.
		if (PvPRewards.CanEquipWithMessage(achievement))
		{
			PvPRewards.ToggleEquip(achievement, pits);
		}
	}

    private void OnClickBuy()
    {
        RecvAndroidMessage.BuyProducts(purchaseId);
        
    }

    private void OnClickBuyNow()
    {
        Debug.Log("______________- buynow");
        // The object named C-GoldenBikeFrame passes one fixed id, and every other object passes
        // another.
        if (gameObject.name == "C-GoldenBikeFrame")
        {
            RecvAndroidMessage.BuyBike(12);
        }
        else
        {
            RecvAndroidMessage.BuyBike(13);
        }
    }

    private void OnPurchaseSuccessful(PurchasableItem item, PurchaseReceipt receipt, bool background)
    {
        // Every item receives every purchase event, so only the item whose purchaseId matches
        // reacts.
        if (item.Id == purchaseId)
        {
            buyButton.gameObject.SetActive(false);
            // The bought item is refreshed as not equipped.
            UpdateItem(false);
            if (nextItem != null)
            {
                nextItem.ShowPurchaseButton();
            }
        }
    }

    void OnEnable()
    {
        Purchases.instance.AddListeners(OnPurchaseSuccessful, null, null, null);
    }

    void OnDisable()
    {
        // The check for an existing instance stops OnDisable and OnDestroy from touching Purchases
        // once it is gone.
        if (Purchases.hasInstance)
        {
            Purchases.instance.RemoveListeners(OnPurchaseSuccessful, null, null, null);
        }
    }
    void OnDestroy()
    {
        if (Purchases.hasInstance)
        {
            Purchases.instance.RemoveListeners(OnPurchaseSuccessful, null, null, null);
        }
    }
    
}
