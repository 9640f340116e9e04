// The menus around the tracks: screens and their ad banner, settings, analytics, help, and the steering force
// Core reads from the platform's input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ui;
using UnityEngine;
using Xunit;

public class MenuTests
{
    // Runs the action with the console captured (the analytics stand-in writes there); returns what was written.
    internal static string Capture(Action action)
    {
        // Capture saves the current writer and puts it back in the finally block, so an action
        // that throws still leaves later output going to the real console rather than into this
        // StringWriter.
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(old); }
        // This is reached only when the action returns; if it throws, the exception propagates
        // after the console has been restored.
        return log.ToString();
    }

    [Fact]
    public void ScreenMovesRaiseTheTransitionAndItsEventAndTheBannerFollows()
    {
        using (var h = new Harness(o => o.Ads = "AdWhirl", 0))
        {
            var moves = new List<string>();
            // Each transition is recorded as "from>to", so the assertions below check both the
            // order of the transitions and how many were raised.
            h.Game.OnTransition += (from, to) => moves.Add(from + ">" + to);
            var log = Capture(() =>
            {
                h.Game.GoTo("Help");
                // The short wait lets frames run before the banner is checked, so the flags below
                // show the state after the screen change has been processed.
                h.Wait(0.05f);
            });
            Assert.Equal(new[] { "Menu>Help" }, moves);
            Assert.Contains("[Flurry] event: Screen_Help {From=Menu, To=Help}", log);
            Assert.True(h.Game.AdsVisible);
            Assert.True(AdWhirlBinding.BannerShown);

            // Only "Help>Menu" is added by these three moves. Going to the screen already shown
            // and going to Track through GoTo raise no transition, while the lower-case "menu"
            // still reaches Menu.
            h.Game.GoTo("Help");
            h.Game.GoTo("Track");
            h.Game.GoTo("menu");
            h.Wait(0.05f);
            Assert.Equal(new[] { "Menu>Help", "Help>Menu" }, moves);
            Assert.False(h.Game.AdsVisible);
            Assert.False(AdWhirlBinding.BannerShown);
        }
    }

    // Which screens may show the banner; Settings and ShipSelection only on a (scaled) height of 700 or more.
    [Fact]
    public void AdConstraintsPerScreenAndScreenSize()
    {
        // These screens show the banner at any screen size; Menu and every other state are left
        // out.
        var always = new[]
        {
            GameState.Credits, GameState.ControlsSelection, GameState.News, GameState.Help, GameState.SongSourceSelection,
            GameState.EmbeddedSongSelection, GameState.GameCenter, GameState.DifficultySelection, GameState.Win,
            GameState.Lose, GameState.Pause, GameState.TrackGeneration,
        };
        var tall = new[] { GameState.Settings, GameState.ShipSelection };
        using (var h = new Harness(o => o.Ads = "AdWhirl", 0))
        {
            // shown starts from Menu each time and uses the dedicated methods for Track, Pause,
            // Win and Lose. It runs one 60 fps frame, checks that the game's flag and the binding
            // agree, and returns whether the banner is visible.
            Func<GameState, bool> shown = state =>
            {
                h.Game.GoTo("Menu");
                if (state == GameState.Track) h.Game.GoToTrack();
                else if (state == GameState.Pause) h.Game.GoToPause();
                else if (state == GameState.Win) h.Game.GoToWin();
                else if (state == GameState.Lose) h.Game.GoToLose();
                else h.Game.GoTo(state.ToString());
                Assert.Equal(state, h.Game.GameState);
                EngineHost.Frame(1f / 60f);
                Assert.Equal(h.Game.AdsVisible, AdWhirlBinding.BannerShown);
                return h.Game.AdsVisible;
            };
            var states = (GameState[])Enum.GetValues(typeof(GameState));
            // Enum.GetValues returns the values in ascending order, so the filtered states come
            // out sorted and are compared with the sorted always list.
            Assert.Equal(always.OrderBy(s => s), states.Where(shown));
            EngineHost.SetScreenSize(1280, 720);
            // At 720 high, Settings and ShipSelection join the list; both sides are sorted because
            // Concat puts the tall screens last.
            Assert.Equal(always.Concat(tall).OrderBy(s => s), states.Where(shown).OrderBy(s => s));
            EngineHost.SetScreenSize(1280, 699);
            // At 699 the height is one below the threshold, so Settings loses the banner again.
            Assert.False(shown(GameState.Settings));
            // The UI root scales the screen: 480 high with a manual height of 720 counts as 720.
            EngineHost.SetScreenSize(800, 480);
            // Turning automatic off selects the manual height that the scaling in the comment
            // above depends on.
            h.Scene.UiRoot.automatic = false;
            Assert.True(shown(GameState.ShipSelection));
        }
    }

    [Fact]
    public void SettingsAreKeptAcrossRestartsAndVolumesReachTheSources()
    {
        using (var h = new Harness(null, 0))
        {
            var s = h.Game.Settings;
            // Touch is the control type before anything has been changed.
            Assert.Equal(ControlType.Touch, s.ControlType);
            s.SwitchToTiltControl();
            s.Sensitivity = 0.5f;
            s.SoundVolume = 0.25f;
            s.MusicVolume = 0.75f;
            h.Restart();
            // Settings is fetched again after the restart, so the values checked below come from
            // what was stored and not from the old object.
            s = h.Game.Settings;
            Assert.Equal(ControlType.Tilt, s.ControlType);
            Assert.Equal(0.5f, s.Sensitivity);
            // The volumes are read from the audio sources themselves, which shows the restored
            // settings are applied and not only kept.
            Assert.Equal(0.25f, h.Core.Track.EffectsSource.volume);
            Assert.Equal(0.75f, h.Core.MusicSource.volume);
            s.SwitchToTouchControl();
            s.MusicVolume = 0f;
            h.Wait(0.05f);
            Assert.Equal(0f, h.Core.MusicSource.volume);
            h.Restart();
            // A volume of 0 survives the restart as a real value, as does the switch back to
            // touch.
            Assert.Equal(ControlType.Touch, h.Game.Settings.ControlType);
            Assert.Equal(0f, h.Game.Settings.MusicVolume);
        }
    }

    // The session and GameStart: StartTests. A track's screens carry the song and difficulty (EventParamsGetter);
    // awards and purchases log their own events.
    [Fact]
    public void AnalyticsLogsTrackScreensAchievementsAndPurchases()
    {
        // MinSongLength 5 is what lets the short embedded test song be turned into a track.
        using (var h = new Harness(o => { o.Store = "PlayStore"; o.MinSongLength = 5; }, 8))
        {
            h.GenerateEmbeddedTrack();
            var song = h.Game.Songs.SelectedFile.FullPath;
            var log = Capture(() =>
            {
                h.Game.Difficulty = Difficulty.Beginner;
                h.Game.StartTrack();
                h.Wait(0.5f);
                // TestFinish(true) ends the track as a win, which gives the Track>Win screen
                // change logged below.
                h.Core.TestFinish(true);
                h.Wait(0.05f);
                h.Game.GoTo("Marketplace");
                h.Game.Buy(1);
                h.Game.ConfirmPurchase();
            });
            Assert.Equal(GameState.Marketplace, h.Game.GameState);
            // From=DifficultySelection shows that StartTrack leaves the screen
            // GenerateEmbeddedTrack stopped on. Only the Track and Win screens carry Song and
            // Difficulty; the Marketplace event has just From and To.
            Assert.Contains("Screen_Track {From=DifficultySelection, To=Track, Song=" + song + ", Difficulty=Beginner}", log);
            Assert.Contains("Screen_Win {From=Track, To=Win, Song=" + song + ", Difficulty=Beginner}", log);
            // "\r" is stripped so the check works with either line ending. The trailing newline
            // makes the event name exactly AchievementCompleted_1, so a longer name with the same
            // prefix would not match.
            Assert.Contains("[Flurry] event: AchievementCompleted_1\n", log.Replace("\r", ""));
            Assert.Contains("Screen_Marketplace {From=Win, To=Marketplace}", log);
            Assert.Contains("[Flurry] event: PurchaseStarted_" + h.Game.Products.GetItem(1).Id, log);
            Assert.Contains("[Flurry] event: PurchaseFinished_", log);
            // ConfirmPurchase completes the purchase started by Buy, so the in-progress flag is
            // clear again.
            Assert.False(h.Game.PurchaseInProgress);
        }
    }

    [Fact]
    public void HelpShowsARandomHintAndStepsAroundTheList()
    {
        using (var h = new Harness(null, 0))
        {
            var help = h.Game.Help;
            var seen = new HashSet<Hint>();
            // Each of the 30 visits to Help picks a random hint, which must also become the
            // selected item of the hint list.
            for (var i = 0; i < 30; i++)
            {
                h.Game.GoTo("Menu");
                h.Game.GoTo("Help");
                Assert.Same(help.RandomHint, help.Hints.SelectedItem);
                seen.Add(help.RandomHint);
            }
            Assert.True(seen.Count > 1);
            // Starting from index 0, one step forward gives 1. Two steps back then end at 0, so
            // stepping back from the first hint stays on it.
            help.Hints.SelectItem(0);
            help.SelectNextHint();
            Assert.Equal(1, help.Hints.SelectedIndex);
            help.SelectPrevHint();
            help.SelectPrevHint();
            Assert.Equal(0, help.Hints.SelectedIndex);
        }
    }

    // Core.GetSteeringForce: keys and mouse on the Windows player (no tilt sensor there), touches or tilt on a
    // handheld, all scaled by the sensitivity.
    [Fact]
    public void SteeringForcePerPlatformAndControlType()
    {
        using (var h = new Harness(null, 0))
        {
            h.Game.Settings.Sensitivity = 2f;
            EngineHost.SetKey(KeyCode.RightArrow, true);
            // With sensitivity 2 a held right arrow gives 40, and the left arrow gives -40.
            Assert.Equal(40f, h.Core.GetSteeringForce());
            EngineHost.SetKey(KeyCode.RightArrow, false);
            EngineHost.SetKey(KeyCode.LeftArrow, true);
            Assert.Equal(-40f, h.Core.GetSteeringForce());
            EngineHost.SetKey(KeyCode.LeftArrow, false);
            EngineHost.SetTouches(new Touch { position = new Vector2(800, 0), phase = TouchPhase.Stationary });
            // On this platform a touch is ignored, so the force is 0.
            Assert.Equal(0f, h.Core.GetSteeringForce());
            EngineHost.SetMousePosition(new Vector3(600, 100, 0));
            // The mouse at x 600 steers instead, giving 15.
            Assert.Equal(15f, h.Core.GetSteeringForce());
            h.Game.Settings.SwitchToTiltControl();
            EngineHost.SetAcceleration(new Vector3(0f, -1f, 0f));
            // Tilt control with a downward acceleration still gives the mouse's 15, because this
            // platform has no tilt sensor.
            Assert.Equal(15f, h.Core.GetSteeringForce());
        }
        using (var h = new Harness(o => o.Platform = RuntimePlatform.Android, 0))
        {
            EngineHost.SetKey(KeyCode.RightArrow, true);
            EngineHost.SetMousePosition(new Vector3(600, 100, 0));
            // On Android the held key and the mouse are both ignored.
            Assert.Equal(0f, h.Core.GetSteeringForce());
            EngineHost.SetTouches(
                new Touch { position = new Vector2(600, 0), phase = TouchPhase.Stationary },
                new Touch { position = new Vector2(0, 0), phase = TouchPhase.Moved },
                new Touch { position = new Vector2(800, 0), phase = TouchPhase.Began },
                new Touch { position = new Vector2(800, 0), phase = TouchPhase.Ended });
            Assert.Equal(-5f, h.Core.GetSteeringForce(), 4);
            h.Game.Settings.SwitchToTiltControl();
            EngineHost.SetAcceleration(new Vector3(0f, -3f, -4f));
            // Tilt reads the acceleration here: y -3 gives 24. With y flipped to 3 and the
            // sensitivity halved to 0.5, the force is -12, half of -24.
            Assert.Equal(24f, h.Core.GetSteeringForce(), 4);
            h.Game.Settings.Sensitivity = 0.5f;
            EngineHost.SetAcceleration(new Vector3(0f, 3f, -4f));
            Assert.Equal(-12f, h.Core.GetSteeringForce(), 4);
        }
    }
}
