// Energy: what starting a track and adding a song cost, the bonus after a win, regeneration in the menus,
// the refusal when short (and the way to the Marketplace), and infinite energy.
using System;
using System.IO;
using Ui;
using UnityEngine;
using Xunit;

public class EnergyTests
{
    [Fact]
    public void TrackAndNewSongCostEnergyAWinPaysABonusAndTheMenusRefillIt()
    {
        using (var h = new Harness(o => o.MinSongLength = 5, 10))
        {
            var g = h.Game;
            Assert.Equal(20, g.Energy);
            var song = Path.Combine(h.Dir, "library", "Other.wav");
            Harness.WriteSong(song, 1);
            g.SelectExternalSong(song, "Other", "Tester");
            g.SelectExternalSong(song, "Other", "Tester");
            Assert.Equal(18, g.Energy);
            h.GenerateEmbeddedTrack();
            Assert.Equal(18, g.Energy);

            // Only centred pickups, on the ship's lane: a good result, so a bonus.
            foreach (var p in h.Core.SpaceGenerator.GetComponentsInChildren<Pattern>())
                p.Enabled = p.name == "Center";
            g.Difficulty = Difficulty.Hardcore;
            g.StartTrack();
            Assert.Equal(GameState.Track, g.GameState);
            Assert.Equal(15, g.Energy);
            Assert.True(h.WaitFor(() => g.GameState == GameState.Win, 20), "the track is won");
            Assert.True(g.Track.Result > 0.25f, "result " + g.Track.Result);
            var bonus = (int)Math.Floor(4 * g.Track.Result);
            Assert.Equal(bonus, g.Track.BonusEnergy);
            Assert.Equal(15 + bonus, g.Energy);

            EngineHost.Frame(180f);
            Assert.Equal(16 + bonus, g.Energy);
            h.Restart();
            Assert.Equal(16 + bonus, h.Game.Energy);
        }
    }

    // Costs per difficulty (1, 2, 3, 4) and for a song (2); a refused cost spends nothing; infinite energy spends nothing.
    [Fact]
    public void CostsAreRefusedWhenShortAndFreeWhenInfinite()
    {
        using (var h = new Harness(null, 0))
        {
            var e = new PrefsEnergyStorage(new EnergySettings { StartingEnergy = 10 });
            Assert.True(e.StartTrack(Difficulty.Insane));
            Assert.True(e.StartTrack(Difficulty.Hardcore));
            Assert.True(e.AddSong());
            Assert.Equal(1, e.Energy);
            Assert.False(e.CanAddSong);
            Assert.False(e.AddSong());
            Assert.False(e.StartTrack(Difficulty.Normal));
            Assert.True(e.CanStartTrack);
            Assert.True(e.StartTrack(Difficulty.Beginner));
            Assert.False(e.CanStartTrack);
            Assert.Equal(0, new PrefsEnergyStorage(new EnergySettings()).Energy);

            e.SetInfiniteEnergy(true);
            Assert.True(e.CanStartTrack && e.CanAddSong);
            Assert.True(e.StartTrack(Difficulty.Insane) && e.AddSong());
            Assert.Equal(0, e.Energy);
        }
    }

    // The bonus is the difficulty's full bonus (1, 2, 4, 6) times the result kept within 0..1, rounded down.
    [Fact]
    public void BonusIsTheFullBonusTimesTheResultRoundedDown()
    {
        using (var h = new Harness(null, 0))
        {
            var e = new PrefsEnergyStorage(new EnergySettings { StartingEnergy = 0 });
            Assert.Equal(2, e.FinishTrack(Difficulty.Hardcore, 0.74f));
            Assert.Equal(0, e.FinishTrack(Difficulty.Beginner, 0.99f));
            Assert.Equal(6, e.FinishTrack(Difficulty.Insane, 1.5f));
            Assert.Equal(0, e.FinishTrack(Difficulty.Normal, -1f));
            Assert.Equal(8, e.Energy);
        }
    }

    // One point a period, only in the menus, never past the maximum; waiting at the maximum saves nothing up.
    [Fact]
    public void RegenerationOnlyInMenusUpToTheMaximum()
    {
        using (var h = new Harness(null, 0))
        {
            var e = new PrefsEnergyStorage(new EnergySettings { StartingEnergy = 5, MaxEnergy = 6, RegenerationPeriod = 10f });
            e.Update(9.9f, true);
            Assert.Equal(5, e.Energy);
            e.Update(0.2f, true);
            Assert.Equal(6, e.Energy);
            e.Update(100f, true);
            Assert.Equal(6, e.Energy);
            e.StartTrack(Difficulty.Insane);
            e.Update(5f, true);
            e.Update(100f, false);
            Assert.Equal(2, e.Energy);
            e.Update(15f, true);
            Assert.Equal(4, e.Energy);
            e.Update(9.9f, true);
            Assert.Equal(4, e.Energy);
            e.Update(0.2f, true);
            Assert.Equal(5, e.Energy);
        }
    }

    // Short of energy the game refuses to add a song, start or restart a track, and opens the Marketplace.
    [Fact]
    public void ShortOfEnergyThePlayerIsSentToTheMarketplace()
    {
        using (var h = new Harness(o => o.MinSongLength = 5, 10))
        {
            var g = h.Game;
            h.GenerateEmbeddedTrack();
            while (h.Core.EnergyStorage.Energy > 3)
                h.Core.EnergyStorage.StartTrack(Difficulty.Beginner);
            g.Difficulty = Difficulty.Insane;
            g.StartTrack();
            Assert.Equal(GameState.Marketplace, g.GameState);
            Assert.Equal("Not enough energy to start a track.", g.Message);
            Assert.Equal(3, g.Energy);

            g.Difficulty = Difficulty.Hardcore;
            g.StartTrack();
            Assert.Equal(GameState.Track, g.GameState);
            Assert.Equal(0, g.Energy);
            g.Restart();
            Assert.Equal(GameState.Marketplace, g.GameState);
            Assert.Equal("Not enough energy to start a track.", g.Message);
            Assert.True(h.Core.Track.Terminated);

            var song = Path.Combine(h.Dir, "library", "Other.wav");
            Harness.WriteSong(song, 1);
            g.GoTo("SongSourceSelection");
            g.SelectExternalSong(song, "Other", "Tester");
            Assert.Equal(GameState.Marketplace, g.GameState);
            Assert.Equal("Not enough energy to add a song.", g.Message);
            Assert.DoesNotContain(h.Core.Playlist.Tracks, t => t.FullPath == song);
        }
    }

    // A build without the Marketplace has infinite energy, also when Tapjoy (its ads engine) reports its goods.
    [Fact]
    public void InfiniteEnergyWithoutTheMarketplace()
    {
        using (var h = new Harness(o => { o.MarketplaceEnabled = false; o.Ads = "Tapjoy"; }, 0))
        {
            var song = Path.Combine(h.Dir, "library", "Other.wav");
            Harness.WriteSong(song, 1);
            h.Game.SelectExternalSong(song, "Other", "Tester");
            Assert.True(h.Game.InfiniteEnergy);
            Assert.Equal(20, h.Game.Energy);
            Assert.Equal(song, h.Game.Songs.SelectedFile.FullPath);
        }
    }
}
