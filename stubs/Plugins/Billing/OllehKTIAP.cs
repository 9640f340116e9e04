// Stand-in for the olleh KT in-app purchase plug-in (OllehKTIAPManager, OllehKTIAPProduct).
// The store is reachable and lists the products registered for the application (Catalogue, filled by the
// host as the store's console would be), none of them purchased; every purchase completes unsuccessfully.
// Answers are raised at once, inside the call; test code may raise either event itself.
using System;
using System.Collections.Generic;
using UnityEngine;

public class OllehKTIAPProduct
{
    public string Id;
    public string Title;
    public string Description;
    public string Price;
    public bool Purchased;
}

public static class OllehKTIAPManager
{
    public static bool Verbose;
    public static bool RequestDetails;
    public static readonly List<string> Catalogue = new List<string>();

    public static event Action<bool, IEnumerable<OllehKTIAPProduct>> OnAvailableProductsReceived;
    public static event Action<bool, string> OnPurchaseCompleted;

    static OllehKTIAPManager()
    {
        EngineHost.OnReset += () =>
        {
            Verbose = RequestDetails = false;
            Catalogue.Clear();
            OnAvailableProductsReceived = null;
            OnPurchaseCompleted = null;
        };
    }

    public static void Init(string appId)
    {
        if (Verbose)
        {
            Debug.Log("[OllehKTIAP] init " + appId);
        }
    }

    public static void GetAvailableProducts()
    {
        var products = new List<OllehKTIAPProduct>();
        foreach (var id in Catalogue)
        {
            products.Add(new OllehKTIAPProduct { Id = id, Title = id, Description = id, Price = "1000" });
        }
        RaiseAvailableProductsReceived(true, products);
    }

    public static void Purchase(string id)
    {
        Debug.Log("[OllehKTIAP] purchase of " + id + " cancelled");
        RaisePurchaseCompleted(false, string.Empty);
    }

    internal static void RaiseAvailableProductsReceived(bool success, IEnumerable<OllehKTIAPProduct> products) => OnAvailableProductsReceived?.Invoke(success, products);
    internal static void RaisePurchaseCompleted(bool success, string transactionId) => OnPurchaseCompleted?.Invoke(success, transactionId);
}
