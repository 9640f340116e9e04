// Stand-in for the T store in-app purchase plug-in (TStoreIAPManager, TStoreIAPProduct).
// The store is reachable, nothing is ever bought: every purchase completes unsuccessfully and the
// purchase-history query (ItemWholeAuth) finds nothing. Answers are raised at once, inside the call;
// test code may raise either event itself.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TStoreIAPProduct
{
    public string Id;
    public string Name;
    public bool Purchased;
}

public static class TStoreIAPManager
{
    public static bool Verbose;
    public static bool DebugMode;
    // Error codes of the last failed request; the store itself never reports one here.
    public static int ErrorCode;
    public static int ErrorSubCode;

    public static event Action<bool, IEnumerable<TStoreIAPProduct>> OnProductsReceived;
    public static event Action<bool, string> OnPurchaseCompleted;

    static TStoreIAPManager()
    {
        EngineHost.OnReset += () =>
        {
            Verbose = DebugMode = false;
            ErrorCode = ErrorSubCode = 0;
            OnProductsReceived = null;
            OnPurchaseCompleted = null;
        };
    }

    public static void Init(string appId)
    {
        if (Verbose)
        {
            Debug.Log("[TStoreIAP] init " + appId);
        }
    }

    public static void ItemWholeAuth()
    {
        RaiseProductsReceived(true, new List<TStoreIAPProduct>());
    }

    public static void Purchase(string id)
    {
        Debug.Log("[TStoreIAP] purchase of " + id + " cancelled");
        RaisePurchaseCompleted(false, string.Empty);
    }

    internal static void RaiseProductsReceived(bool success, IEnumerable<TStoreIAPProduct> products) => OnProductsReceived?.Invoke(success, products);
    internal static void RaisePurchaseCompleted(bool success, string transactionId) => OnPurchaseCompleted?.Invoke(success, transactionId);
}
