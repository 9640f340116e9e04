/*
 * Starts Core through the harness and checks what start leaves behind: the energy storage and
 * playlist exist, the menu is open and the embedded songs are listed. With a store and an ads
 * engine chosen, it also checks how views, purchases, ads and the analytics session are wired.
 */
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartSetsUpCoreAndOpensTheMainMenu()
    {
        using (var h = new Harness())
        {
            Assert.NotNull(h.Core.EnergyStorage);
            Assert.NotNull(h.Core.Playlist);
            Assert.Equal(Ui.GameState.Menu, h.Game.GameState);
            Assert.Equal("Beats", h.Game.Songs.Embedded.Files.GetItem(0).Title);
        }
    }

    // Core hands its view model to the views, sets up the chosen store and ad engine, starts the analytics
    // session and logs GameStart.
    [Fact]
    public void StartWiresViewsStoreAdsAndAnalytics()
    {
        Harness h = null;
        // The harness is built inside Capture so that the log lines written while Core starts,
        // including the analytics session and the GameStart event, are collected for the checks
        // below.
        var log = MenuTests.Capture(() => h = new Harness(o => { o.Store = "PlayStore"; o.Ads = "AdWhirl"; }, 0));
        using (h)
        {
            Assert.Same(h.Game, h.Scene.View.Context);
            Assert.Same(h.Core.AdWhirl, h.Core.Ads);
            Assert.Equal(new IPurchasesEngine[] { h.Core.PlayStore }, h.Core.PurchaseEngines);
            Assert.True(h.Game.BillingSupported);
            Assert.Equal(6, h.Game.Products.Count);
            Assert.False(h.Game.PurchaseInProgress);
            Assert.Contains("[Flurry] session started: host", log);
            Assert.Contains("[Flurry] event: GameStart {Energy=20, PlaylistSize=0, TotalTracks=0, TotalTime=0", log);
            Assert.Equal(Ui.GameState.Menu, h.Game.GameState);
        }
    }
}
