/*
 * Implements IPurchasesEngine over the IABAndroid calls and IABAndroidManager events, keeping
 * ownership in the in-memory _purchased set. Awake builds fixed tables of six product ids with
 * localization keys, display prices and types. The Products getter builds fresh Product objects
 * from these tables on every read. Init subscribes the handlers and calls IABAndroid.init.
 * Purchase and RestorePurchases start operations whose outcomes arrive in the handlers, which
 * update _purchased through ApplyTransaction or RevertTransaction and then notify the actuator.
 * Owning infinite energy also marks the three energy packs as purchased.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlayStore : MonoBehaviour, IPurchasesEngine
{
    public bool Test;

    private PurchasesActuator _actuator;

    private string[] ProductIds;

    private Dictionary<string, string> ProductTitleKeys;
    private Dictionary<string, string> ProductPrices;
    private Dictionary<string, GlobalProductType> ProductTypes;
    private Dictionary<string, string> ProductDescriptionKeys;

    private void Awake()
    {
        // The tables copy the id fields as they are when Awake runs, so later changes to those
        // fields are not seen. The ids must be distinct, since Dictionary.Add throws on a
        // duplicate key.
        ProductIds = new string[6];
        ProductIds[0] = StereoRideAdsFree;
        ProductIds[1] = StereoRideUnlocks;
        ProductIds[2] = StereoRideSmallEnergyPack;
        ProductIds[3] = StereoRideMediumEnergyPack;
        ProductIds[4] = StereoRideBigEnergyPack;
        ProductIds[5] = StereoRideInfiniteEnergy;

        ProductTitleKeys = new Dictionary<string, string>();
        ProductTitleKeys.Add(StereoRideAdsFree, "IAP_StereoRideAdsFree_Title");
        ProductTitleKeys.Add(StereoRideInfiniteEnergy, "IAP_StereoRideInfiniteEnergy_Title");
        ProductTitleKeys.Add(StereoRideUnlocks, "IAP_StereoRideUnlocks_Title");
        ProductTitleKeys.Add(StereoRideSmallEnergyPack, "IAP_StereoRideSmallEnergyPack_Title");
        ProductTitleKeys.Add(StereoRideMediumEnergyPack, "IAP_StereoRideMediumEnergyPack_Title");
        ProductTitleKeys.Add(StereoRideBigEnergyPack, "IAP_StereoRideBigEnergyPack_Title");

        ProductPrices = new Dictionary<string, string>();
        // Fixed display strings used as PriceString; nothing here reads prices from the store.
        ProductPrices.Add(StereoRideAdsFree, "1.99$");
        ProductPrices.Add(StereoRideInfiniteEnergy, "9.99$");
        ProductPrices.Add(StereoRideUnlocks, "0.99$");
        ProductPrices.Add(StereoRideSmallEnergyPack, "0.99$");
        ProductPrices.Add(StereoRideMediumEnergyPack, "1.99$");
        ProductPrices.Add(StereoRideBigEnergyPack, "3.99$");

        ProductTypes = new Dictionary<string, GlobalProductType>();
        ProductTypes.Add(StereoRideAdsFree, GlobalProductType.AdsFree);
        ProductTypes.Add(StereoRideInfiniteEnergy, GlobalProductType.InfiniteEnergy);
        ProductTypes.Add(StereoRideUnlocks, GlobalProductType.Unlocks);
        // Energy packs are consumables, so they get type None.
        ProductTypes.Add(StereoRideSmallEnergyPack, GlobalProductType.None);
        ProductTypes.Add(StereoRideMediumEnergyPack, GlobalProductType.None);
        ProductTypes.Add(StereoRideBigEnergyPack, GlobalProductType.None);

        ProductDescriptionKeys = new Dictionary<string, string>();
        ProductDescriptionKeys.Add(StereoRideAdsFree, "IAP_StereoRideAdsFree_Description");
        ProductDescriptionKeys.Add(StereoRideInfiniteEnergy, "IAP_StereoRideInfiniteEnergy_Description");
        ProductDescriptionKeys.Add(StereoRideUnlocks, "IAP_StereoRideUnlocks_Description");
        ProductDescriptionKeys.Add(StereoRideSmallEnergyPack, "IAP_StereoRideSmallEnergyPack_Description");
        ProductDescriptionKeys.Add(StereoRideMediumEnergyPack, "IAP_StereoRideMediumEnergyPack_Description");
        ProductDescriptionKeys.Add(StereoRideBigEnergyPack, "IAP_StereoRideBigEnergyPack_Description");
    }

    #region IPurchasesEngine

    /// <summary>
    /// Passed to IABAndroid.init.
    /// </summary>
    public string PublicKey = "YOUR_GOOGLE_PLAY_PUBLIC_KEY";

    /// <summary>
    /// When false, Products leaves out the ads-free item.
    /// </summary>
    public bool AdsEnabled = true;

    public string StereoRideAdsFree = "stereo_ride.ads_free";
    public string StereoRideInfiniteEnergy = "stereo_ride.infinite_energy";
    public string StereoRideUnlocks = "stereo_ride.unlocks";
    public string StereoRideSmallEnergyPack = "stereo_ride.small_energy_pack";
    public string StereoRideMediumEnergyPack = "stereo_ride.medium_energy_pack";
    public string StereoRideBigEnergyPack = "stereo_ride.big_energy_pack";

    /// <summary>
    /// Ids owned during this session, filled by ApplyTransaction and emptied by RevertTransaction.
    /// This class never saves the set.
    /// </summary>
    private HashSet<string> _purchased = new HashSet<string>();

	/// <summary>
	/// Returns a new list of new Product objects on every read, so edits to a returned product are
	/// lost. Title, description and price lookups throw KeyNotFoundException for an id missing from
	/// their tables, while Type falls back to None.
	/// </summary>
	public IEnumerable<IProduct> Products
	{
		get
		{
			Debug.Log("[PlayStore]PlayStore: Generating products list");

			List<IProduct> products = new List<IProduct>();
			foreach (string productId in ProductIds)
			{
				// Filter AdsFree purchase on games w/o ads
				if (!AdsEnabled)
				{
					if (productId == StereoRideAdsFree)
					{
						continue;
					}
				}

				Product newProduct = new Product
				{
					Id = productId,
					Type = ProductTypes.ContainsKey(productId) ? ProductTypes[productId] : GlobalProductType.None,
					Title = Localization.instance.Get(ProductTitleKeys[productId]),
					Description = Localization.instance.Get(ProductDescriptionKeys[productId]),
					PriceString = ProductPrices[productId],
					Purchased = _purchased.Contains(productId)
				};
                
                // Each product routes its OnPurchase event back to this engine's Purchase.
                newProduct.OnPurchase += delegate(IProduct product)
                {
                    Purchase(product.Id);
                };

				Debug.Log("[PlayStore]         " + newProduct.Id + ": " + newProduct.Title + " (" + newProduct.Description + ")  = " + newProduct.PriceString + ", purchased = " + newProduct.Purchased);
				products.Add(newProduct);
			}
			return products;
		}
	}

	/// <summary>
	/// Handlers are attached before IABAndroid.init, so a billing-support event raised during init
	/// has a receiver. The operation started here is finished by OnBillingSupport.
	/// </summary>
	public void Init(PurchasesActuator actuator)
	{
		Debug.Log("[PlayStore]PlayStore: Initializing");

		_actuator = actuator;

		IABAndroidManager.billingSupportedEvent += OnBillingSupport;
        IABAndroidManager.purchaseSignatureVerifiedEvent += OnPurchaseSignatureVerified;
		IABAndroidManager.purchaseSucceededEvent += OnPurchaseSucceeded;
		IABAndroidManager.purchaseRefundedEvent += OnPurchaseRefunded;
		// Confirmation failure, cancellation and failure all share OnPurchaseFailed.
		IABAndroidManager.confirmationFailedEvent += OnPurchaseFailed;
		IABAndroidManager.purchaseCancelledEvent += OnPurchaseFailed;
		IABAndroidManager.purchaseFailedEvent += OnPurchaseFailed;
        // Restore results are adapted to OnPurchasesRestored, with an empty message on success.
        IABAndroidManager.transactionsRestoredEvent += delegate { OnPurchasesRestored(true, string.Empty); };
        IABAndroidManager.transactionRestoreFailedEvent += delegate (string error) { OnPurchasesRestored(false, error); };

		_actuator.OnPurchaseOperationStarted(string.Empty);
		IABAndroid.init(PublicKey);

	}

	/// <summary>
	/// Closes the operation started in Init, whether or not billing is supported.
	/// </summary>
	private void OnBillingSupport(bool billingSupported)
	{
		Debug.Log("[PlayStore]PlayStore: Billing support = " + billingSupported);

		_actuator.SetBillingSupported(billingSupported);
		_actuator.OnProductsChanged();
		_actuator.OnPurchaseOperationFinished(string.Empty);
		_actuator.OnConnected(); // This signal is not needed by SetBillingSupported(), but the sd.iap rely on it
	}

    /// <summary>
    /// Only logs the payload. It throws if either key is absent, because ToString is called on the
    /// Hashtable lookup result.
    /// </summary>
    private void OnPurchaseSignatureVerified(Hashtable payload)
    {
        var signedData = payload["signedData"].ToString();
        var signature = payload["signature"].ToString();

        Debug.Log("purchaseSignatureVerifiedEvent. signedData: " + signedData + ", signature: " + signature);
    }

	public void RestorePurchases()
	{
        Debug.Log("[PlayStore]PlayStore: Restoring purchases");

		// Pending purchases are removed before each restore, and before each purchase as well.
		_actuator.OnPurchaseOperationStarted(string.Empty);

		IABAndroid.removePendingPurchases();
		IABAndroid.restoreTransactions();
	}

	// Marketplace came on screen.
	public void OnMarketplaceEntered()
	{
	}

	/// <summary>
	/// Only notifies the actuator; _purchased changes only in the purchase-succeeded and refund
	/// handlers.
	/// </summary>
	private void OnPurchasesRestored(bool success, string message)
	{
        Debug.Log("[PlayStore]PlayStore: Purchases restored (success = " + success + (message == string.Empty ? string.Empty : ", message = ") + message);
		_actuator.OnProductsChanged();
		_actuator.OnPurchaseOperationFinished(string.Empty);
	}

	public void Purchase(string id)
	{
		Debug.Log("[PlayStore]PlayStore: Purchasing " + id);

		_actuator.OnPurchaseOperationStarted(id);

		IABAndroid.removePendingPurchases();
		IABAndroid.purchaseProduct(id);
	}

	/// <summary>
	/// Applies the item with consumables enabled, so an energy pack is granted, then finishes with
	/// the product id.
	/// </summary>
	private void OnPurchaseSucceeded(string productId, string developerPayload)
	{
		Debug.Log("[PlayStore]PlayStore: Purchase succeeded " + productId);
		ApplyTransaction(productId, true);
		_actuator.OnProductsChanged();
		_actuator.OnPurchaseOperationFinished(productId);
	}

	/// <summary>
	/// A refunded non-consumable loses ownership. A refunded pack changes nothing in
	/// RevertTransaction, but listeners are still notified.
	/// </summary>
	private void OnPurchaseRefunded(string productId, string developerPayload)
	{
		Debug.Log("[PlayStore]PlayStore: Purchase refunded " + productId);
		RevertTransaction(productId);
		_actuator.OnProductsChanged();
		_actuator.OnPurchaseOperationFinished(string.Empty);
	}

	/// <summary>
	/// Ownership is unchanged, and the operation finishes with an empty id.
	/// </summary>
	private void OnPurchaseFailed(string productId, string developerPayload)
	{
		Debug.Log("[PlayStore]PlayStore: Purchase failed/cancelled " + productId);
		_actuator.OnProductsChanged();
		_actuator.OnPurchaseOperationFinished(string.Empty);
	}

	/// <summary>
	/// Marks a non-consumable as owned and tells the actuator. Infinite energy also adds the three
	/// packs to _purchased, so Products shows them as purchased. A pack is granted only when
	/// affectConsumables is true; the caller shown, OnPurchaseSucceeded, passes true. Unknown ids
	/// do nothing.
	/// </summary>
	private void ApplyTransaction(string purchaseId, bool affectConsumables)
	{
		if (purchaseId == StereoRideAdsFree)
		{
			if (!_purchased.Contains(StereoRideAdsFree))
			{
				_purchased.Add(StereoRideAdsFree);
			}

			_actuator.SetAdsFreePurchased(true);
		}
		else if (purchaseId == StereoRideInfiniteEnergy)
		{
			if (!_purchased.Contains(StereoRideInfiniteEnergy))
			{
				_purchased.Add(StereoRideInfiniteEnergy);
			}
			if (!_purchased.Contains(StereoRideSmallEnergyPack))
			{
				_purchased.Add(StereoRideSmallEnergyPack);
			}
			if (!_purchased.Contains(StereoRideMediumEnergyPack))
			{
				_purchased.Add(StereoRideMediumEnergyPack);
			}
			if (!_purchased.Contains(StereoRideBigEnergyPack))
			{
				_purchased.Add(StereoRideBigEnergyPack);
			}

			_actuator.SetInfiniteEnergyPurchased(true);
		}
		else if (purchaseId == StereoRideUnlocks)
		{
			if (!_purchased.Contains(StereoRideUnlocks))
			{
				_purchased.Add(StereoRideUnlocks);
			}

			_actuator.SetUnlocksPurchased(true);
		}

		// Consumables
		else if (purchaseId == StereoRideSmallEnergyPack)
		{
            if (affectConsumables)
            {
                _actuator.ApplySmallEnergyPack();
            }
		}
		else if (purchaseId == StereoRideMediumEnergyPack)
		{
            if (affectConsumables)
            {
                _actuator.ApplyMediumEnergyPack();
            }
		}
		else if (purchaseId == StereoRideBigEnergyPack)
		{
            if (affectConsumables)
            {
                _actuator.ApplyBigEnergyPack();
            }
		}
	}

	/// <summary>
	/// Reverses ApplyTransaction for owned items. Revoking infinite energy also clears the three
	/// pack flags that it set.
	/// </summary>
	private void RevertTransaction(string purchaseId)
	{
		if (purchaseId == StereoRideAdsFree)
		{
			if (_purchased.Contains(StereoRideAdsFree))
			{
				_purchased.Remove(StereoRideAdsFree);
			}

			_actuator.SetAdsFreePurchased(false);
		}
		else if (purchaseId == StereoRideInfiniteEnergy)
		{
			if (_purchased.Contains(StereoRideInfiniteEnergy))
			{
				_purchased.Remove(StereoRideInfiniteEnergy);
			}
			if (_purchased.Contains(StereoRideSmallEnergyPack))
			{
				_purchased.Remove(StereoRideSmallEnergyPack);
			}
			if (_purchased.Contains(StereoRideMediumEnergyPack))
			{
				_purchased.Remove(StereoRideMediumEnergyPack);
			}
			if (_purchased.Contains(StereoRideBigEnergyPack))
			{
				_purchased.Remove(StereoRideBigEnergyPack);
			}

			_actuator.SetInfiniteEnergyPurchased(false);
		}
		else if (purchaseId == StereoRideUnlocks)
		{
			if (_purchased.Contains(StereoRideUnlocks))
			{
				_purchased.Remove(StereoRideUnlocks);
			}

			_actuator.SetUnlocksPurchased(false);
		}

		// Consumables
		// NB: Consumables are not reverted from the purchased list since they can't
		// be purchased twice - only instantly usable at the moment of purchase
	}

	#endregion

	/// <summary>
	/// Plain settable holder whose values are filled by the Products getter.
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
