// Stand-in for Unibiller (Unibill billing plug-in, not available here): a biller that sells nothing.
// Initialise reports ready, every purchase fails, a restore gives back only what a test recorded.
// The inventory holds each item id the game asks for. TestOnly_MarkPurchased is the only way to a purchase.
using System;
using System.Collections.Generic;
using System.Linq;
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

    static readonly Dictionary<string, PurchasableItem> inventory = new Dictionary<string, PurchasableItem>();
    static readonly List<UnibillError> errors = new List<UnibillError>();

    public static UnibillError[] Errors
    {
        get { return errors.ToArray(); }
    }

    public static PurchasableItem[] AllPurchasableItems
    {
        get { return inventory.Values.ToArray(); }
    }

    public static void Initialise(IEnumerable<string> itemIds)
    {
        if (itemIds != null)
            foreach (var id in itemIds)
                GetPurchasableItemById(id);
        onBillerReady?.Invoke(UnibillState.SUCCESS);
    }

    public static PurchasableItem GetPurchasableItemById(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        PurchasableItem item;
        if (!inventory.TryGetValue(id, out item))
            inventory[id] = item = new PurchasableItem(id);
        return item;
    }

    public static void restoreTransactions()
    {
        foreach (var item in inventory.Values.Where(i => i.receipt != null).ToArray())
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
        item.receipt = "test receipt for " + id;
        onPurchaseComplete?.Invoke(item);
    }
}
