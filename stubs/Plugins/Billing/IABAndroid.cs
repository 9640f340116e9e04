// Stand-in for the Google Play in-app billing plug-in (IABAndroid, IABAndroidManager).
// Billing is supported, nothing is ever bought: every purchase comes back cancelled and a restore finds nothing.
// Answers are raised at once, inside the call. Test code may raise a purchase or a refund itself (Raise… methods).
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("Tests")]

public static class IABAndroid
{
    /// <summary>
    /// The public key is ignored here and no store is contacted.
    /// </summary>
    public static void init(string publicKey)
    {
        Debug.Log("[IABAndroid] init: billing supported");
        IABAndroidManager.RaiseBillingSupported(true);
    }

    // Nothing is ever left pending.
    public static void removePendingPurchases()
    {
    }

    public static void purchaseProduct(string productId)
    {
        Debug.Log("[IABAndroid] purchase of " + productId + " cancelled");
        // Handlers of a cancellation always get an empty payload.
        IABAndroidManager.RaisePurchaseCancelled(productId, string.Empty);
    }

    public static void restoreTransactions()
    {
        Debug.Log("[IABAndroid] restore: no transactions");
        IABAndroidManager.RaiseTransactionsRestored();
    }
}

public static class IABAndroidManager
{
    public static event Action<bool> billingSupportedEvent;
    /// <summary>
    /// No code here raises signature-verified, confirmation-failed, purchase-failed or
    /// restore-failed events.
    /// </summary>
    public static event Action<Hashtable> purchaseSignatureVerifiedEvent;
    public static event Action<string, string> purchaseSucceededEvent;
    public static event Action<string, string> purchaseRefundedEvent;
    public static event Action<string, string> confirmationFailedEvent;
    public static event Action<string, string> purchaseCancelledEvent;
    public static event Action<string, string> purchaseFailedEvent;
    public static event Action transactionsRestoredEvent;
    public static event Action<string> transactionRestoreFailedEvent;

    static IABAndroidManager()
    {
        EngineHost.OnReset += () =>
        {
            billingSupportedEvent = null;
            purchaseSignatureVerifiedEvent = null;
            purchaseSucceededEvent = null;
            purchaseRefundedEvent = null;
            confirmationFailedEvent = null;
            purchaseCancelledEvent = null;
            purchaseFailedEvent = null;
            transactionsRestoredEvent = null;
            transactionRestoreFailedEvent = null;
        };
    }

    internal static void RaiseBillingSupported(bool supported) => billingSupportedEvent?.Invoke(supported);
    internal static void RaisePurchaseSucceeded(string productId, string payload) => purchaseSucceededEvent?.Invoke(productId, payload);
    internal static void RaisePurchaseRefunded(string productId, string payload) => purchaseRefundedEvent?.Invoke(productId, payload);
    internal static void RaisePurchaseCancelled(string productId, string payload) => purchaseCancelledEvent?.Invoke(productId, payload);
    internal static void RaiseTransactionsRestored() => transactionsRestoredEvent?.Invoke();
}
