// Stand-in for the Intel AppUp plug-in (AppUpManager).
// The store is reachable and knows the items the application names at Init, none of them owned;
// every purchase is answered as failed. Callbacks are called at once, inside the call.
// Test code may call either callback itself; a successful purchase it raises marks the item owned.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class AppUpManager
{
    private static readonly List<string> _items = new List<string>();
    private static readonly HashSet<string> _owned = new HashSet<string>();
    private static Action<bool> _onInit;
    private static Action<bool, string> _onPurchase;

    static AppUpManager()
    {
        EngineHost.OnReset += Finish;
    }

    public static void Init(bool debugGuid, uint guid0, uint guid1, uint guid2, uint guid3, string locale, string[] items,
        Action<bool> onInit, Action<bool, string> onPurchase)
    {
        _items.Clear();
        _items.AddRange(items);
        _onInit = onInit;
        _onPurchase = onPurchase;
        RaiseInit(true);
    }

    // Callbacks are never queued.
    public static void Update()
    {
    }

    public static void Finish()
    {
        _items.Clear();
        _owned.Clear();
        _onInit = null;
        _onPurchase = null;
    }

    // The price is not known to the stand-in: the currency strings are left as they are.
    public static bool GetItemInfo(string id, ref bool already, ref string name, ref string currencyPrefix, ref string currencyName)
    {
        if (!_items.Contains(id))
        {
            return false;
        }
        already = _owned.Contains(id);
        name = id;
        return true;
    }

    public static void Purchase(string id)
    {
        Debug.Log("[AppUp] purchase of " + id + " failed");
        RaisePurchase(false, id);
    }

    internal static void RaiseInit(bool success) => _onInit?.Invoke(success);

    internal static void RaisePurchase(bool success, string id)
    {
        if (success && _items.Contains(id))
        {
            _owned.Add(id);
        }
        _onPurchase?.Invoke(success, id);
    }
}
