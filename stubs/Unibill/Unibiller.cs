// Stand-in for Unibiller (Unibill billing plug-in, not available here): a biller that sells nothing.
// Initialise reports ready, every purchase fails, a restore gives back only the kept items a test recorded:
// as a store restores no consumable, it leaves out the game's rockets, time extenders, premium rounds and XP boosts.
// The inventory is the JSON list of item ids the game ships as Resources/unibillInventory.json; other ids are unknown (null).
// TestOnly_MarkPurchased is the only way to a purchase.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Unibill;
using Unibill.Impl;
using UnityEngine;

public static class Unibiller
{
    public static event Action<UnibillState> onBillerReady;
    public static event Action<PurchasableItem> onPurchaseComplete;
    public static event Action<PurchasableItem> onPurchaseDeferred;
    public static event Action<PurchasableItem> onPurchaseCancelled;
    public static event Action<PurchasableItem> onPurchaseFailed;
    public static event Action<bool> onTransactionsRestored;

    public static Biller biller { get; } = new Biller();

    static readonly Dictionary<string, PurchasableItem> inventory = LoadInventory();
    static readonly List<UnibillError> errors = new List<UnibillError>();
    static readonly string[] consumables = { ".rockets.", ".pvp.timeextenders.", ".premium.", ".pvp.xpboost." };

    public static UnibillError[] Errors
    {
        get { return errors.ToArray(); }
    }

    public static PurchasableItem[] AllPurchasableItems
    {
        get { return inventory.Values.ToArray(); }
    }

    static Dictionary<string, PurchasableItem> LoadInventory()
    {
        var items = new Dictionary<string, PurchasableItem>();
        TextAsset config = Resources.Load<TextAsset>("unibillInventory");
        if (config == null)
            Debug.LogError("Unibill: no inventory file Resources/unibillInventory.json.");
        else
            foreach (var id in JsonSerializer.Deserialize<string[]>(config.text))
                items[id] = new PurchasableItem(id);
        return items;
    }

    // Items defined at run time join the shipped inventory.
    public static void Initialise(IEnumerable<string> itemIds)
    {
        if (itemIds != null)
            foreach (var id in itemIds.Where(id => !string.IsNullOrEmpty(id) && !inventory.ContainsKey(id)))
                inventory[id] = new PurchasableItem(id);
        onBillerReady?.Invoke(UnibillState.SUCCESS);
    }

    public static PurchasableItem GetPurchasableItemById(string id)
    {
        PurchasableItem item;
        return id != null && inventory.TryGetValue(id, out item) ? item : null;
    }

    public static void restoreTransactions()
    {
        foreach (var item in inventory.Values.Where(i => i.receipt != null && !consumables.Any(i.Id.Contains)).ToArray())
            onPurchaseComplete?.Invoke(item);
        onTransactionsRestored?.Invoke(true);
    }

    internal static void PurchaseFailed(string id)
    {
        var item = GetPurchasableItemById(id);
        if (item == null)
        {
            Debug.LogError("Unibill: no item with id '" + id + "'.");
            return;
        }
        if (!errors.Contains(UnibillError.STORE_NOT_AVAILABLE))
            errors.Add(UnibillError.STORE_NOT_AVAILABLE);
        onPurchaseFailed?.Invoke(item);
    }

    // For tests only: the store reports the item as bought, as after a paid purchase.
    public static void TestOnly_MarkPurchased(string id)
    {
        var item = GetPurchasableItemById(id);
        if (item == null)
            throw new ArgumentException("'" + id + "' is not in the Unibill inventory.");
        item.receipt = "test receipt for " + id;
        onPurchaseComplete?.Invoke(item);
    }
}
