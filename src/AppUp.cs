/*
 * Connects the game's purchase flow to the AppUp store through AppUpManager and reports every
 * outcome to the PurchasesActuator passed to Init. Init maps each configured product id to a
 * product type and display name, and restores three ownership flags cached in PlayerPrefs. It then
 * parses the four-part hex Guid and starts the manager with OnInit and OnPurchase as callbacks.
 * Update calls AppUpManager.Update every frame and OnDisable finishes it. After a successful
 * connection and after every purchase result, UpdateProducts rebuilds the product list from the
 * store. Init must run first, since the other methods use _actuator and the dictionaries it sets
 * up.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Globalization;

public class AppUp : MonoBehaviour, IPurchasesEngine
{
    public string Guid;
    public bool UseDebugGuid;
    public string Locale;

    public string UnlocksId;
    public string AdsFreeId;
    public string InfiniteEnergyId;
    public string SmallEnergyPackId;
    public string MediumEnergyPackId;
    public string BigEnergyPackId;

    public string UnlocksName;
    public string AdsFreeName;
    public string InfiniteEnergyName;
    public string SmallEnergyPackName;
    public string MediumEnergyPackName;
    public string BigEnergyPackName;

    /// <summary>
    /// Keys caching, as 1 or 0, whether the unlocks, ads-free and infinite-energy products are
    /// owned, so Init can report them before the store answers.
    /// </summary>
    private const string AdsFreePref = "AppUpAdsFree";
    private const string InfiniteEnergyPref = "AppUpInfiniteEnergy";
    private const string UnlocksPref = "AppUpUnlocks";

    private string[] _items;
    private Dictionary<string, GlobalProductType> ProductTypes;
    private Dictionary<string, string> ProductNames; 

    /// <summary>
    /// Built on first access from the non-empty ids in a fixed order (unlocks, ads-free, infinite
    /// energy, then small, medium and big packs) and then cached, so later edits to the id fields
    /// are not picked up.
    /// </summary>
    private string[] Items
    {
        get
        {
            if (_items == null)
            {
                var list = new List<string>();

                if (!string.IsNullOrEmpty(UnlocksId))
                {
                    list.Add(UnlocksId);
                }

                if (!string.IsNullOrEmpty(AdsFreeId))
                {
                    list.Add(AdsFreeId);
                }

                if (!string.IsNullOrEmpty(InfiniteEnergyId))
                {
                    list.Add(InfiniteEnergyId);
                }

                if (!string.IsNullOrEmpty(SmallEnergyPackId))
                {
                    list.Add(SmallEnergyPackId);
                }

                if (!string.IsNullOrEmpty(MediumEnergyPackId))
                {
                    list.Add(MediumEnergyPackId);
                }

                if (!string.IsNullOrEmpty(BigEnergyPackId))
                {
                    list.Add(BigEnergyPackId);
                }

                _items = list.ToArray();
            }

            return _items;
        }
    }

    #region Internal classes

    public class Product : IProduct
    {
        public override GlobalProductType Type { get; set; }
        public override string Title { get; set; }
        public override string Description { get; set; }
        public override string PriceString { get; set; }
        public override string Id { get; set; }
        public override bool Purchased { get; set; }
    }

    /// <summary>
    /// Null until UpdateProducts first runs after a successful connection.
    /// </summary>
    public IEnumerable<IProduct> Products { get; private set; }

    private PurchasesActuator _actuator;

    #endregion

    #region IPurchasesEngine

    public void Init(PurchasesActuator actuator)
    {
        Debug.Log("AppUp.Init");
        ProductTypes = new Dictionary<string, GlobalProductType>();
        ProductNames = new Dictionary<string, string>();

        // Dictionary.Add throws on a repeated key, so two id fields holding the same string make
        // Init throw before the manager starts.
        if (!string.IsNullOrEmpty(AdsFreeId))
        {
            ProductTypes.Add(AdsFreeId, GlobalProductType.AdsFree);
            ProductNames.Add(AdsFreeId, AdsFreeName);
        }

        if (!string.IsNullOrEmpty(InfiniteEnergyId))
        {
            ProductTypes.Add(InfiniteEnergyId, GlobalProductType.InfiniteEnergy);
            ProductNames.Add(InfiniteEnergyId, InfiniteEnergyName);
        }

        if (!string.IsNullOrEmpty(UnlocksId))
        {
            ProductTypes.Add(UnlocksId, GlobalProductType.Unlocks);
            ProductNames.Add(UnlocksId, UnlocksName);
        }

        if (!string.IsNullOrEmpty(SmallEnergyPackId))
        {
            // Energy packs carry no ownership flag; their effect is applied in OnPurchase by
            // matching the id.
            ProductTypes.Add(SmallEnergyPackId, GlobalProductType.None);
            ProductNames.Add(SmallEnergyPackId, SmallEnergyPackName);
        }

        if (!string.IsNullOrEmpty(MediumEnergyPackId))
        {
            ProductTypes.Add(MediumEnergyPackId, GlobalProductType.None);
            ProductNames.Add(MediumEnergyPackId, MediumEnergyPackName);
        }

        if (!string.IsNullOrEmpty(BigEnergyPackId))
        {
            ProductTypes.Add(BigEnergyPackId, GlobalProductType.None);
            ProductNames.Add(BigEnergyPackId, BigEnergyPackName);
        }

        _actuator = actuator;

        // A missing key reads as 0, so a first run reports nothing owned until UpdateProducts
        // hears from the store.
        _actuator.SetAdsFreePurchased(PlayerPrefs.GetInt(AdsFreePref, 0) != 0);
        _actuator.SetInfiniteEnergyPurchased(PlayerPrefs.GetInt(InfiniteEnergyPref, 0) != 0);
        _actuator.SetUnlocksPurchased(PlayerPrefs.GetInt(UnlocksPref, 0) != 0);
        // OnInit closes this operation with the same empty id.
        _actuator.OnPurchaseOperationStarted(string.Empty);

        // Guid must be four comma-separated parts, each "0x" plus hex digits:
        // "0x12AB,0x0,0xFF,0x1" yields 0x12AB, 0, 255 and 1. A space after a comma fails the
        // prefix check. On any failure Init logs a warning and returns without starting the
        // manager.
        var args = Guid.Split(',');

        if (args.Length != 4)
        {
            Debug.LogWarning("AppUp.Init Incorrect Guid format");
            return;
        }

        var guidParts = new uint[4];

        for (var i = 0; i < 4; i++)
        {
            // TryParse with HexNumber does not accept the 0x prefix itself, hence Substring(2); a
            // part above FFFFFFFF overflows uint and fails.
            if (!(args[i].StartsWith("0x") && (uint.TryParse(args[i].Substring(2), NumberStyles.HexNumber, null, out guidParts[i]))))
            {
                Debug.LogWarning("AppUp.Init Failed to parse guid hex part " + i + " / " + args[i]);
                return;
            }
        }

        Debug.Log("AppUp.Init Starting AppUpManager");
        AppUpManager.Init(
            UseDebugGuid,
            guidParts[0],
            guidParts[1],
            guidParts[2],
            guidParts[3],
            Locale,
            Items,
            OnInit,
            OnPurchase);
    }

    void Update()
    {
        AppUpManager.Update();
    }

    void OnDisable()
    {
        AppUpManager.Finish();   
    }

    /// <summary>
    /// Ids the store does not report are dropped. The rest take their type and title from the
    /// dictionaries Init filled from the same non-empty ids, so the lookups below find every listed
    /// id.
    /// </summary>
    void UpdateProducts()
    {
        var products = new List<IProduct>();

        // read available products
        foreach (string itemId in Items)
        {
            var already = false;
            var name = string.Empty;
            var currencyPrefix = string.Empty;
            var currencyName = string.Empty;

            if (!AppUpManager.GetItemInfo(itemId, ref already, ref name, ref currencyPrefix, ref currencyName))
            {
                continue;
            }

            // PriceString joins currencyPrefix and currencyName with one space.
            var product = new Product
                {
                    Id = itemId,
                    Type = ProductTypes[itemId],
                    Title = name,
                    PriceString = string.Format("{0} {1}", currencyPrefix, currencyName),
                    Purchased = already
                };

            // The configured display name replaces the name the store returned.
            product.Title = ProductNames[itemId];

            // Buying through the product routes to Purchase with its id.
            product.OnPurchase += (p) => Purchase(p.Id);
            products.Add(product);

            // The store's answer overwrites both the cached pref and the actuator flag in either
            // direction, so a product no longer reported as owned is cleared.
            if (itemId == UnlocksId)
            {
                PlayerPrefs.SetInt(UnlocksPref, already ? 1 : 0);
                _actuator.SetUnlocksPurchased(already);
            }

            if (itemId == AdsFreeId)
            {
                PlayerPrefs.SetInt(AdsFreePref, already ? 1 : 0);
                _actuator.SetAdsFreePurchased(already);
            }

            if (itemId == InfiniteEnergyId)
            {
                PlayerPrefs.SetInt(InfiniteEnergyPref, already ? 1 : 0);
                _actuator.SetInfiniteEnergyPurchased(already);
            }
        }

        Products = products;
        _actuator.OnProductsChanged();
    }
    
    // Init callback
    void OnInit(bool success)
    {
        Debug.Log ("AppUp.OnInit result: " + success);

        // Success connects, enables billing and loads products; in both cases the operation opened
        // in Init is closed with an empty id.
        if (success)
        {
            // yes, we're connected!
            _actuator.OnConnected();
            _actuator.SetBillingSupported(true);
            UpdateProducts();
        }
        else
        {
            _actuator.SetBillingSupported(false);
        }

        _actuator.OnPurchaseOperationFinished(string.Empty);
    }

    // Purchase callback
    void OnPurchase(bool success, string id)
    {
        Debug.Log ("AppUp.OnPurchase id: " + id + ", result: " +success);

        // A successful id that matches none of the pack ids changes no balance here, but products
        // are still refreshed below.
        if (success && id == SmallEnergyPackId)
        {
            _actuator.ApplySmallEnergyPack();
        }

        if (success && id == MediumEnergyPackId)
        {
            _actuator.ApplyMediumEnergyPack();
        }

        if (success && id == BigEnergyPackId)
        {
            _actuator.ApplyBigEnergyPack();
        }

        UpdateProducts();
        _actuator.OnBalanceChanged();
        // A failed purchase closes the operation with an empty id, not with the id passed to
        // OnPurchaseOperationStarted.
        _actuator.OnPurchaseOperationFinished(success ? id : string.Empty);
    }

    #endregion

    #region IPurchasesEngine

    public void OnMarketplaceEntered()
    {
        // Empty as we have no time limit on purchase flow
    }

    /// <summary>
    /// Does not query the store; it only re-sends balance and product-change notifications for the
    /// state already held.
    /// </summary>
    public void RestorePurchases()
    {
        Debug.Log("AppUp.RestorePurchases");
        _actuator.OnBalanceChanged();
        _actuator.OnProductsChanged();
    }

    public void Purchase(string id)
    {
        Debug.Log("AppUp.Purchase id: " + id);
        // Opened here and closed by OnPurchase when AppUpManager reports the result.
        _actuator.OnPurchaseOperationStarted(id);
        AppUpManager.Purchase(id);
    }

    #endregion

}
