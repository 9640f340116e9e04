/*
 * IPurchasesEngine that offers nothing. Products always returns a new empty list, and Init only
 * logs without keeping the actuator. Purchase, restore and marketplace calls do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StoreKit : MonoBehaviour, IPurchasesEngine
{
    public bool Test;

    #region IPurchasesEngine

    public IEnumerable<IProduct> Products { get { return new List<IProduct>(); } }

    public void Init(PurchasesActuator actuator)
    {
        Debug.Log("StoreKit Dummy: Initializing");
    }

    // Marketplace came on screen.
    public void OnMarketplaceEntered()
    {
    }

    public void RestorePurchases()
    {
    }

    public void Purchase(string id)
    {
    }

    #endregion

    /// <summary>
    /// Settable data holder with the same shape as the other engines' Product; nothing in this
    /// class creates one.
    /// </summary>
    public class Product : IProduct
    {
        public override GlobalProductType Type { get; set; }

        public override string Title { get; set; }
        public override string Description { get; set; }
        public override string PriceString { get; set; }
        public override string Id { get; set; }
        public override bool Purchased { get; set; }
    }
}
