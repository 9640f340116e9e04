// Jobs 7-10 (difficulty and ship, playing a track, pause/resume/restart/quit, finish) through the host's scene,
// and the rules they rest on: key frames, VariableSpeed, placeholders, patterns, the weighted choice, the totals.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class TrackTests
{
    // A harness with a generated track of an 8-second song, waiting on the difficulty screen.
    static Harness Ready(RuntimePlatform platform = RuntimePlatform.WindowsPlayer)
    {
        // MinSongLength 5 lets the 8-second embedded song be generated into a track. Platform sets
        // the runtime platform the game sees.
        var h = new Harness(o => { o.MinSongLength = 5; o.Platform = platform; }, 8);
        h.GenerateEmbeddedTrack();
        return h;
    }

    // Leaves one pattern enabled with the given rows (the last row comes first on the track, x = column - 2).
    static void OnlyPattern(Harness h, params string[] rows)
    {
        // Every pattern under the space generator is disabled, and the first one gets the rows, so
        // only that layout is placed on the track.
        var patterns = h.Core.SpaceGenerator.GetComponentsInChildren<Pattern>();
        foreach (var p in patterns)
            p.Enabled = false;
        patterns[0].Enabled = true;
        patterns[0].Data = rows;
    }

    static object Private(object o, string name)
    {
        // Reads a private instance field by reflection. A wrong name makes GetField return null,
        // and the GetValue call then throws NullReferenceException.
        return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static float Lane(Harness h)
    {
        // Returns the ship's lane position, with 0 for the middle. The cast requires _lane to be a
        // float.
        return (float)Private(h.Core.Track, "_lane");
    }

    static bool Drawn(Component c)
    {
        // Drawn means at least one mesh vertex is away from the origin. A mesh with no vertices,
        // or with every vertex at zero, does not count.
        return c.GetComponent<MeshFilter>().mesh.vertices.Any(v => v != Vector3.zero);
    }

    static bool Marked(HitMarksContainer marks, Color color)
    {
        // Compares red, green and blue only, so a label still matches while its alpha changes.
        return marks.GetComponentsInChildren<UILabel>().Any(l => l.color.r == color.r && l.color.g == color.g && l.color.b == color.b);
    }

    [Fact]
    public void DifficultyShipAndCharacterSetTheTrackAndItsBoosts()
    {
        using (var h = Ready())
        {
            var g = h.Game;
            // At start only the first ship is unlocked, and the stats are the base ones: 100
            // health, 0.5 regeneration, and no evasion or reaction.
            Assert.Equal(new[] { "Scout" }, g.UnlockedShips.Items.Select(s => s.Name));
            Assert.Equal(new[] { 100f, 0.5f, 0f, 0f }, new[] { g.Health, g.Regeneration, g.Evasion, g.Reaction });
            // ForceAllUnlocks makes ship 2 and character 2 selectable. The selected pair gives the
            // higher stats checked next.
            g.ForceAllUnlocks = true;
            g.UnlockedShips.SelectItem(2);
            g.UnlockedCharacters.SelectItem(2);
            Assert.Equal("Guardian", g.UnlockedShips.SelectedItem.Name);
            Assert.Equal(new[] { 170f, 3f, 0.2f, 0.2f }, new[] { g.Health, g.Regeneration, g.Evasion, g.Reaction });

            // A token one lane off the ship is reached only by the reaction boost; a rock on the ship's lane hits.
            OnlyPattern(h, "  2  ", "   X ");
            g.Difficulty = Ui.Difficulty.Hardcore;
            // The jump height is set on the Hardcore parameters before the start. The check below
            // shows the lanes renderer took it over when the track started.
            h.Core.Track._lanesRenderer.HardcoreParams.ShipJumpHeight = 0.7f;
            g.StartTrack();
            // Starting on Hardcore leaves 17 of the 20 energy.
            Assert.Equal(17, g.Energy);
            Assert.Equal(Ui.Difficulty.Hardcore, g.Track.Difficulty);
            Assert.Equal(170f, g.Track.MaxHealth);
            Assert.Equal("Ship3", h.Core.Track.GetComponentsInChildren<Ship>().Single().name);
            Assert.Equal(0.08f, h.Core.Track._lanesRenderer.TimeStep);
            Assert.Equal(0.7f, h.Core.Track._lanesRenderer.ShipJumpHeight);
            Assert.True(h.WaitFor(() => g.Track.Crashes == 1, 8));
            Assert.Equal(1, g.Track.Pickups);
            var health = g.Track.Health;
            // The crash on Hardcore takes health from 170 down to about 140.
            Assert.InRange(health, 139.9f, 140.2f);
            h.Wait(0.25f);
            // Regeneration of 3 per second over 0.25 s adds about 0.75, which falls inside 0.6 to
            // 0.9.
            Assert.InRange(g.Track.Health - health, 0.6f, 0.9f);
        }
    }

    [Fact]
    public void PlayingATrackSteersPicksUpScoresAndCrashes()
    {
        // Starts on Android for touch and tilt steering. The platform is switched to WindowsPlayer
        // later for keys and mouse.
        using (var h = Ready(RuntimePlatform.Android))
        {
            var g = h.Game;
            var t = g.Track;
            var track = h.Core.Track;
            // Template 0 is the token, so giving it the key X makes X a token in the rows below.
            h.Core.SpaceGenerator.ItemTemplates[0].Key = "X";
            // Read from the last row up, the layout is five tokens in the middle lane, then x,
            // taken as the combo breaker, then a 2 on that lane for the crash. After those come a
            // 2 two lanes left for the dodge, and a token two lanes left for the miss.
            OnlyPattern(h, "X    ", "2    ", "  2  ", "  x  ", "  X  ", "  X  ", "  X  ", "  X  ", "  X  ");
            g.StartTrack();
            Assert.Equal(Ui.GameState.Track, g.GameState);
            // This start leaves 18 of the 20 energy.
            Assert.Equal(18, g.Energy);
            Assert.True(h.Core.SpaceGenerator.SpaceContainer.childCount > 1);
            var ship = track.GetComponentsInChildren<Ship>().Single().transform;
            var start = ship.position;

            // The countdown: steering already moves the ship, the music waits.
            h.Wait(0.2f);
            Assert.Equal(2f, t.TimeToStart);
            Assert.False(t.InProgress);
            Assert.False(h.Core.MusicSource.isPlaying);
            Assert.NotEqual(start, ship.position);
            // Each way of steering moves right, then as far left, then stops.
            g.Settings.Sensitivity = 0.25f;
            // Applies one input to the right (d = 1), then to the left (d = -1), each held for the
            // given seconds and then released. Each direction must move the lane more than 0.3
            // that way. After both, the ship must be back within 0.01 of the middle.
            Action<Action<int>, float> steer = (input, seconds) =>
            {
                foreach (var d in new[] { 1, -1 })
                {
                    var lane = Lane(h);
                    input(d);
                    h.Wait(seconds);
                    input(0);
                    h.Wait(0.1f);
                    Assert.True((Lane(h) - lane) * d > 0.3f);
                }
                Assert.InRange(Lane(h), -0.01f, 0.01f);
            };
            // For touch, one touch at x = 800 or x = 0, either side of x = 400, steers right or
            // left, and no touch stops.
            steer(d => EngineHost.SetTouches(d == 0 ? new Touch[0] : new[] { new Touch { position = new Vector2(400 + 400 * d, 240), phase = TouchPhase.Stationary } }), 0.2f);
            g.Settings.ControlType = Ui.ControlType.Tilt;
            // For tilt, an acceleration y of -0.258 steers right and +0.258 steers left. At d = 0
            // the y is 0, so the ship stops.
            steer(d => EngineHost.SetAcceleration(new Vector3(0f, -0.258f * d, -1f)), 0.2f);
            g.Settings.ControlType = Ui.ControlType.Touch;
            EngineHost.SetPlatform(RuntimePlatform.WindowsPlayer);
            // Keys use sensitivity 0.1; touch, tilt and mouse use 0.25, each held for the same
            // time.
            g.Settings.Sensitivity = 0.1f;
            steer(d =>
            {
                EngineHost.SetKey(KeyCode.RightArrow, d > 0);
                EngineHost.SetKey(KeyCode.LeftArrow, d < 0);
            }, 0.2f);
            g.Settings.Sensitivity = 0.25f;
            // For the mouse, the pointer 266.7 right or left of x = 400 steers, and at the centre
            // it stops.
            steer(d => EngineHost.SetMousePosition(new Vector3(400 + 266.7f * d, 240f, 0f)), 0.2f);

            // The countdown ends within 3 s. The music starts, TimeToStart reaches 0, and both the
            // lane and firefly meshes are drawn.
            Assert.True(h.WaitFor(() => t.InProgress, 3));
            Assert.True(h.Core.MusicSource.isPlaying);
            Assert.Equal(0f, t.TimeToStart);
            Assert.True(Drawn(track._lanesRenderer) && Drawn(track.FireFlies));

            // Five tokens in a row double the multiplier; each token scored 200 before it.
            Assert.True(h.WaitFor(() => t.Pickups == 5, 4));
            // Five tokens at 200 each make 1000, and the fifth doubles the multiplier.
            Assert.Equal(new[] { 1000, 2, 5 }, new[] { t.Score, t.ScoreMultiplier, t.Streak });
            Assert.Contains(track.HitMarks.GetComponentsInChildren<UILabel>(), l => l.text == "200");
            // The combo breaker, taken, drops the multiplier first.
            Assert.True(h.WaitFor(() => t.Pickups == 6, 2));
            // The combo breaker resets the multiplier to 1 before scoring, so it adds 200 rather
            // than 400. That makes 1200, with the streak restarted at 1.
            Assert.Equal(new[] { 1200, 1, 1 }, new[] { t.Score, t.ScoreMultiplier, t.Streak });
            Assert.True(Marked(track.ComboBreakingMarks, Color.yellow));
            // A rock on the lane: damage, the streak broken, the camera shaken and the ship struck.
            Assert.True(h.WaitFor(() => t.Crashes == 1, 2));
            Assert.Equal(0, t.Streak);
            // The rock takes 20 of the 100 health, and MinNormalizedHealth keeps the low point of
            // 0.8.
            Assert.InRange(t.Health, 80f, 80.1f);
            Assert.Equal(0.8f, t.MinNormalizedHealth, 3);
            // The crash queues exactly one camera distortion and one ship distortion.
            Assert.Single((IList)Private(track, "_cameraDistortions"));
            Assert.Single((IList)Private(track, "_shipDistortions"));
            h.Wait(0.2f);
            // Regeneration of 0.5 per second over 0.2 s brings health back by about 0.1.
            Assert.InRange(t.Health, 80.08f, 80.2f);
            // A rock two lanes off is dodged, a token two lanes off is missed.
            Assert.True(h.WaitFor(() => t.Dodges == 1, 2));
            Assert.Equal(1, t.DodgeStreak);
            Assert.True(h.WaitFor(() => t.Misses == 1, 2));
            Assert.True(Marked(track.MissMarks, Color.red));
            // The dodge and the miss change neither the pickup count nor the crash count.
            Assert.Equal(6, t.Pickups);
            Assert.Equal(1, t.Crashes);
        }
    }

    [Fact]
    public void PauseResumeRestartAndQuitATrack()
    {
        using (var h = Ready())
        {
            var g = h.Game;
            var music = h.Core.MusicSource;
            g.StartTrack();
            // Waits out the countdown, then plays 0.5 s more so that track items exist in the
            // scene.
            Assert.True(h.WaitFor(() => g.Track.InProgress, 4));
            h.Wait(0.5f);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType(typeof(TrackItem)));

            g.Pause();
            Assert.Equal(Ui.GameState.Pause, g.GameState);
            Assert.False(music.isPlaying);
            var ship = h.Core.Track.GetComponentsInChildren<Ship>().Single().transform;
            // Saves the ship position, the music time and the count of judged tokens, to show that
            // nothing moves while paused.
            var (position, musicTime, score) = (ship.position, music.time, g.Track.Pickups + g.Track.Misses);
            h.Wait(1f);
            Assert.Equal((position, musicTime, score), (ship.position, music.time, g.Track.Pickups + g.Track.Misses));
            g.Resume();
            Assert.Equal(Ui.GameState.Track, g.GameState);
            h.Wait(0.1f);
            Assert.True(music.isPlaying);
            // 0.1 s after resuming, the music has advanced by about that much from where it
            // stopped.
            Assert.InRange(music.time - musicTime, 0.05f, 0.15f);
            Assert.NotEqual(position, ship.position);

            // The application goes to the background: the music is muted; back, the track waits paused.
            EngineHost.ApplicationPause(true);
            Assert.Equal(0f, music.volume);
            EngineHost.ApplicationPause(false);
            // Coming back does not resume by itself. The track stays paused until Resume, which
            // restores full volume.
            Assert.Equal(Ui.GameState.Pause, g.GameState);
            g.Resume();
            h.Wait(0.1f);
            Assert.Equal(1f, music.volume);

            // Restart charges energy again, from 18 to 16. It starts a new countdown with silent
            // music and no judged items.
            g.Restart();
            Assert.Equal(16, g.Energy);
            h.Wait(0.1f);
            Assert.Equal(Ui.GameState.Track, g.GameState);
            Assert.Equal(2f, g.Track.TimeToStart);
            Assert.False(music.isPlaying);
            Assert.Equal(0, g.Track.Pickups + g.Track.Misses);

            // The 3.5 s wait takes the restarted track past its countdown before quitting.
            h.Wait(3.5f);
            // Quit tears the track down. It is terminated, the music clip is released and the
            // generated space is emptied, and no items, ships or animations are left.
            g.Quit();
            Assert.Equal(Ui.GameState.Menu, g.GameState);
            Assert.True(h.Core.Track.Terminated);
            Assert.Null(music.clip);
            Assert.Equal(0, h.Core.SpaceGenerator.SpaceContainer.childCount);
            foreach (var type in new[] { typeof(TrackItem), typeof(Ship), typeof(SpaceObjectAnimation) })
                Assert.Null(UnityEngine.Object.FindObjectOfType(type));
            h.Wait(0.5f);
            Assert.Equal(Ui.GameState.Menu, g.GameState);
            // Quitting also drops the generated track, so starting again asks for a new one.
            g.StartTrack();
            Assert.Equal("Generate a track first.", g.Message);
        }
    }

    [Fact]
    public void FinishingSavesTheBestResultPerSongAndDifficultyAndALossNothing()
    {
        using (var h = Ready())
        {
            var g = h.Game;
            var t = g.Track;
            var stats = h.Core.AchievementsStorage;
            // A single token in the middle lane, where the unsteered ship stays, so every token is
            // taken.
            OnlyPattern(h, "  X  ");
            g.StartTrack();
            Assert.True(h.WaitFor(() => g.GameState != Ui.GameState.Track, 15));
            Assert.Equal(Ui.GameState.Win, g.GameState);
            Assert.True(t.Finished && !t.Failed);
            // With every token taken, the result is 1, or 100%. There is no earlier best, so
            // PrevResult is 0.
            Assert.Equal(new[] { 1f, 100f, 0f }, new[] { t.Result, t.ResultPercent, t.PrevResult });
            Assert.Equal(3, t.StarsCount);
            Assert.Equal(2, t.BonusEnergy);
            // The start left 18 energy, and the win's bonus of 2 brings it back to 20.
            Assert.Equal(20, g.Energy);
            var file = g.Songs.Recent.GetItem(0).File;
            Assert.Equal(1f, file.BestNormalResult);
            Assert.Equal(3, file.NormalStarsCount);
            Assert.Equal(1f, h.Core.Playlist.Tracks[0].BestNormalResult);
            // The first finished track sets the totals: one track, its length in whole seconds,
            // its score and its pickups, and no Hardcore track.
            Assert.Equal(new[] { 1, (int)t.TrackLength, t.Score, t.Pickups, 0 },
                new[] { stats.TotalTracks, stats.TotalTime, stats.TotalScore, stats.TotalPickups, stats.HardcoreTracks });
            Assert.True(t.Score > 0);
            Assert.Equal(t.Score, stats.HighScore);
            var best = t.Score;

            // Insane without steering into rocks: the health runs out, nothing is saved.
            OnlyPattern(h, "  2  ");
            g.Difficulty = Ui.Difficulty.Insane;
            g.Restart();
            // Restarting on Insane takes 4 of the 20 energy.
            Assert.Equal(16, g.Energy);
            Assert.True(h.WaitFor(() => g.GameState != Ui.GameState.Track, 15));
            Assert.Equal(Ui.GameState.Lose, g.GameState);
            Assert.True(t.Failed);
            // Three crashes empty the health, and the Insane best stays 0.
            Assert.Equal(new[] { 0f, 0f }, new[] { t.Health, h.Core.Playlist.Tracks[0].BestInsaneResult });
            Assert.Equal(3, t.Crashes);
            // Even 10 s after the loss, no track has been added to the totals.
            h.Wait(10f);
            Assert.Equal(1, stats.TotalTracks);

            // A worse result later keeps the best and reports it as the previous one.
            OnlyPattern(h, "  X  ", "X    ");
            g.Difficulty = Ui.Difficulty.Normal;
            g.Restart();
            Assert.True(h.WaitFor(() => g.GameState != Ui.GameState.Track, 15));
            Assert.Equal(Ui.GameState.Win, g.GameState);
            // Of the two rows, only the middle-lane token lies on the unsteered ship's lane, so
            // about half the tokens are taken. That gives a result near 0.5 and one star.
            Assert.InRange(t.Result, 0.4f, 0.6f);
            Assert.Equal(1, t.StarsCount);
            Assert.Equal(1f, t.PrevResult);
            Assert.Equal(1f, h.Core.Playlist.Tracks[0].BestNormalResult);
            Assert.Equal(2, stats.TotalTracks);
            // The weaker run's score does not replace the high score.
            Assert.Equal(best, stats.HighScore);
            // The star counts run as follows: 0.39 and 0 give none, 0.4 gives one, 0.7 gives two
            // and 0.9 gives three.
            Assert.Equal(new[] { 0, 0, 1, 2, 3 }, new[] { 0.39f, 0f, 0.4f, 0.7f, 0.9f }.Select(h.Core.GetStarsCount));
        }
    }

    [Fact]
    public void KeyFramesCurveThroughTheirFramesAndPlaceLanesAroundTheTube()
    {
        // Four frames a second apart on a straight line along z, growing wider.
        var widths = new[] { 0f, 3f, 9f, 12f };
        // Frames are at times 0 to 3, with points 10 apart along z and widths 0, 3, 9 and 12.
        var frames = Enumerable.Range(0, 4).Select(i => new KeyFrame
        {
            Time = i, BasePoint = new Vector3(0f, 0f, 10f * i), BaseDirection = Vector3.forward, BaseUp = Vector3.up,
            TrackWidth = widths[i], Roll = 1f, BaseColor = 0.9f, ColorRange = 0.2f,
        }).ToArray();
        // Warmup fills in the frames' derived curve data. It runs again below after Roll changes,
        // so the position queries see the new values.
        KeyFrame.Warmup(frames);
        // next carries a frame index between calls. The 1.25 s query lands a quarter of the way
        // into the 3-to-9 segment, giving 3 + 6 × 0.25 = 4.5 and leaving next at 1.
        int next = -1;
        // Control points a third of the span from each end, toward the neighbours: 3, 5, 7, 9 make a straight curve.
        Assert.Equal(4.5f, KeyFrame.GetTrackWidth(frames, 0, 1.25f, ref next), 4);
        Assert.Equal(1, next);
        Assert.Equal(9f, KeyFrame.GetTrackWidth(frames, 0, 2f, ref next), 4);
        Assert.Equal(0f, KeyFrame.GetTrackWidth(frames, 2, 0.5f, ref next));
        Assert.Equal(1, next);
        // GetStartFrame gives frame 0 for a time before the first frame and frame 2 for 2.5 s. It
        // gives the last frame, 3, past the end. Starting from frame 2, it goes back to frame 0
        // for 0.5 s.
        Assert.Equal(new[] { 0, 2, 3, 0 }, new[] { KeyFrame.GetStartFrame(frames, -1f, 0), KeyFrame.GetStartFrame(frames, 2.5f, 0),
            KeyFrame.GetStartFrame(frames, 9f, 0), KeyFrame.GetStartFrame(frames, 0.5f, 2) });
        // 0.9 ± 0.2 gives 0.7 as the lower end and 1.1 as the upper end, which is held at 1.
        Assert.Equal(new KeyValuePair<float, float>(0.7f, 1f), KeyFrame.GetColorRange(frames, 0, 1.5f, ref next));
        var mid = new KeyFrame(frames, 1.5f);
        Assert.Equal(15f, mid.BasePoint.z, 4);
        // Halfway between widths 3 and 9 is 6, and halfway between z = 10 and z = 20 is 15.
        Assert.Equal(6f, mid.TrackWidth, 4);
        // Past the last frame, the point holds at frame 3's z = 30, while Time keeps the requested
        // 7.
        var after = new KeyFrame(frames, 7f);
        Assert.Equal(new Vector3(0f, 0f, 30f), after.BasePoint);
        Assert.Equal(7f, after.Time);

        // A lane sits lane*width to the side on a flat track, halfway round a full tube it hangs over the centre upside down.
        Vector3 point = Vector3.zero, dir = Vector3.zero, up = Vector3.zero, rolled = Vector3.zero, extra = Vector3.zero;
        // Roll is cleared on the later frames, and Warmup is rerun, so the track is flat where the
        // next query looks.
        frames[2].Roll = frames[3].Roll = 0f;
        KeyFrame.Warmup(frames);
        // At 2.5 s, lane 2 with a lane width of 1 sits 2 to the side, at z = 25.
        KeyFrame.GetPosition(frames, 0, 2.5f, 2f, 1f, 12, 0f, 0f, ref point, ref dir, ref up, ref rolled, ref extra, ref next);
        Assert.True(Vector3.Distance(new Vector3(2f, 0f, 25f), point) < 1e-4f);
        // Lane 6 of 12 sides, on a full tube, is halfway round. The point sits above the centre,
        // rolled upside down, with the extra vector along x.
        KeyFrame.GetPosition(frames, 0, 0.5f, 6f, 1f, 12, 1f, 90f, ref point, ref dir, ref up, ref rolled, ref extra, ref next);
        Assert.True(Vector3.Distance(new Vector3(0f, 1f / Mathf.Sin(Mathf.PI / 12) + 1f, 5f), point) < 1e-3f);
        Assert.True(Vector3.Distance(-Vector3.up, rolled) < 1e-4f);
        Assert.True(Vector3.Distance(Vector3.right, extra) < 1e-4f);
        var fast = new Vector3(0f, 0f, 5f);
        // GetPositionFast, given an angle of π (a half turn) from the same base point at z = 5,
        // reproduces the point above.
        KeyFrame.GetPositionFast(6f, 1f, 12, Mathf.PI, Vector3.forward, Vector3.up, -Vector3.right, 1f, ref fast);
        Assert.True(Vector3.Distance(point, fast) < 1e-3f);

        // Round a corner the middle frame's curve leaves along the line it arrives on, from either overload.
        var corner = new[] { Vector3.zero, new Vector3(0f, 0f, 10f), new Vector3(10f, 0f, 10f) }
            .Select((p, i) => new KeyFrame { Time = i, BasePoint = p }).ToList();
        foreach (var warmup in new Action[] { () => KeyFrame.Warmup(corner), () => KeyFrame.Warmup(corner.ToArray()) })
        {
            // Control points are zeroed before each overload runs, so the second overload cannot
            // pass on the first one's results.
            corner[1].BasePoint_a1 = corner[1].BasePoint_b1 = Vector3.zero;
            warmup();
            // The leaving and arriving directions at the middle frame must match, so the curve has
            // no kink at the corner.
            var leaving = (corner[1].BasePoint_a1 - corner[1].BasePoint).normalized;
            var arriving = (corner[1].BasePoint - corner[1].BasePoint_b1).normalized;
            Assert.True(Vector3.Distance(leaving, arriving) < 1e-4f, leaving + " != " + arriving);
        }

        // A space path's turn is the angle between its entrance and exit directions, wherever the path lies.
        using (new Harness(null, 0))
        {
            var path = new GameObject("Path").AddComponent<SpacePath>();
            for (var i = 0; i < 2; i++)
            {
                var anchor = new GameObject(i.ToString()).AddComponent<KeyFrameAnchor>().transform;
                anchor.parent = path.transform;
                // Both anchors sit at x = 50, 20 apart along z, and the second is turned 90° about
                // y. The turn still comes out as 90 despite the offset.
                anchor.position = new Vector3(50f, 0f, 20f * i);
                anchor.localEulerAngles = new Vector3(0f, 90f * i, 0f);
            }
            Assert.Equal(90f, path.TurnAngle, 0.01f);
        }
    }

    [Fact]
    public void VariableSpeedCachesTimeAndDistance()
    {
        // A steady speed of 10 throughout.
        var steady = new VariableSpeed(0.1f, 10f, 10f);
        // Before CacheIntegratedData runs, the cached lookup answers 0.
        Assert.Equal(0f, steady.GetCachedTime(50f));
        steady.CacheIntegratedData(400);
        // At speed 10, 2.5 s covers 25, a distance of 50 takes 5 s, and a negative time gives 0.
        Assert.Equal(25f, steady.GetCachedDistance(2.5f), 2);
        Assert.Equal(5f, steady.GetCachedTime(50f), 2);
        Assert.Equal(0f, steady.GetCachedDistance(-1f));
        Assert.Equal(3f, steady.GetStartTimeBasedTime(2f, 30f), 2);

        // A rising speed: the cached answers agree with the slow integration, both ways.
        var rising = new VariableSpeed(0.1f);
        // Speeds run from 10 to 109, one added per 0.1 s step.
        for (var i = 0; i < 100; i++)
            rising.Add(10f + i);
        rising.CacheIntegratedData(400);
        foreach (var time in new[] { 0.35f, 2.5f, 7.77f })
        {
            var distance = rising.GetDistance(time);
            // The cached and integrated distances agree within 1% plus 0.01. Both time lookups
            // invert the distance back to the time.
            Assert.Equal(distance, rising.GetCachedDistance(time), distance * 0.01f + 0.01f);
            Assert.Equal(time, rising.GetCachedTime(distance), 0.02f);
            Assert.Equal(time, rising.GetTime(distance), 0.01f);
        }

        // At a steady speed the time warp between key frames is no warp at all.
        var warp = steady.CreateTimeWarp(new[] { -3f, 1f, 4f, 9f });
        // At constant speed the warp maps each time, including those between the key frames, to
        // itself.
        foreach (var time in new[] { 0.25f, 1f, 2.5f, 6f })
            Assert.Equal(time, warp.GetLerpedValue(time), 2);
        // In its last sample and past its end it holds the last value.
        Assert.Equal(warp.GetLerpedValue(warp.Length - 0.01f), warp.GetLerpedValue(warp.Length + 1f));
        // The held value lies within 0.15 of 9, the last key frame time.
        Assert.Equal(9f, warp.GetLerpedValue(warp.Length + 1f), 0.15f);
    }

    [Fact]
    public void PlaceholdersScoreRegularItemsAndJudgeEachOnce()
    {
        using (var h = new Harness(null, 0))
        {
            var track = h.Core.Track;
            var templates = h.Core.SpaceGenerator.ItemTemplates; // token, combo breaker, ice rock, lava rock
            Func<int, bool, ItemPlaceholder> passed = (template, hit) =>
            {
                var ph = new ItemPlaceholder(templates[template].gameObject, 1f, 0f, track, Vector3.zero, Vector3.one, Vector3.forward, Vector3.up);
                // Before its first Update, the placeholder has nothing to judge.
                Assert.Equal(ItemPassAction.Nothing, ph.Pass(hit));
                Assert.False(ph.Update(0f, 0f, 0f, Vector3.zero, -1f));
                // This is the judging pass, after the update.
                ph.Pass(hit);
                return ph;
            };
            // Each tuple holds template, hit, Result and MaxResult. A taken token scores 1 of 1, a
            // missed token 0 of 1, a dodged ice rock 1 of 1 and a hit lava rock 0 of 1. The combo
            // breaker scores 0 of 0, so it never counts toward the result.
            var cases = new[] { (0, true, 1, 1), (0, false, 0, 1), (2, false, 1, 1), (3, true, 0, 1), (1, true, 0, 0) };
            foreach (var (template, hit, result, max) in cases)
            {
                var ph = passed(template, hit);
                Assert.True(ph.Passed);
                Assert.Equal((result, max), (ph.Result, ph.MaxResult));
                // Judged once: a second pass gives nothing.
                Assert.Equal(ItemPassAction.Nothing, ph.Pass(!hit));
            }
            // The outcomes are a token taken or missed, a rock hit or dodged, and the combo
            // breaker taken. Missing the combo breaker does nothing.
            Assert.Equal(new[] { ItemPassAction.RegularPickup, ItemPassAction.Miss, ItemPassAction.RegularDamage, ItemPassAction.Dodge,
                ItemPassAction.ComboBreak, ItemPassAction.Nothing },
                new[] { (0, true), (0, false), (2, true), (2, false), (1, true), (1, false) }.Select(c =>
                {
                    var ph = new ItemPlaceholder(templates[c.Item1].gameObject, 1f, 0f, track, Vector3.zero, Vector3.one, Vector3.forward, Vector3.up);
                    ph.Update(0f, 0f, 0f, Vector3.zero, -1f);
                    return ph.Pass(c.Item2);
                }));
            // Far enough behind the ship the item is destroyed; the next update brings a fresh, unjudged one.
            var token = passed(0, true);
            var tokens = track.GetComponentsInChildren<SimpleToken>().Length;
            // A distance of 2.5 behind the ship puts the item past the limit. Update returns true,
            // and one token object is gone.
            Assert.True(token.Update(0f, 2.5f, 0f, Vector3.zero, -1f));
            Assert.Equal(tokens - 1, track.GetComponentsInChildren<SimpleToken>().Length);
            // Reset followed by a new Update places a fresh token that can be judged again.
            token.Reset();
            token.Update(0f, 0f, 0f, Vector3.zero, -1f);
            Assert.False(token.Passed);
            Assert.Equal(ItemPassAction.RegularPickup, token.Pass(true));
        }
    }

    [Fact]
    public void PatternWeightsFollowDifficultyRepeatsAndResonanceAndKeepTheWinding()
    {
        // A 16-second song: the track is 13 or 15 wide from 1.4 s to 11.6 s, narrower at its ends.
        using (var h = new Harness(o => o.MinSongLength = 5, 16))
        {
            h.GenerateEmbeddedTrack();
            var patterns = h.Core.SpaceGenerator.GetComponentsInChildren<Pattern>();
            var gate = patterns.Single(p => p.name == "Gate"); // Hardcore and Insane only
            gate.ConsistencyWeightBoost = 0.5f;
            gate.MaxRepeats = 2;
            gate.Circular = true;
            gate.CircularBoost = 2f;
            gate.GainResonanceValue = 0.5f;
            gate.GainBoost = 4f;
            // Only the weight inputs vary; the last three arguments stay 0.
            Func<Ui.Difficulty, Pattern, int, bool, float, float> weight = (d, prev, streak, circular, gain) =>
                gate.GetWeight(d, prev, streak, circular, gain, 0f, 0f, 0f);
            // On Normal the gate is excluded, with weight -1.
            Assert.Equal(-1f, weight(Ui.Difficulty.Normal, null, 0, false, 2f));
            // On Hardcore, with no previous pattern and a gain of 2, the gate has the base weight
            // 1.
            Assert.Equal(1f, weight(Ui.Difficulty.Hardcore, null, 0, false, 2f));
            // Following itself once on Insane adds the 0.5 consistency boost, giving 1.5. At the
            // second repeat it reaches MaxRepeats 2 and is excluded.
            Assert.Equal(1.5f, weight(Ui.Difficulty.Insane, gate, 1, false, 2f));
            Assert.Equal(-1f, weight(Ui.Difficulty.Insane, gate, 2, false, 2f));
            // After a different pattern, with the circular flag set, the weight is 1 + 2 = 3.
            Assert.Equal(3f, weight(Ui.Difficulty.Hardcore, patterns[0], 5, true, 2f));
            // A gain of 0.5, equal to the resonance value, adds the full boost, giving 1 + 4 = 5.
            // A gain of 0.8 adds 3.2, and a gain of 2 adds nothing.
            Assert.Equal(5f, weight(Ui.Difficulty.Hardcore, null, 0, false, 0.5f));
            Assert.Equal(4.2f, weight(Ui.Difficulty.Hardcore, null, 0, false, 0.8f), 4);

            // Only the two slides, two repeats each: the first one chosen sets the winding, the other never follows.
            foreach (var p in patterns)
            {
                // Only patterns with a winding stay enabled, each allowed two repeats.
                p.Enabled = p.Winding != 0;
                p.MaxRepeats = 2;
            }
            h.Game.StartTrack();
            var lanes = ((IList)Private(h.Core.Track, "_originalPlaceholders")).Cast<ItemPlaceholder>().Select(p => p.Lane).ToArray();
            // Six items make two placements of one three-lane slide, in one winding or the other.
            Assert.Contains(string.Join(",", lanes), new[] { "-1,0,1,-1,0,1", "1,0,-1,1,0,-1" });

            // A pattern 13 wide is placed where the track under its own rows is as wide, whatever comes later.
            OnlyPattern(h, "2           2");
            h.Core.TerminateTrack();
            h.Game.Restart();
            var times = ((IList)Private(h.Core.Track, "_originalPlaceholders")).Cast<ItemPlaceholder>().Select(p => p.Time).ToList();
            Assert.NotEmpty(times);
            // Every item time lies within the wide stretch from 1.4 to 11.6 s, with 0.1 s of
            // slack.
            Assert.All(times, t => Assert.InRange(t, 1.3f, 11.7f));
        }
    }

    [Fact]
    public void WeightedRandomChoiceSkipsNonPositiveWeightsAndFollowsTheRest()
    {
        // An empty weight list, or one with no positive weight, gives -1.
        Assert.Equal(-1, Core.RandomWeightedMatch(new float[0]));
        Assert.Equal(-1, Core.RandomWeightedMatch(new[] { 0f, -1f }));
        var counts = new int[4];
        // Of the positive weights 1 and 3, index 3 should take 3/4 of the 4000 picks, about 3000.
        for (var i = 0; i < 4000; i++)
            counts[Core.RandomWeightedMatch(new[] { 1f, 0f, -2f, 3f })]++;
        Assert.Equal(0, counts[1] + counts[2]);
        Assert.InRange(counts[3] / 4000f, 0.7f, 0.8f);
    }

    [Fact]
    public void HardcoreTotalsArePartOfTheTotalsAndOnlyAHigherScoreIsKept()
    {
        using (var h = new Harness(null, 0))
        {
            var s = new PrefsAchievementsStorage();
            var changes = 0;
            s.OnHighScoreChange += () => changes++;
            // The arguments are time, score, pickups, misses, crashes, dodges and a Hardcore flag,
            // as the totals below bear out.
            s.AddTrack(120, 500, 10, 2, 1, 3, false);
            s.AddTrack(45, 500, 4, 1, 2, 5, true);
            s.AddTrack(30, 620, 6, 0, 0, 1, true);
            // The totals add all three runs: time is 120 + 45 + 30 = 195, score is 500 + 500 + 620
            // = 1620, and pickups are 10 + 4 + 6 = 20.
            Assert.Equal(new[] { 3, 195, 1620, 20, 3, 3, 9 },
                new[] { s.TotalTracks, s.TotalTime, s.TotalScore, s.TotalPickups, s.TotalMisses, s.TotalCrashes, s.TotalDodges });
            // The Hardcore totals add only the two flagged runs: time is 45 + 30 = 75 and score is
            // 500 + 620 = 1120.
            Assert.Equal(new[] { 2, 75, 1120, 10, 1, 2, 6 },
                new[] { s.HardcoreTracks, s.HardcoreTime, s.HardcoreScore, s.HardcorePickups, s.HardcoreMisses, s.HardcoreCrashes, s.HardcoreDodges });
            Assert.Equal(620, s.HighScore);
            // The high score changed twice, to 500 and then to 620. The second 500 is not higher,
            // so it does not count.
            Assert.Equal(2, changes);
        }
    }
}
