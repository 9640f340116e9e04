/*
 * Implements IPurchasesEngine on top of the static OllehKTIAPManager, turning its product-list and
 * purchase-completion callbacks into calls on a PurchasesActuator. Init subscribes the two
 * handlers, publishes purchased flags cached in PlayerPrefs and starts the manager.
 * OnMarketplaceEntered or RestorePurchases then requests the product list, and OnProductsReceived
 * rebuilds _products by wrapping each source product in the nested Product class. Purchase records
 * the pending id in _purchasedItemId, which OnPurchaseCompleted reads and clears before granting
 * consumables and updating purchased flags. Ownership of non-consumables is persisted through
 * three PlayerPrefs keys, which this class writes only as 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OllehKT : MonoBehaviour, IPurchasesEngine
{
    /// <summary>
    /// PlayerPrefs keys that are set to 1 once the matching non-consumable is seen as owned, and
    /// read with a default of 0 in Init and OnProductsReceived.
    /// </summary>
    private const string AdsFreePref = "OllehKtAdsFree";
    private const string InfiniteEnergyPref = "OllehKtInfiniteEnergy";
    private const string UnlocksPref = "OllehKtUnlocks";

    /// <summary>
    /// Passed to OllehKTIAPManager.Init and also removed as a leading prefix from both ids in
    /// MatchId.
    /// </summary>
    public string AppId;
    public bool Verbose;
    public bool RequestDetails;

    /// <summary>
    /// Configured ids are always compared through MatchId, never by plain equality. The first three
    /// are tracked as owned items; the three packs are granted on each purchase.
    /// </summary>
    public string AdsFreeId;
    public string InfiniteEnergyId;
    public string UnlocksId;
    public string SmallEnergyPackId;
    public string MediumEnergyPackId;
    public string BigEnergyPackId;

    /// <summary>
    /// Id of the purchase in flight. While it is non-empty, Purchase refuses to start another. An
    /// empty id passed to Purchase therefore does not block later calls.
    /// </summary>
    private string _purchasedItemId;
    /// <summary>
    /// Stays null until the first OnProductsReceived, so Products can return null.
    /// ActuatePurchasedItems and the product loops in OnPurchaseCompleted skip their work while it
    /// is null.
    /// </summary>
    private List<IProduct> _products = null;
    private PurchasesActuator _actuator;
    /// <summary>
    /// Makes OnMarketplaceEntered fetch products only once; RestorePurchases fetches regardless of
    /// this flag.
    /// </summary>
    private bool _productsInited;

    /// <summary>
    /// Strips a leading AppId from each id, then compares the remainders as ints if both parse,
    /// otherwise as strings. For example, with AppId "app." the ids "app.007" and "7" both reduce
    /// to 7 and match, while "app.a7" and "7" do not. Both arguments and AppId must be non-null,
    /// since StartsWith is called with them.
    /// </summary>
    private bool MatchId(string actualValue, string reference)
    {
        // OllehKT sometimes adds package prefix before product id, so we need to cut it
        string actual = actualValue;
        if (actual.StartsWith(AppId))
            actual = actual.Substring(AppId.Length);
        string reference_ = reference;
        if (reference_.StartsWith(AppId))
            reference_ = reference_.Substring(AppId.Length);

        // Sometimes product id contains "product_" prefix, sometimes not. Compare int values, if possible, instead.
        int actualId = 0;
        int referenceId = 0;
        if (int.TryParse(actual, out actualId) && int.TryParse(reference_, out referenceId))
        {
            return actualId == referenceId;
        }
        else
        {
            return actual == reference_;
        }
    }

    /// <summary>
    /// Handles the manager's completion for the id stored by Purchase. Copying and clearing
    /// _purchasedItemId first unblocks Purchase however the rest of this handler turns out.
    /// </summary>
    private void OnPurchaseCompleted(bool success, string transactionId)
    {
        string purchase = _purchasedItemId;
        _purchasedItemId = string.Empty;

        if (Verbose)
            Debug.Log("OllehKT IAP: OnPurchaseCompleted / " + success + " / " + purchase + " / " + transactionId);

        if (success)
        {
            // Packs are granted from the pending id alone, without _products, so they work before
            // any product list has arrived. The checks are separate ifs, so an id matching several
            // pack ids grants each of them.
            if (MatchId(purchase, SmallEnergyPackId)) _actuator.ApplySmallEnergyPack();
            if (MatchId(purchase, MediumEnergyPackId)) _actuator.ApplyMediumEnergyPack();
            if (MatchId(purchase, BigEnergyPackId)) _actuator.ApplyBigEnergyPack();

            // The following loops aren't mutually exclusive, but partially overlap:
            // no Unlocks items (that matters the most) overlap with any other items
            if (_products != null)
            {
                // Update product state for items purchased with OllehKT app
                foreach (IProduct product in _products)
                {
                    // Product.Purchased writes through to the wrapped OllehKTIAPProduct, so the
                    // flag is kept until the list is rebuilt.
                    if (MatchId(product.Id, purchase))
                        product.Purchased = true;
                }

                // Check whether infinite energy purchased and update product state for all energy packages
                foreach (IProduct product in _products)
                {
                    // If infinite energy is owned, possibly just marked above, all three pack
                    // wrappers are flagged as purchased. The break stops the scan at the first
                    // infinite-energy match.
                    if (MatchId(product.Id, InfiniteEnergyId) && product.Purchased)
                    {
                        foreach (IProduct smallPack in _products)
                        {
                            if (MatchId(smallPack.Id, SmallEnergyPackId) || MatchId(smallPack.Id, MediumEnergyPackId) || MatchId(smallPack.Id, BigEnergyPackId))
                                smallPack.Purchased = true;
                        }
                        break;
                    }
                }
            }

            // NB: The above loop might purchase InfiniteEnergy which also purchases
            // all other consumables actually. So we need to apply purchase after all changes are done.
            ActuatePurchasedItems();

            // Success is reported only after flags and PlayerPrefs are updated, so listeners of
            // OnProductsChanged read the final state.
            _actuator.SetError(IapError.None, "OllehKT", 0, 0);

            _actuator.OnProductsChanged();
        }
        else
        {
            _actuator.SetError(IapError.PurchaseItemError, "OllehKT", 0, 0);
        }

        // The bought id is passed only on success; a failure finishes with an empty id.
        _actuator.OnPurchaseOperationFinished(success ? purchase : string.Empty);
    }

    /// <summary>
    /// Pushes each tracked non-consumable's state to the actuator and writes 1 to its key when
    /// owned. An unowned item calls the setter with false but leaves a stored 1 in place. An item
    /// matching several ids updates each of them.
    /// </summary>
    private void ActuatePurchasedItems()
    {
        if (_products == null)
            return;

        foreach (IProduct item in _products)
        {
            if (MatchId(item.Id, AdsFreeId))
            {
                if (item.Purchased) PlayerPrefs.SetInt(AdsFreePref, 1);
                _actuator.SetAdsFreePurchased(item.Purchased);
            }
            if (MatchId(item.Id, InfiniteEnergyId))
            {
                if (item.Purchased) PlayerPrefs.SetInt(InfiniteEnergyPref, 1);
                _actuator.SetInfiniteEnergyPurchased(item.Purchased);
            }
            if (MatchId(item.Id, UnlocksId))
            {
                if (item.Purchased) PlayerPrefs.SetInt(UnlocksPref, 1);
                _actuator.SetUnlocksPurchased(item.Purchased);
            }
        }
    }

    /// <summary>
    /// Rebuilds _products from the manager's list. The first call creates the list and signals
    /// OnConnected. Later calls clear it first, so a failed fetch leaves Products empty.
    /// </summary>
    private void OnProductsReceived(bool success, IEnumerable<OllehKTIAPProduct> products)
    {
        if (Verbose)
            Debug.Log("OllehKT IAP: OnProductsReceived / " + success);

        if (_products == null)
        {
            _products = new List<IProduct>();
            _actuator.OnConnected();
        }
        _products.Clear();

        if (success)
        {
            // OllehKT currently doesn't have an API to restore purchases
            // so do it locally
            bool adsFreeLookup = PlayerPrefs.GetInt(AdsFreePref, 0) != 0;
            bool infiniteEnergyLookup = PlayerPrefs.GetInt(InfiniteEnergyPref, 0) != 0;
            bool unlocksLookup = PlayerPrefs.GetInt(UnlocksPref, 0) != 0;

            // For tracked ids, the source's Purchased flag is overwritten by the PlayerPrefs
            // lookups. Other ids keep the flag the manager reported.
            foreach (OllehKTIAPProduct product in products)
            {
                if (Verbose)
                    Debug.Log("OllehKT IAP: Product " + product.Id + ": " + product.Title + " / purchased = " + product.Purchased);

                // Type stays None for packs and unknown ids. If one id matches several configured
                // ids, the later check wins: Unlocks over InfiniteEnergy over AdsFree.
                GlobalProductType type = GlobalProductType.None;
                if (MatchId(product.Id, AdsFreeId))
                {
                    type = GlobalProductType.AdsFree;
                    product.Purchased = adsFreeLookup;
                }
                // NB: Don't switch to "else if" here: AdsFreeId might be equal to one of the below, which would result in bad type
                if (MatchId(product.Id, InfiniteEnergyId))
                {
                    type = GlobalProductType.InfiniteEnergy;
                    product.Purchased = infiniteEnergyLookup;
                }
                if (MatchId(product.Id, UnlocksId))
                {
                    type = GlobalProductType.Unlocks;
                    product.Purchased = unlocksLookup;
                }

                if (MatchId(product.Id, SmallEnergyPackId) || MatchId(product.Id, MediumEnergyPackId) || MatchId(product.Id, BigEnergyPackId))
                {
                    // OllehKT doesn't support consumable products
                    // Since we don't care about the purchased state of any consumables,
                    // set purchased based on the InfinityEnergy state
                    product.Purchased = infiniteEnergyLookup;
                }

                // The wrapper routes its OnPurchase event back to this engine's Purchase, using
                // the wrapper's Id.
                Product newProduct = new Product(product) { Type = type };
                newProduct.OnPurchase += delegate(IProduct item) { Purchase(item.Id); };
                _products.Add(newProduct);
            }

            // Publishes the restored flags to the actuator; the PlayerPrefs writes only repeat
            // values that were already read.
            ActuatePurchasedItems();

            _actuator.SetError(IapError.None, "OllehKT", 0, 0);
        }
        else
        {
            _actuator.SetError(IapError.GetProductsError, "OllehKT", 0, 0);
        }

        // Runs for both outcomes and closes the operation started by OnMarketplaceEntered or
        // RestorePurchases.
        _actuator.OnProductsChanged();
        _actuator.OnPurchaseOperationFinished(string.Empty);
    }

    #region IPurchasesEngine

    public IEnumerable<IProduct> Products { get { return _products; } }

    /// <summary>
    /// Must run before any other engine member, since they all use _actuator. Billing support and
    /// the connection are reported without waiting for the manager. The cached flags take effect
    /// before any product list exists.
    /// </summary>
    public void Init(PurchasesActuator actuator)
    {
        if (Verbose)
            Debug.Log("OllehKT IAP: Initializing");

        _actuator = actuator;
        OllehKTIAPManager.Verbose = Verbose;
        OllehKTIAPManager.RequestDetails = RequestDetails;
        OllehKTIAPManager.OnAvailableProductsReceived += OnProductsReceived;
        OllehKTIAPManager.OnPurchaseCompleted += OnPurchaseCompleted;

        // Set some initial state until backend is ready
        _actuator.SetBillingSupported(true);

        bool adsFreeLookup = PlayerPrefs.GetInt(AdsFreePref, 0) != 0;
        bool infiniteEnergyLookup = PlayerPrefs.GetInt(InfiniteEnergyPref, 0) != 0;
        bool unlocksLookup = PlayerPrefs.GetInt(UnlocksPref, 0) != 0;

        if (Verbose)
            Debug.Log("OllehKT IAP: adsFreeLookup = " + adsFreeLookup + ", infiniteEnergyLookup = " + infiniteEnergyLookup + ", unlocksLookup = " + unlocksLookup);

        OllehKTIAPManager.Init(AppId);

        _actuator.OnConnected();
        _actuator.SetAdsFreePurchased(adsFreeLookup);
        _actuator.SetInfiniteEnergyPurchased(infiniteEnergyLookup);
        _actuator.SetUnlocksPurchased(unlocksLookup);
        _actuator.OnProductsChanged();
        _actuator.OnPurchaseOperationFinished(string.Empty);
    }

    // Marketplace came on screen.
    public void OnMarketplaceEntered()
    {
        // The error is cleared on every entry, even when products were already requested.
        _actuator.SetError(IapError.None, "OllehKT", 0, 0);

        if (_productsInited)
            return;

        // Set before the request, so a failed fetch is not retried from here; RestorePurchases
        // requests again.
        _productsInited = true;

        _actuator.OnPurchaseOperationStarted(string.Empty);
        OllehKTIAPManager.GetAvailableProducts();
    }

    /// <summary>
    /// Only refetches the product list; owned items are restored from PlayerPrefs in
    /// OnProductsReceived.
    /// </summary>
    public void RestorePurchases()
    {
        if (Verbose)
            Debug.Log("OllehKT IAP: Starting to restore purchases");

        _actuator.SetError(IapError.None, "OllehKT", 0, 0);

        _actuator.OnPurchaseOperationStarted(string.Empty);
        OllehKTIAPManager.GetAvailableProducts();
    }

    /// <summary>
    /// Storing the id before calling the manager lets OnPurchaseCompleted know which item finished.
    /// </summary>
    public void Purchase(string id)
    {
        if (!string.IsNullOrEmpty(_purchasedItemId))
        {
            Debug.LogWarning("OllehKT IAP: Can't start new purchase while previous one is not complete");
            return;
        }

        _purchasedItemId = id;

        if (Verbose)
            Debug.Log("OllehKT IAP: Starting to purchase " + id);

        _actuator.SetError(IapError.None, "OllehKT", 0, 0);

        _actuator.OnPurchaseOperationStarted(id);
        OllehKTIAPManager.Purchase(id);
    }

    #endregion

    /// <summary>
    /// Wraps an OllehKTIAPProduct. Title, Description, PriceString and Id read from the source and
    /// ignore writes. Purchased reads and writes the source, and Type lives in the wrapper.
    /// </summary>
    public class Product : IProduct
    {
        private OllehKTIAPProduct _source;

        public Product(OllehKTIAPProduct source)
        {
            _source = source;
        }

        public override GlobalProductType Type { get; set; }

        public override string Title { get { return _source.Title; } set { } }
        public override string Description { get { return _source.Description; } set { } }
        public override string PriceString { get { return _source.Price; } set { } }
        public override string Id { get { return _source.Id; } set { } }
        public override bool Purchased { get { return _source.Purchased; } set { _source.Purchased = value; } }
    }
}
