// The Marketplace on each store engine (every stand-in answers unpaid; a paid answer is raised by the tests
// alone, through the stand-ins' Raise… hooks) and the ads engines: banner, full-screen ad, Tapjoy's offers.
using System.Collections.Generic;
using System.Linq;
using Ui;
using UnityEngine;
using Xunit;

public class StoreTests
{
    [Fact]
    public void MarketplaceOffersTheStoreProductsAndAnUnpaidPurchaseChangesNothing()
    {
        using (var h = new Harness(o => o.Store = "PlayStore", 0))
        {
            var g = h.Game;
            g.GoTo("Marketplace");
            Assert.True(g.BillingSupported);
            Assert.Equal(new[] { "Unlock Everything", "Small Energy Pack", "Medium Energy Pack", "Big Energy Pack", "Infinite Energy" },
                g.Products.Items.Select(p => p.Title));
            var progress = new List<bool>();
            // Records every change of PurchaseInProgress in order, so the list shows each start
            // and each end of a store operation.
            g.PurchaseInProgressProperty.OnChange += () => progress.Add(g.PurchaseInProgress);
            // Buy only stages product 4 for confirmation, and cancelling it never starts a store
            // operation, so the progress list stays empty.
            g.Buy(4);
            Assert.Same(g.Products.GetItem(4), g.PurchaseToConfirm);
            g.CancelPurchase();
            Assert.Null(g.PurchaseToConfirm);
            Assert.Empty(progress);
            g.Buy(3);
            // Confirming starts one store operation, so progress goes true and then false. The
            // unpaid answer then grants no energy, no infinite energy and no purchased flag.
            g.ConfirmPurchase();
            Assert.Null(g.PurchaseToConfirm);
            Assert.Equal(new[] { true, false }, progress);
            Assert.Equal(20, g.Energy);
            Assert.False(g.InfiniteEnergy);
            Assert.DoesNotContain(g.Products.Items, p => p.Purchased);

            // No restore while a purchase operation is under way.
            h.Core.OnPurchaseOperationStarted(string.Empty);
            g.RestorePurchases();
            // The restore was ignored, so the flag is still the one set by
            // OnPurchaseOperationStarted.
            Assert.True(g.PurchaseInProgress);
            h.Core.OnPurchaseOperationFinished(string.Empty);
            g.RestorePurchases();
            // The six changes come from four sources. True and false come from the confirmed
            // purchase, true from OperationStarted, false from OperationFinished, and true and
            // false from the restore that now runs.
            Assert.Equal(new[] { true, false, true, false, true, false }, progress);
            Assert.DoesNotContain(g.Products.Items, p => p.Purchased);
        }
    }

    // Each engine's products (their kinds, in its order) and its unpaid answer to every purchase and to a restore.
    [Theory]
    [InlineData("StoreKit", "", false, "", "")]
    [InlineData("PlayStore", "Unlocks,None,None,None,InfiniteEnergy", true, "", "")]
    [InlineData("OllehKT", "AdsFree,InfiniteEnergy,Unlocks,None,None,None", true, "PurchaseItemError", "")]
    [InlineData("TStore", "AdsFree,Unlocks,InfiniteEnergy,None,None,None", true, "", "TStore purchase failed: code 0, subcode 0")]
    [InlineData("AppUp", "Unlocks,AdsFree,InfiniteEnergy,None,None,None", true, "", "")]
    public void EachStoreListsItsProductsAndAnswersUnpaid(string store, string kinds, bool billing, string error, string failure)
    {
        // With ConfirmPurchases off, each Buy goes straight to the store. There is no
        // PurchaseToConfirm, and every product starts one operation.
        using (var h = new Harness(o => { o.Store = store; o.ConfirmPurchases = false; }, 0))
        {
            var g = h.Game;
            g.GoTo("Marketplace");
            Assert.Equal(billing, g.BillingSupported);
            Assert.Equal(kinds, string.Join(",", g.Products.Items.Select(p => p.Type)));
            var started = 0;
            // Counts only the changes to true, one for each store operation started.
            g.PurchaseInProgressProperty.OnChange += () => started += g.PurchaseInProgress ? 1 : 0;
            // StoreKit lists no products, so this loop never runs and started stays 0, which
            // matches Count.
            for (var i = 0; i < g.Products.Count; i++)
            {
                g.Buy(i);
                Assert.False(g.PurchaseInProgress);
                // Null is read as empty, so a store that sets no message compares equal to the
                // blank case data.
                Assert.Equal(error, g.MarketplaceError ?? "");
                Assert.Equal(failure, g.PurchaseFailure ?? "");
            }
            Assert.Equal(g.Products.Count, started);
            Assert.Null(g.PurchaseToConfirm);

            // Of the five engines, only OllehKT disables restoring purchases.
            Assert.Equal(store == "OllehKT", g.PurchasesRestoreDisabled);
            g.RestorePurchases();
            // Leaving the Marketplace and coming back clears the error and lists the same kinds
            // again. They are still unpaid, energy is still the starting 20, and neither infinite
            // energy nor the forced unlocks are on.
            g.GoTo("Menu");
            g.GoTo("Marketplace");
            Assert.Equal("", g.MarketplaceError ?? "");
            Assert.False(g.PurchaseInProgress);
            Assert.Equal(kinds, string.Join(",", g.Products.Items.Select(p => p.Type)));
            Assert.DoesNotContain(g.Products.Items, p => p.Purchased);
            Assert.Equal(20, g.Energy);
            Assert.False(g.InfiniteEnergy || g.ForceAllUnlocks);
        }
    }

    [Fact]
    public void StoreErrorsReachTheMarketplace()
    {
        // Three store engines run at once and their product lists are joined, six each, making 18.
        using (var h = new Harness(o => o.Store = "OllehKT,TStore,AppUp", 0))
        {
            var g = h.Game;
            g.GoTo("Marketplace");
            Assert.Equal(18, g.Products.Count);
            // A failed product list from one engine drops only its own six products and shows its
            // error. The next failures take away TStore's six, and then AppUp's failed init turns
            // billing off.
            OllehKTIAPManager.RaiseAvailableProductsReceived(false, null);
            Assert.Equal("GetProductsError", g.MarketplaceError);
            Assert.Equal(12, g.Products.Count);
            // The codes set here appear in the failure text, in place of the code 0, subcode 0
            // seen in the unpaid TStore case.
            TStoreIAPManager.ErrorCode = 7;
            TStoreIAPManager.ErrorSubCode = 3;
            TStoreIAPManager.RaiseProductsReceived(false, null);
            Assert.Equal("TStore purchase failed: code 7, subcode 3", g.PurchaseFailure);
            Assert.Equal(6, g.Products.Count);
            Assert.True(g.BillingSupported);
            AppUpManager.RaiseInit(false);
            Assert.False(g.BillingSupported);
            Assert.False(g.PurchaseInProgress);
        }
    }

    // olleh KT may put the application id before a product id: the product is still known.
    [Fact]
    public void OllehKTKnowsProductIdsWithTheApplicationPrefix()
    {
        using (var h = new Harness(o => o.Store = "OllehKT", 0))
        {
            var kt = h.Core.OllehKT;
            // Each product id is the application id joined to a known id. Both still map to their
            // types, in the order they are reported.
            OllehKTIAPManager.RaiseAvailableProductsReceived(true, new[]
            {
                new OllehKTIAPProduct { Id = kt.AppId + kt.UnlocksId }, new OllehKTIAPProduct { Id = kt.AppId + kt.AdsFreeId },
            });
            Assert.Equal("Unlocks,AdsFree", string.Join(",", h.Game.Products.Items.Select(p => p.Type)));
        }
    }

    // What follows a paid purchase (raised by the test): energy, all unlocks, no ads (kept off across a restart), infinite energy.
    [Fact]
    public void PaidPurchasesAddEnergyUnlockAllRemoveAdsAndGiveInfiniteEnergy()
    {
        using (var h = new Harness(o => { o.Store = "PlayStore"; o.Ads = "AdWhirl"; }, 0))
        {
            var g = h.Game;
            var store = h.Core.PlayStore;
            g.GoTo("Help");
            // The banner is checked after a short wait on the Help screen, and checked again the
            // same way after the ads-free purchase below.
            h.Wait(0.05f);
            Assert.True(AdWhirlBinding.BannerShown);
            Assert.Equal(6, g.Products.Count);
            // A big energy pack takes energy from the starting 20 to 170. The ships stay at the
            // single one unlocked at start.
            IABAndroidManager.RaisePurchaseSucceeded(store.StereoRideBigEnergyPack, "");
            Assert.Equal(170, g.Energy);
            Assert.Equal(1, g.UnlockedShips.Count);
            // The unlocks purchase sets ForceAllUnlocks, which makes all three ships available.
            IABAndroidManager.RaisePurchaseSucceeded(store.StereoRideUnlocks, "");
            Assert.True(g.ForceAllUnlocks);
            Assert.Equal(3, g.UnlockedShips.Count);
            IABAndroidManager.RaisePurchaseSucceeded(store.StereoRideAdsFree, "");
            h.Wait(0.05f);
            Assert.False(AdWhirlBinding.BannerShown);
            IABAndroidManager.RaisePurchaseSucceeded(store.StereoRideInfiniteEnergy, "");
            Assert.True(g.InfiniteEnergy);
            Assert.All(g.Products.Items, p => Assert.True(p.Purchased));
            // A refund takes back infinite energy only. The energy already added by the pack stays
            // at 170.
            IABAndroidManager.RaisePurchaseRefunded(store.StereoRideInfiniteEnergy, "");
            Assert.False(g.InfiniteEnergy);
            Assert.Equal(2, g.Products.Items.Count(p => p.Purchased));
            Assert.Equal(170, g.Energy);

            // No store engine is named for the restart, yet the banner stays hidden on Help, so
            // the ads-free purchase outlives the restart.
            h.Options.Store = "";
            h.Restart();
            h.Game.GoTo("Help");
            h.Wait(0.05f);
            Assert.True(h.Game.AdsVisible);
            Assert.False(AdWhirlBinding.BannerShown);
        }
    }

    // OllehKT and TStore keep a purchase on the device and apply it at start; AppUp asks its store, which owns nothing.
    [Theory]
    [InlineData("OllehKT", "OllehKt", true)]
    [InlineData("TStore", "TStore", true)]
    [InlineData("AppUp", "AppUp", false)]
    public void PurchasesKeptOnTheDeviceAreAppliedAtStart(string store, string prefix, bool kept)
    {
        using (var h = new Harness(o => o.Store = store, 0))
        {
            // Each engine keeps its flags under its own key prefix, and the prefix for OllehKT is
            // spelled OllehKt. The flags are written before the restart so that the new Core reads
            // them while starting.
            PlayerPrefs.SetInt(prefix + "InfiniteEnergy", 1);
            PlayerPrefs.SetInt(prefix + "Unlocks", 1);
            h.Restart();
            var g = h.Game;
            Assert.Equal(kept, g.InfiniteEnergy);
            Assert.Equal(kept, g.ForceAllUnlocks);
            g.GoTo("Marketplace");
            Assert.Equal(kept, g.InfiniteEnergy);
            // Purchased types are sorted so the check does not depend on the store's product
            // order. AppUp, whose store owns nothing, marks no product.
            Assert.Equal(kept ? "None,None,None,InfiniteEnergy,Unlocks" : "",
                string.Join(",", g.Products.Items.Where(p => p.Purchased).Select(p => p.Type).OrderBy(t => t)));
        }
    }

    [Fact]
    public void AfterATrackTheAdsEngineShowsAFullScreenAdAndTapjoyItsOffers()
    {
        // Tapjoy is the ads engine, with an 8-second song and a minimum length of 5, so that a
        // track can be generated and played to its end.
        using (var h = new Harness(o => { o.Ads = "Tapjoy"; o.MinSongLength = 5; }, 8))
        {
            var g = h.Game;
            h.GenerateEmbeddedTrack();
            g.StartTrack();
            Assert.True(h.WaitFor(() => g.GameState == GameState.Win || g.GameState == GameState.Lose, 20), "the track ends");
            // Ending the track shows the offers once. The two calls below add one more offers view
            // and one virtual goods view.
            Assert.Equal(1, TapjoyPlugin.OffersShown);
            g.ShowOfferwall();
            g.ShowVirtualGoods();
            Assert.Equal(2, TapjoyPlugin.OffersShown);
            Assert.Equal(1, TapjoyPlugin.VirtualGoodsViewShown);
            Assert.True(g.TapjoyConnected);
            // A points report sets the balance the view model shows.
            TapjoyPlugin.RaiseTapPointsLoaded(75);
            Assert.Equal(75, g.TapjoyBalance);
        }
    }

    // AdWhirl comes first, then Mocean, then Tapjoy; the chosen one shows the banner, Mocean and Tapjoy a full-screen ad.
    [Theory]
    [InlineData("AdWhirl,Mocean,Tapjoy", "AdWhirl")]
    [InlineData("Mocean,Tapjoy", "Mocean")]
    [InlineData("Tapjoy", "Tapjoy")]
    public void TheFirstAdsEngineShowsTheBannerAndItsFullScreenAd(string ads, string chosen)
    {
        using (var h = new Harness(o => o.Ads = ads, 0))
        {
            Assert.Equal(chosen, h.Core.Ads.GetType().Name);
            // On the win screen, each engine's banner and full-screen ad is checked. Only the
            // chosen engine shows anything, and AdWhirl shows no full-screen ad.
            h.Game.GoToWin();
            h.Wait(0.05f);
            Assert.Equal(chosen == "AdWhirl", AdWhirlBinding.BannerShown);
            Assert.Equal(chosen == "Mocean", MoceanAndroid.BannerShown);
            Assert.Equal(chosen == "Tapjoy", TapjoyPlugin.DisplayAdShown);
            Assert.Equal(chosen == "Mocean" ? 1 : 0, MoceanAndroid.FullscreenAdsShown);
            Assert.Equal(chosen == "Tapjoy" ? 1 : 0, TapjoyPlugin.OffersShown);
        }
    }

    // Tapjoy's virtual goods: a pack counts once however often it is reported, owned goods unlock and give infinite energy.
    [Fact]
    public void TapjoyGoodsAddEachPackOnceAndApplyOwnedGoods()
    {
        // Tapjoy is the store engine here. Each points load also reports how many of each virtual
        // good the player owns.
        using (var h = new Harness(o => o.Store = "Tapjoy", 0))
        {
            var g = h.Game;
            var packs = new TapjoyVirtualGood { name = "Small Energy Pack", owned = 2 };
            // Owning two small packs adds 20 each, so energy goes from 20 to 60.
            TapjoyPlugin.RaiseTapPointsLoaded(10, packs);
            Assert.Equal(60, g.Energy);
            // Reporting the same count again adds nothing; only the balance follows the new
            // points.
            TapjoyPlugin.RaiseTapPointsLoaded(20, packs);
            Assert.Equal(60, g.Energy);
            Assert.Equal(20, g.TapjoyBalance);
            // Owned packs rising from 2 to 3 add one more pack, taking energy from 60 to 80. The
            // owned Unlocks and Infinite Energy goods are applied.
            TapjoyPlugin.RaiseTapPointsLoaded(20, new TapjoyVirtualGood { name = "Small Energy Pack", owned = 3 },
                new TapjoyVirtualGood { name = "Unlocks", owned = 1 }, new TapjoyVirtualGood { name = "Infinite Energy", owned = 1 });
            Assert.Equal(80, g.Energy);
            Assert.True(g.ForceAllUnlocks && g.InfiniteEnergy);
            // After the restart, the three packs already counted add nothing. Unlocks and infinite
            // energy are off, since this report lists only energy packs.
            h.Restart();
            TapjoyPlugin.RaiseTapPointsLoaded(0, new TapjoyVirtualGood { name = "Small Energy Pack", owned = 3 });
            Assert.Equal(80, h.Game.Energy);
            Assert.False(h.Game.ForceAllUnlocks || h.Game.InfiniteEnergy);
        }
    }
}
