/*
 * Serves as both the ad engine and the purchases engine on TapjoyPlugin. The banner is active only
 * while Enabled, Visible and AdsEnabled all hold. UpdateBanner requests a display ad the first
 * time, then shows and positions it, and hides it when a flag turns off. Purchases have no product
 * list of their own. Each finished points query reads the plugin's purchased virtual goods and
 * maps them to actuator calls. Energy packs are applied once per newly owned unit, counted against
 * PlayerPrefs. Update drives the periodic points query once Init has set the actuator.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Object = UnityEngine.Object;

public class Tapjoy : MonoBehaviour, IAdsEngine, IPurchasesEngine
{
	#region Ads

	public string AppID = string.Empty;
	public string AppSecretKey = string.Empty;

	public bool RefreshAd = true;

	/// <summary>
	/// An empty key turns off both loading and saving of the Enabled flag.
	/// </summary>
	public string EnabledLookupPref = "TapjoyAdEnabled";

	public bool AdsEnabled;
	public bool BannerOnTop;

	public bool EnableOnStart;
	public bool ShowOnStart;

	/// <summary>
	/// _inited means GetDisplayAd was already requested. _bannerCreated records whether the banner
	/// was active on the last UpdateBanner. _adX and _adY hold the last position sent to the
	/// plugin.
	/// </summary>
	bool _inited;
	bool _loaded;
	bool _visible;
	bool _enabled;
	bool _bannerCreated;
	bool _forceBannerUpdate;
	int _adX;
	int _adY;

	#endregion
	
	#region Purchases

	public bool AutoUpdate;
	public float AutoUpdateCooldown = 5f;

	/// <summary>
	/// Each key counts the packs already applied, so owned units are applied only once across
	/// sessions.
	/// </summary>
	const string PurchasedSmallEnergyPacksPref = "TapjoyPurchasedSmallEnergyPacks";
	const string PurchasedMediumEnergyPacksPref = "TapjoyPurchasedMediumEnergyPacks";
	const string PurchasedBigEnergyPacksPref = "TapjoyPurchasedBigEnergyPacks";

	/// <summary>
	/// Virtual good names are matched exactly against these strings.
	/// </summary>
	const string StereoRideAdsFree = "Ads Free";
	const string StereoRideInfiniteEnergy = "Infinite Energy";
	const string StereoRideUnlocks = "Unlocks";

	const string StereoRideSmallEnergyPack = "Small Energy Pack";
	const string StereoRideMediumEnergyPack = "Medium Energy Pack";
	const string StereoRideBigEnergyPack = "Big Energy Pack";

	bool _connected;
	/// <summary>
	/// Set by RetrievePoints and cleared only by TapPointsLoaded or TapPointsLoadedError.
	/// </summary>
	bool _retreivePointsInProgress;
	float _autoUpdateCountdown;
	bool _balanceReported;
	int _lastBalanceValue;
	bool _goodsReported;
	int _lastGoodsSignature;
	private PurchasesActuator _actuator;

	#endregion

	#region Ads Impl

	public void DisplayAdLoaded (string message)
	{
		Debug.Log ("[TapjoyAds] DisplayAdLoaded");
		_loaded = true;
		// Update consumes this flag to force a refresh on the next frame.
		_forceBannerUpdate = true;
	}

	void UpdateBannerLocation()
	{
		// The banner sits horizontally centred, 25 pixels from the top or bottom edge. On a
		// 1080×1920 screen at the bottom this is (540, 1895). The plugin is called only when the
		// position changes.
		var x = Screen.width / 2;
		var y = BannerOnTop ? 25 : Screen.height - 25;
		if (_adX != x || _adY != y)
		{
			_adX = x;
			_adY = y;
			Debug.Log("[TapjoyAds] UpdateBannerLocation -> MoveDisplayAd");
			TapjoyPlugin.MoveDisplayAd(x, y);
		}
	}
	
	void UpdateBanner(bool forceRefresh)
	{
        var enabled = _enabled && _visible && AdsEnabled;
        if (enabled)
        {
            // While active, nothing is sent again unless the banner was previously inactive or a
            // refresh is forced.
            if (!_bannerCreated || forceRefresh)
            {
                // The first activation only requests the ad. Showing and positioning happen on a
                // later call, such as the forced one after DisplayAdLoaded.
                if (!_inited)
                {
                    Debug.Log("[TapjoyAds] UpdateBanner -> GetDisplayAd");
                    TapjoyPlugin.SetDisplayAdContentSize(0);
                    TapjoyPlugin.GetDisplayAd();
                    TapjoyPlugin.RefreshDisplayAd(RefreshAd);
                    _inited = true;
                }
                else
                {
                    Debug.Log("[TapjoyAds] UpdateBanner -> ShowDisplayAd");
                    TapjoyPlugin.ShowDisplayAd();
                    UpdateBannerLocation();
                }
            }
        }

        if (!enabled && _bannerCreated)
        {
            Debug.Log("[TapjoyAds] UpdateBanner -> HideDisplayAd");
            TapjoyPlugin.HideDisplayAd();
        }
		
		// Because this tracks the active state, HideDisplayAd fires only on the active-to-inactive
		// transition.
		_bannerCreated = enabled;
    }

	#endregion

	#region Purchases Impl

	void UpdateConnected()
	{
		if (!_connected)
		{
			// Reports OnConnected once, on the first completed points query.
			_connected = true;
			_actuator.OnConnected();
		}
	}

	void UpdateBalance()
	{
		var coins = Coins;
		// The first call always reports, and later calls report only when the coin count changes.
		if (!_balanceReported || coins != _lastBalanceValue)
		{
			_lastBalanceValue = coins;
			_actuator.OnBalanceChanged();
			_balanceReported = true;
		}
	}

	/// <summary>
	/// Calls the action once for each owned unit above the stored count, then stores the new count.
	/// Stored 2 and owned 5 gives three calls and stores 5. If owned drops below stored, nothing is
	/// applied and the count is kept.
	/// </summary>
	void CheckForNewPacks(int totalPacks, string pref, Action action)
	{
		var prefix = PlayerPrefs.GetInt(pref, 0);
		while (prefix < totalPacks)
		{
			action();
			prefix++;
		}
		PlayerPrefs.SetInt(pref, prefix);
	}

	void UpdateVirtualGoods()
	{
		var customProductsAdsFree = false;
		var customProductsEnergyInfinite = false;
		var customProductsUnlocks = false;
		var numSmallEnergyPacks = 0;
		var numMediumEnergyPacks = 0;
		var numBigEnergyPacks = 0;
		
		foreach (TapjoyVirtualGood good in TapjoyPlugin.GetPurchasedVirtualGoodsArray())
		{
			switch (good.name)
			{
			case StereoRideAdsFree:
				Debug.Log("[Tapjoy] StereoRideAdsFree owned count: " + good.owned);
				customProductsAdsFree = good.owned > 0;
				break;
			case StereoRideInfiniteEnergy:
				Debug.Log("[Tapjoy] StereoRideInfiniteEnergy owned count: " + good.owned);
				customProductsEnergyInfinite = good.owned > 0;
				break;
			case StereoRideUnlocks:
				Debug.Log("[Tapjoy] StereoRideUnlocks owned count: " + good.owned);
				customProductsUnlocks = good.owned > 0;
				break;
			case StereoRideSmallEnergyPack:
				Debug.Log("[Tapjoy] StereoRideSmallEnergyPack owned count: " + good.owned);
				numSmallEnergyPacks = good.owned;
				break;
			case StereoRideMediumEnergyPack:
				Debug.Log("[Tapjoy] StereoRideMediumEnergyPack owned count: " + good.owned);
				numMediumEnergyPacks = good.owned;
				break;
			case StereoRideBigEnergyPack:
				Debug.Log("[Tapjoy] StereoRideBigEnergyPack owned count: " + good.owned);
				numBigEnergyPacks = good.owned;
				break;
			}
		}
			
		// The signature packs the three flags into bits 21–23 and each pack count modulo 100 into
		// two decimal digits. Ads-free with 1 big, 2 medium and 3 small gives 2097152 + 10203 =
		// 2107355. The digits stay below 2^21, so they never overlap the flags, but counts
		// differing by multiples of 100 look equal.
		var status = (customProductsAdsFree ? 1 << 21 : 0) + 
			(customProductsEnergyInfinite ? 1 << 22 : 0) + 
			(customProductsUnlocks ? 1 << 23 : 0) +
			((numBigEnergyPacks % 100) * 10000) +
			((numMediumEnergyPacks % 100) * 100) +
			(numSmallEnergyPacks % 100);

		// Ownership and pack checks run only when the signature changes, or on the first call.
		if (!_goodsReported || _lastGoodsSignature != status)
		{
			_lastGoodsSignature = status;

			_actuator.SetAdsFreePurchased(customProductsAdsFree);
			_actuator.SetInfiniteEnergyPurchased(customProductsEnergyInfinite);
			_actuator.SetUnlocksPurchased(customProductsUnlocks);

			CheckForNewPacks(numSmallEnergyPacks, PurchasedSmallEnergyPacksPref, _actuator.ApplySmallEnergyPack);
			CheckForNewPacks(numMediumEnergyPacks, PurchasedMediumEnergyPacksPref, _actuator.ApplyMediumEnergyPack);
			CheckForNewPacks(numBigEnergyPacks, PurchasedBigEnergyPacksPref, _actuator.ApplyBigEnergyPack);

			_actuator.OnProductsChanged();	
			_goodsReported = true;
		}
	}

	public void RetrievePoints()
	{
		// Overlapping requests are dropped, and the flag stays set until a points-loaded callback
		// arrives.
		if (!_retreivePointsInProgress)
		{
			Debug.Log("[Tapjoy] Requesting points");
			_retreivePointsInProgress = true;

			TapjoyPlugin.InitVirtualGoods();
			TapjoyPlugin.GetTapPoints();
		}
		else
		{
			Debug.Log("[Tapjoy] Requesting points is already in progress");
		}
	}
	#endregion

	#region MonoBehaviour

	void Start()
	{
		if (EnableOnStart)
		{
			Enabled = true;
		}
		else if (!string.IsNullOrEmpty(EnabledLookupPref))
		{
			Enabled = PlayerPrefs.GetInt(EnabledLookupPref, 1) != 0;
		}

		if (ShowOnStart)
		{
			Visible = true;
		}
	}

	void Update()
	{
		if (_forceBannerUpdate)
		{
			UpdateBanner(true);
			_forceBannerUpdate = false;
		}

		// Repositions every frame while the banner is up, so screen size changes are followed.
		if (_enabled && _visible && _inited && _loaded)
		{
			UpdateBannerLocation();
		}

		if (_autoUpdateCountdown > 0)
		{
			_autoUpdateCountdown -= Time.deltaTime;
		}

		// Without Init, _actuator is null and no auto-refresh happens. A refresh starts once the
		// countdown reaches zero.
		if (_actuator != null && AutoUpdate)
		{
			if (_autoUpdateCountdown <= 0)
			{
				if (!_retreivePointsInProgress)
				{
					RetrievePoints();
				}
			}
		}
	}
	#endregion

	#region Callbacks

	// Called when the Tap points call has failed
	public void TapPointsLoadedError(string message)
	{
		Debug.Log("[Tapjoy] TapPointsLoadedError: " + message);
		_retreivePointsInProgress = false;
		// Both outcomes restart the cooldown and report balance, goods and connection, even after
		// an error.
		_autoUpdateCountdown = AutoUpdateCooldown;
		UpdateBalance();
		UpdateVirtualGoods();
		UpdateConnected();
	}
	
	// Called when the Tap points call has succeeded
	public void TapPointsLoaded(string message)
	{
		Debug.Log("[Tapjoy] TapPointsLoaded: " + message + ", Coins Now: " + Coins);
		_retreivePointsInProgress = false;
		_autoUpdateCountdown = AutoUpdateCooldown;
		UpdateBalance();
		UpdateVirtualGoods();
		UpdateConnected();
	}
	
	// Called when the Tap points spend call has succeeded
	public void TapPointsSpent (string message)
	{
		Debug.Log("[Tapjoy] TapPointsSpent: " + message + ", Coins Now: " + Coins);
		// The spend, award, currency and goods callbacks all just refresh. The refresh is ignored
		// while one is already running.
		RetrievePoints();
	}
	
	// Called when the Tap points spend call has failed
	public void TapPointsSpendError (string message)
	{
		Debug.Log("[Tapjoy] TapPointsSpendError: " + message + ", Coins Now: " + Coins);
		RetrievePoints();
	}
	
	public void TapPointsAwarded (string message)
	{
		Debug.Log("[Tapjoy] TapPointsAwarded: " + message + ", Coins Now: " + Coins);
		RetrievePoints();
	}
	
	public void TapPointsAwardError (string message)
	{
		Debug.Log("[Tapjoy] TapPointsAwardError: " + message + ", Coins Now: " + Coins);
		RetrievePoints();
	}
	
	public void CurrencyEarned(string message)
	{
		Debug.Log("[Tapjoy] CurrencyEarned: " + message + ", Coins Now: " + Coins);
		RetrievePoints();
	}
	
	public void VirtualGoodsDownloadListener(string message)
	{
		Debug.Log("[Tapjoy] Purchases received: " + message);
		RetrievePoints();
	}
	#endregion

	#region Public

	public bool Visible
	{
		get { return _visible; }
		// Setting the flag re-evaluates the banner without forcing a refresh.
		set { _visible = value; UpdateBanner(false); }
	}

	public bool Enabled
	{ 
		get { return _enabled; }
		// The value is persisted to PlayerPrefs before the banner is updated.
		set { _enabled = value; 
			if (!string.IsNullOrEmpty(EnabledLookupPref))
			{
				PlayerPrefs.SetInt(EnabledLookupPref, _enabled ? 1 : 0);
			}
			UpdateBanner(false); 
		} 
	}

	/// <summary>
	/// Queries the plugin on every read.
	/// </summary>
	public int Coins { get { return TapjoyPlugin.QueryTapPoints(); } }

	public void ShowOfferwall()
	{
		TapjoyPlugin.ShowOffers();
	}

	public void ShowVirtualGoods()
	{
		TapjoyPlugin.ShowVirtualGoodsView();
	}

	#endregion

	public bool SupportsFullscreenAd { get { return true; } }

	/// <summary>
	/// The full-screen ad is the offerwall.
	/// </summary>
	public void ShowFullscreenAd()
	{
		ShowOfferwall();
	}

	public IEnumerable<IProduct> Products { get; private set; }

	public void Init(PurchasesActuator actuator)
	{
		Debug.Log("[Tapjoy] Initializing");
		
		_actuator = actuator;

		// Stays empty, and is null before Init.
		Products = new List<IProduct>();

		TapjoyPlugin.SetCallbackHandler(gameObject.name);
		TapjoyPlugin.EnableLogging(true); 
		TapjoyPlugin.RequestTapjoyConnect(AppID, AppSecretKey);
		TapjoyPlugin.SetEarnedPointsNotifier();
		
		// The first points query also produces the first OnConnected.
		RetrievePoints();
	}

	public void OnMarketplaceEntered()
	{
	}

	public void RestorePurchases()
	{
		RetrievePoints();
    }

	/// <summary>
	/// The id is ignored and the plugin's goods view opens instead. Ownership is picked up by a
	/// later points refresh.
	/// </summary>
	public void Purchase(string id)
	{
		TapjoyPlugin.ShowVirtualGoodsView();
    }
}
