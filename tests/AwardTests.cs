// Achievements (job 11) and unlocks (job 12): awards checked after a played track and kept in PlayerPrefs,
// each award kind's condition, the Game Center storage's fall-back, and unlocks by awards or by purchase.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Ui;
using Xunit;

public class AwardTests
{
    /// <summary>
    /// Projects a collection's items to strings so an ordered list of names can be compared with
    /// Assert.Equal.
    /// </summary>
    static string[] Names<T>(EZData.Collection<T> c, Func<T, string> name) where T : EZData.Context
    {
        return c.Items.Select(name).ToArray();
    }

    [Fact]
    public void AwardsAreCheckedAfterAWinAndKeptAcrossRestarts()
    {
        using (var h = new Harness(o => o.MinSongLength = 1, 6))
        {
            // Stored before the restart so the game reads it at startup: one more finished track
            // takes the total to 10, so award 1 (at least 1) and award 6 (at least 10) complete in
            // the same check.
            PlayerPrefs.SetInt("TotalTracks", 9);
            h.Restart();
            var awards = h.Game.Awards;
            Assert.Equal("9 / 10", awards.GetItem(5).Progress);
            h.GenerateEmbeddedTrack();
            h.Game.Difficulty = Difficulty.Beginner;
            h.Game.StartTrack();
            Assert.True(h.WaitFor(() => h.Game.GameState == GameState.Win, 20));

            Assert.True(h.Game.Track.NewAchievements);
            var collected = awards.Items.Where(a => a.Collected).ToList();
            Assert.Equal(new[] { "First Flight", "Regular" }, collected.Select(a => a.Name));
            Assert.All(collected, a => Assert.True(a.New));
            // Once a cumulative award is collected, its progress text becomes empty instead of "10
            // / 10".
            Assert.Equal("", awards.GetItem(5).Progress);
            // Award 9 sums played time, so after one track its progress is that track's length in
            // whole seconds out of 3600.
            var time = (int)h.Game.Track.TrackLength + " / 3600";
            Assert.Equal(time, awards.GetItem(8).Progress);
            // The award of 10 tracks unlocks the second ship at once.
            Assert.Equal(new[] { "Scout", "Striker" }, Names(h.Game.UnlockedShips, s => s.Name));
            // Opening the details clears the New mark, and closing them does not bring it back.
            collected[0].ShowDetails();
            Assert.False(collected[0].New);
            Assert.True(collected[0].Detailed);
            collected[0].HideDetails();
            Assert.False(collected[0].Detailed);

            // After a restart, the collected awards, the cleared New mark, the summed time and the
            // unlocked ship must all come back from PlayerPrefs.
            h.Restart();
            Assert.Equal(new[] { "First Flight", "Regular" }, h.Game.Awards.Items.Where(a => a.Collected).Select(a => a.Name));
            Assert.False(h.Game.Awards.GetItem(0).New);
            Assert.Equal(time, h.Game.Awards.GetItem(8).Progress);
            Assert.Contains("Striker", Names(h.Game.UnlockedShips, s => s.Name));
        }
    }

    [Fact]
    public void ShipsAndCharactersUnlockByTheirAwardsOrByTheUnlocksPurchase()
    {
        using (var h = new Harness(o => o.Store = "AppUp", 0))
        {
            Assert.Equal(new[] { "Scout" }, Names(h.Game.UnlockedShips, s => s.Name));
            Assert.Equal(new[] { "Pilot" }, Names(h.Game.UnlockedCharacters, c => c.Name));
            // Marking award 4 as achieved in storage unlocks the Ace character and the second
            // unlock entry after the restart.
            PlayerPrefs.SetInt("Achievement4", 1);
            h.Restart();
            Assert.Equal(new[] { "Pilot", "Ace" }, Names(h.Game.UnlockedCharacters, c => c.Name));
            Assert.Equal(new[] { false, true, false }, h.Game.Unlocks.Items.Select(u => u.Unlocked));

            var index = h.Game.Products.Items.ToList().FindIndex(p => p.Type == GlobalProductType.Unlocks);
            h.Game.Buy(index);
            h.Game.ConfirmPurchase();
            // Buying and confirming alone unlock nothing; only the store's paid answer below sets
            // ForceAllUnlocks.
            Assert.Single(h.Game.UnlockedShips.Items);
            Assert.False(h.Game.ForceAllUnlocks);

            // The store's paid answer, raised by the test alone.
            AppUpManager.RaisePurchase(true, h.Game.Products.GetItem(index).Id);
            Assert.True(h.Game.ForceAllUnlocks);
            Assert.Equal(new[] { "Scout", "Striker", "Guardian" }, Names(h.Game.UnlockedShips, s => s.Name));
            Assert.Equal(new[] { "Pilot", "Ace", "Medic" }, Names(h.Game.UnlockedCharacters, c => c.Name));
            Assert.All(h.Game.Unlocks.Items, u => Assert.True(u.Unlocked));
        }
    }

    [Fact]
    public void EachAwardKindCompletesOnlyAtItsCondition()
    {
        using (var h = new Harness(null, 0))
        {
            // With no options, the harness keeps achievements in PlayerPrefs, so the test can set
            // the storage totals directly.
            var s = (PrefsAchievementsStorage)h.Core.AchievementsStorage;
            const Difficulty b = Difficulty.Beginner, n = Difficulty.Normal;
            // Award number, lowest difficulty, the values that just miss or just reach it, progress when missed.
            var cases = new (int Award, Difficulty D, Action<Ui.Track, bool> Set, string Progress)[]
            {
                (1, b, (t, p) => s.TotalTracks = p ? 1 : 0, "0 / 1"),
                (2, n, (t, p) => t.Score = p ? 50000 : 49999, null),
                (3, b, (t, p) => t.MinNormalizedHealth = p ? 0.25f : 0.26f, null),
                (4, b, (t, p) => t.BestStreak = p ? 50 : 49, null),
                (5, n, (t, p) => t.MinNormalizedHealth = p ? 1f : 0.99f, null),
                (6, b, (t, p) => s.TotalTracks = p ? 10 : 9, "9 / 10"),
                (7, b, (t, p) => t.TrackLength = p ? 300f : 299f, null),
                (8, b, (t, p) => t.BestDodgeStreak = p ? 30 : 29, null),
                (9, b, (t, p) => s.TotalTime = p ? 3600 : 3599, "3599 / 3600"),
                (10, Difficulty.Hardcore, (t, p) => { s.TotalTracks = 100; s.HardcoreTracks = p ? 25 : 24; }, "24 / 25"),
                (11, b, (t, p) => s.TotalPickups = p ? 1000 : 999, "999 / 1000"),
                (12, b, (t, p) => s.TotalCrashes = p ? 250 : 249, "249 / 250"),
                (13, b, (t, p) => s.TotalDodges = p ? 1000 : 999, "999 / 1000"),
                (14, b, (t, p) => s.TotalScore = p ? 1000000 : 999999, "999999 / 1000000"),
                (15, b, (t, p) => s.TotalMisses = p ? 500 : 499, "499 / 500"),
                (16, Difficulty.Insane, (t, p) => t.MinNormalizedHealth = p ? 1f : 0.99f, null),
            };
            foreach (var c in cases)
            {
                var award = h.Game.Awards.GetItem(c.Award - 1);
                foreach (var pass in new[] { false, true })
                {
                    // A health of 0.5 misses both health awards: award 3 needs 0.25 or lower, and
                    // awards 5 and 16 need full health, so only the Set action decides each case.
                    var track = new Ui.Track(h.Core.StarsSettings) { Finished = true, Difficulty = c.D, MinNormalizedHealth = 0.5f };
                    c.Set(track, pass);
                    // On the false pass the value sits one step short, for example a score of
                    // 49999 for award 2, and nothing completes; on the true pass the same award
                    // completes and is stored.
                    Assert.True(pass == award.CheckCompletion(s, track), award.Name);
                    Assert.Equal(pass, award.Collected);
                    Assert.Equal(pass, award.New);
                    Assert.Equal(pass, s.IsAchieved(c.Award));
                    // Per-track awards have no progress text (null); cumulative ones show "x / y"
                    // while missed and an empty string once collected.
                    Assert.Equal(pass ? (c.Progress == null ? null : "") : c.Progress, award.Progress);
                    // A collected award is not collected again.
                    Assert.False(pass && award.CheckCompletion(s, track));
                }
            }

            // The gates every kind shares: a finished track, success where asked, the lowest difficulty.
            PlayerPrefs.DeleteKey("Achievement2");
            PlayerPrefs.DeleteKey("Achievement4");
            var score = h.Game.Awards.GetItem(1);
            var streak = h.Game.Awards.GetItem(3);
            // ResetCompletion reloads the collected state from storage, so after the keys are
            // deleted, awards 2 and 4 count as not collected again.
            score.ResetCompletion(s);
            streak.ResetCompletion(s);
            Func<bool, bool, Difficulty, Ui.Track> make = (finished, failed, d) =>
                new Ui.Track(h.Core.StarsSettings) { Finished = finished, Failed = failed, Difficulty = d, Score = 60000, BestStreak = 60 };
            // The score award fails when the track is unfinished, when it failed, or when the
            // difficulty is below Normal.
            Assert.False(score.CheckCompletion(s, make(false, false, n)));
            Assert.False(score.CheckCompletion(s, make(true, true, n)));
            Assert.False(score.CheckCompletion(s, make(true, false, b)));
            Assert.False(score.Collected);
            // The streak award completes even on a failed track, so the success gate does not
            // apply to every kind.
            Assert.True(streak.CheckCompletion(s, make(true, true, b)));
            // An award whose details are open when it completes is not marked new.
            score.ShowDetails();
            // Insane is above the Normal minimum, so the score award completes here.
            Assert.True(score.CheckCompletion(s, make(true, false, Difficulty.Insane)));
            Assert.False(score.New);
        }
    }

    [Fact]
    public void GameCenterStorageFallsBackToPlayerPrefsWhileNotSignedIn()
    {
        using (var h = new Harness(null, 0))
        {
            var gc = new GameCenterAchievementsStorage();
            Assert.False(gc.Connected);
            Assert.False(gc.Connecting);
            // While not connected, writes go to the PlayerPrefs storage, so the harness's own
            // storage sees award 3 too.
            gc.SetAchieved(3);
            Assert.True(gc.IsAchieved(3));
            Assert.True(h.Core.AchievementsStorage.IsAchieved(3));
            var award = h.Game.Awards.GetItem(2);
            award.ResetCompletion(gc);
            Assert.True(award.Collected);

            // Signed in (raised by the test), a mapped award is read from the service's list only.
            GameCenterManager.RaisePlayerAuthenticated();
            Assert.True(gc.Connected);
            // Once signed in, only the service's list counts, and that list is empty until
            // achievements are loaded.
            Assert.False(gc.IsAchieved(3));
            GameCenterManager.RaiseAchievementsLoaded(new List<GameCenterAchievement>
            {
                new GameCenterAchievement { identifier = "StereoRideGreenHealth25", completed = true },
            });
            Assert.True(gc.IsAchieved(3));
            // Award 1 is not in the loaded list, so it stays not achieved.
            Assert.False(gc.IsAchieved(1));
            GameCenterManager.RaisePlayerLoggedOut();
            Assert.False(gc.Connected);
            // After logging out, reads go back to PlayerPrefs, where award 3 was saved before
            // sign-in.
            Assert.True(gc.IsAchieved(3));
            Assert.False(gc.IsAchieved(1));
        }
    }
}
