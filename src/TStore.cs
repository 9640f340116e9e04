/*
 * Implements IPurchasesEngine on top of TStoreIAPManager, turning its product lists and purchase
 * results into PurchasesActuator calls. Init must run first: it builds an id-to-price table,
 * subscribes to the manager's events and reports the ownership flags stored in PlayerPrefs. The
 * product list is fetched on the first OnMarketplaceEntered and on every RestorePurchases. It
 * comes either from the inspector definitions or from the manager. Received items are wrapped in
 * Product adapters, and ads-free, infinite-energy and unlocks ownership is copied into
 * PlayerPrefs. A single purchase at a time is tracked through _purchasedItemId.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Object = UnityEngine.Object;

public class TStore : MonoBehaviour, IPurchasesEngine
{
	/// <summary>
	/// These PlayerPrefs keys are written only as 1 in this class, so a stored purchase is never
	/// cleared here.
	/// </summary>
	private const string AdsFreePref = "TStoreAdsFree";
	private const string InfiniteEnergyPref = "TStoreInfiniteEnergy";
	private const string UnlocksPref = "TStoreUnlocks";

	/// <summary>
	/// Adapts a TStoreIAPProduct to IProduct. Title and Id read from the source and ignore
	/// assignment, while Purchased reads and writes the source item's flag.
	/// </summary>
	public class Product : IProduct
	{
		private TStoreIAPProduct _source;

		public Product(TStoreIAPProduct source)
		{
			_source = source;
		}

		public override GlobalProductType Type { get; set; }
		public override string Title { get { return _source.Name; } set { } }
		public override string Description { get; set; }
		public override string PriceString { get; set; }
		public override string Id { get { return _source.Id; } set { } }

		public override bool Purchased
		{ 
			get { return _source.Purchased; } 
			set { _source.Purchased = value; } 
		}
	}

	public string AppId;
	public bool DebugMode;
	public bool Verbose = true;

	/// <summary>
	/// LocalProductsList builds the list from the inspector fields instead of querying the manager.
	/// LocalPurchasesStorage replaces each durable item's Purchased with the PlayerPrefs flag, both
	/// true and false.
	/// </summary>
	public bool LocalProductsList = true;
	public bool LocalPurchasesStorage = true;

	public string AdsFreeId;
	public string AdsFreeName;
	public string AdsFreePrice;

	public string InfiniteEnergyId;
	public string InfiniteEnergyName;
	public string InfiniteEnergyPrice;

	public string UnlocksId;
	public string UnlocksName;
	public string UnlocksPrice;

	public string SmallEnergyPackId;
	public string SmallEnergyPackName;
	public string SmallEnergyPackPrice;

	public string MediumEnergyPackId;
	public string MediumEnergyPackName;
	public string MediumEnergyPackPrice;

	public string BigEnergyPackId;
	public string BigEnergyPackName;
	public string BigEnergyPackPrice;

	/// <summary>
	/// Empty or null means no purchase is pending. Purchase sets it, and OnPurchaseCompleted reads
	/// and clears it.
	/// </summary>
	private string _purchasedItemId;
	private List<IProduct> _products;
	private PurchasesActuator _actuator;
	/// <summary>
	/// Holds only ids configured with a non-empty value. OnProductsReceived uses the indexer, so a
	/// received product whose id is not in this table throws KeyNotFoundException.
	/// </summary>
	private Dictionary<string, string> _prices;
	private bool _productsInited;
		
	/// <summary>
	/// Plain ordinal string equality, with null matching null.
	/// </summary>
	bool MatchId(string actualValue, string reference)
	{
		return actualValue == reference;
	}

	void OnPurchaseCompleted(bool success, string transactionId)
	{
		// The id is cleared before any actuator call, so Purchase can accept a new request from
		// inside those callbacks.
		var id = _purchasedItemId;
		_purchasedItemId = string.Empty;

		if (Verbose)
		{
            Debug.Log("TStore IAP: OnPurchaseCompleted / " + success + " / " + id + " / " + transactionId);
        }
		
		if (success)
		{
			// Consumable packs are applied once per successful completion whose captured id
			// matches.
			if (MatchId(id, SmallEnergyPackId))
				_actuator.ApplySmallEnergyPack();
			if (MatchId(id, MediumEnergyPackId))
				_actuator.ApplyMediumEnergyPack();
			if (MatchId(id, BigEnergyPackId))
				_actuator.ApplyBigEnergyPack();

			if (_products != null)
			{
				foreach (var product in _products)
				{
					if (MatchId(product.Id, id))
					{
						product.Purchased = true;
					}
				}

				// After marking the bought item, the three energy packs copy the infinite-energy
				// product's Purchased flag. Only the first infinite-energy product is used.
				foreach (var product in _products)
				{
					if (MatchId(product.Id, InfiniteEnergyId))
					{
						foreach (var other in _products)
						{
							if (MatchId(other.Id, SmallEnergyPackId) ||
							    MatchId(other.Id, MediumEnergyPackId) ||
							    MatchId(other.Id, BigEnergyPackId))
							{
								other.Purchased = product.Purchased;
							}
						}
						break;
					}
				}
			}
			ActuatePurchasedItems();
			_actuator.SetError(IapError.None, "TStore", TStoreIAPManager.ErrorCode, TStoreIAPManager.ErrorSubCode);
			_actuator.OnProductsChanged();
		}
		else
		{
			_actuator.SetError(IapError.PurchaseItemError, "TStore", TStoreIAPManager.ErrorCode, TStoreIAPManager.ErrorSubCode);
		}

		// Passes the bought id on success, or an empty id on failure.
		_actuator.OnPurchaseOperationFinished(success ? id : string.Empty);
	}

	/// <summary>
	/// For each durable product, stores 1 in PlayerPrefs when owned and always reports the current
	/// flag to the actuator. Does nothing before the first product list arrives.
	/// </summary>
	private void ActuatePurchasedItems()
	{
		if (_products == null)
			return;

		foreach (var item in _products)
		{
			if (MatchId(item.Id, AdsFreeId))
			{
				if (item.Purchased)
				{
					PlayerPrefs.SetInt(AdsFreePref, 1);
				}
				_actuator.SetAdsFreePurchased(item.Purchased);
			}
			if (MatchId(item.Id, InfiniteEnergyId))
			{
				if (item.Purchased)
				{
					PlayerPrefs.SetInt(InfiniteEnergyPref, 1);
				}
				_actuator.SetInfiniteEnergyPurchased(item.Purchased);
			}
			if (MatchId(item.Id, UnlocksId))
			{
				if (item.Purchased)
				{
					PlayerPrefs.SetInt(UnlocksPref, 1);
				}
				_actuator.SetUnlocksPurchased(item.Purchased);
			}
		}
	}

	/// <summary>
	/// Builds definitions for every non-empty configured id, with Purchased left unset, and feeds
	/// them through the same path as a successful manager response.
	/// </summary>
	void StubProducts()
	{
		var defs = new List<TStoreIAPProduct>();

		if (!string.IsNullOrEmpty(AdsFreeId))
		{
			defs.Add(new TStoreIAPProduct { Id = AdsFreeId, Name = AdsFreeName });
		}

		if (!string.IsNullOrEmpty(UnlocksId))
		{
			defs.Add(new TStoreIAPProduct { Id = UnlocksId, Name = UnlocksName });
		}

		if (!string.IsNullOrEmpty(InfiniteEnergyId))
		{
			defs.Add(new TStoreIAPProduct { Id = InfiniteEnergyId, Name = InfiniteEnergyName });
		}

		if (!string.IsNullOrEmpty(SmallEnergyPackId))
		{
			defs.Add(new TStoreIAPProduct { Id = SmallEnergyPackId, Name = SmallEnergyPackName });
		}

		if (!string.IsNullOrEmpty(MediumEnergyPackId))
		{
			defs.Add(new TStoreIAPProduct { Id = MediumEnergyPackId, Name = MediumEnergyPackName });
		}

		if (!string.IsNullOrEmpty(BigEnergyPackId))
		{
			defs.Add(new TStoreIAPProduct { Id = BigEnergyPackId, Name = BigEnergyPackName });
		}

		OnProductsReceived(true, defs);
	}

	void OnProductsReceived(bool success, IEnumerable<TStoreIAPProduct> products)
	{
        if (Verbose)
        {
            Debug.Log("TStore IAP: OnProductsReceived / " + success);
        }
		
		// The first list creates _products and reports OnConnected, in addition to the call in
		// Init. Later lists reuse and clear it.
		if (_products == null)
		{
			_products = new List<IProduct>();
			_actuator.OnConnected();
		}

		// Cleared even on failure, so a failed fetch leaves Products empty.
		_products.Clear();
		
		if (success)
		{
			var customProductsAdsFree = PlayerPrefs.GetInt(AdsFreePref, 0) != 0;
			var customProductsEnergyInfinite = PlayerPrefs.GetInt(InfiniteEnergyPref, 0) != 0;
			var customProductsUnlocks = PlayerPrefs.GetInt(UnlocksPref, 0) != 0;

			var infiniteEnergyPurchased = false;

			// The first pass adds only the three durable types and records the infinite-energy
			// flag. The second pass then adds the packs, so durables come first in _products. The
			// sequence must also be enumerable twice.
			foreach (var item in products)
			{
				var type = GlobalProductType.None;
				bool doReadPrefs;

				if (MatchId(item.Id, AdsFreeId))
				{
					type = GlobalProductType.AdsFree;
					doReadPrefs = true;
					if (LocalPurchasesStorage)
					{
						item.Purchased = customProductsAdsFree;
					}
				}
				else if (MatchId(item.Id, InfiniteEnergyId))
				{
					type = GlobalProductType.InfiniteEnergy;
					doReadPrefs = true;
					if (LocalPurchasesStorage)
					{
						item.Purchased = customProductsEnergyInfinite;
					}
					infiniteEnergyPurchased = item.Purchased;
				}
				else if (MatchId(item.Id, UnlocksId))
				{
					type = GlobalProductType.Unlocks;
					doReadPrefs = true;
					if (LocalPurchasesStorage)
					{
						item.Purchased = customProductsUnlocks;
					}
				}
				else doReadPrefs = false;

				if (doReadPrefs)
				{
					if (Verbose)
					{
						Debug.Log("TStore IAP: Product " + item.Id + ": " + item.Name + " / purchased = " + item.Purchased);
					}
					var newProduct = new Product(item) { Type = type };
					newProduct.OnPurchase += product => Purchase(product.Id);
					newProduct.PriceString = _prices[item.Id];
					_products.Add(newProduct);
				}
			}
					
			foreach (var item in products)
			{
				if (MatchId(item.Id, SmallEnergyPackId) ||
					MatchId(item.Id, MediumEnergyPackId) ||
					MatchId(item.Id, BigEnergyPackId))
				{
					// Energy packs are shown as purchased exactly when infinite energy is.
					item.Purchased = infiniteEnergyPurchased;
				}
				else continue;
				
				if (Verbose)
				{
					Debug.Log("TStore IAP: Product " + item.Id + ": " + item.Name + " / purchased = " + item.Purchased);
				}
				var newProduct = new Product(item) { Type = GlobalProductType.None };
				newProduct.OnPurchase += product => Purchase(product.Id);
				newProduct.PriceString = _prices[item.Id];
				_products.Add(newProduct);
			}

			ActuatePurchasedItems();
			_actuator.SetError(IapError.None, "TStore", TStoreIAPManager.ErrorCode, TStoreIAPManager.ErrorSubCode);
		}
		else
		{
			_actuator.SetError(IapError.GetProductsError, "TStore", TStoreIAPManager.ErrorCode, TStoreIAPManager.ErrorSubCode);
		}

		// Both outcomes end with a change notification and an empty-id finish.
		_actuator.OnProductsChanged();
		_actuator.OnPurchaseOperationFinished(string.Empty);
	}

	public IEnumerable<IProduct> Products { get { return _products; } }
	
	/// <summary>
	/// Sets _actuator, which every other member uses. Dictionary.Add throws ArgumentException if
	/// two configured ids are equal.
	/// </summary>
	public void Init(PurchasesActuator actuator)
	{
        if (Verbose)
        {
            Debug.Log("TStore IAP: Initializing");
        }
		_prices = new Dictionary<string, string>();
		if (!string.IsNullOrEmpty(AdsFreeId)) _prices.Add(AdsFreeId, AdsFreePrice);
		if (!string.IsNullOrEmpty(UnlocksId)) _prices.Add(UnlocksId, UnlocksPrice);
		if (!string.IsNullOrEmpty(InfiniteEnergyId)) _prices.Add(InfiniteEnergyId, InfiniteEnergyPrice);
		if (!string.IsNullOrEmpty(SmallEnergyPackId)) _prices.Add(SmallEnergyPackId, SmallEnergyPackPrice);
		if (!string.IsNullOrEmpty(MediumEnergyPackId)) _prices.Add(MediumEnergyPackId, MediumEnergyPackPrice);
		if (!string.IsNullOrEmpty(BigEnergyPackId)) _prices.Add(BigEnergyPackId, BigEnergyPackPrice);

		_actuator = actuator;

		TStoreIAPManager.Verbose = Verbose;
		TStoreIAPManager.OnProductsReceived += OnProductsReceived;
		TStoreIAPManager.OnPurchaseCompleted += OnPurchaseCompleted;

		_actuator.SetBillingSupported(true);

		var customProductsAdsFree = PlayerPrefs.GetInt(AdsFreePref, 0) != 0;
		var customProductsEnergyInfinite = PlayerPrefs.GetInt(InfiniteEnergyPref, 0) != 0;
		var customProductsUnlocks = PlayerPrefs.GetInt(UnlocksPref, 0) != 0;
			
		if (Verbose)
		{
			Debug.Log("TStore IAP: adsFreeLookup = " + customProductsAdsFree + ", " +
				"infiniteEnergyLookup = " + customProductsEnergyInfinite + ", " +
				"unlocksLookup = " + customProductsUnlocks);
		}

		// DebugMode and Verbose are set on the manager before its Init.
		TStoreIAPManager.DebugMode = DebugMode;
		TStoreIAPManager.Init(AppId);
				
		// Ownership is reported from PlayerPrefs alone, before any product list exists.
		_actuator.OnConnected();
		_actuator.SetAdsFreePurchased(customProductsAdsFree);
		_actuator.SetInfiniteEnergyPurchased(customProductsEnergyInfinite);
		_actuator.SetUnlocksPurchased(customProductsUnlocks);
		_actuator.OnProductsChanged();
		_actuator.OnPurchaseOperationFinished(string.Empty);
	}

	public void OnMarketplaceEntered()
	{
		_actuator.SetError(IapError.None, "TStore", TStoreIAPManager.ErrorCode, TStoreIAPManager.ErrorSubCode);
		// Only the first entry fetches products. Later entries just clear the error.
		if (!_productsInited)
		{
			_productsInited = true;
			_actuator.OnPurchaseOperationStarted(string.Empty);
			if (LocalProductsList)
			{
				StubProducts();
			}
			else
			{
				TStoreIAPManager.ItemWholeAuth();
			}
		}
	}

	/// <summary>
	/// Unlike OnMarketplaceEntered, this refetches on every call, regardless of _productsInited.
	/// </summary>
	public void RestorePurchases()
	{
        if (Verbose)
        {
            Debug.Log("TStore IAP: Starting to restore purchases");
        }
		_actuator.SetError(IapError.None, "TStore", TStoreIAPManager.ErrorCode, TStoreIAPManager.ErrorSubCode);
		_actuator.OnPurchaseOperationStarted(string.Empty);
		if (LocalProductsList)
		{
			StubProducts();
		}
		else
		{
			TStoreIAPManager.ItemWholeAuth();
		}
	}

	public void Purchase(string id)
	{
		// Rejects a second purchase while one is pending. The warning is logged even with Verbose
		// off.
		if (!string.IsNullOrEmpty(_purchasedItemId))
		{
            Debug.LogWarning("TStore IAP: Can't start new purchase while previous one is not complete");
		    return;
		}
		_purchasedItemId = id;
        if (Verbose)
        {
            Debug.Log("TStore IAP: Starting to purchase " + id);
        }
		_actuator.SetError(IapError.None, "TStore", TStoreIAPManager.ErrorCode, TStoreIAPManager.ErrorSubCode);
		_actuator.OnPurchaseOperationStarted(id);
		TStoreIAPManager.Purchase(id);
	}
}
