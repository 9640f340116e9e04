// Visual components (job 19): each one's effect over frames of the engine stand-in, bound to the game's view
// model where it binds; the screen fader's fades and OnFadeFinish, and the scale booster.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test makes its own Harness and disposes it at the end, which resets the engine state and
/// deletes the temporary folder. Most pass 0 song seconds so no song file is written; the drawer
/// test asks for a 4 second song.
/// </summary>
public class ComponentTests
{
    /// <summary>
    /// One frame at 60 frames a second, the same step Harness.Wait and WaitFor use. Frames run here
    /// therefore line up with the frame counts those helpers produce.
    /// </summary>
    const float Dt = 1f / 60f;

    /// <summary>
    /// The parent is set before localPosition so the coordinates are taken in the parent's space.
    /// Set the other way round, reparenting would keep the world position and change the local one.
    /// </summary>
    static Transform Obj(Transform parent, string name, float x = 0f, float y = 0f, float z = 0f)
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        go.transform.localPosition = new Vector3(x, y, z);
        return go.transform;
    }

    /// <summary>
    /// Every component gets a fresh child object of its own, so components never share a transform
    /// unless a test adds them to one object on purpose.
    /// </summary>
    static T Add<T>(Transform parent, string name, float x = 0f, float y = 0f, float z = 0f) where T : Component
    {
        return Obj(parent, name, x, y, z).gameObject.AddComponent<T>();
    }

    // A parent left inactive, so that Awake runs once the test has set the inspector values and activates it.
    static Transform Inactive(Transform parent)
    {
        var go = new GameObject("Built");
        go.transform.parent = parent;
        go.SetActive(false);
        return go.transform;
    }

    /// <summary>
    /// An inclusive window of expected ± eps around the expected value, 1e-3 unless a wider
    /// tolerance is passed.
    /// </summary>
    static void Near(float expected, float actual, float eps = 1e-3f)
    {
        Assert.InRange(actual, expected - eps, expected + eps);
    }

    /// <summary>
    /// Euclidean distance under 1e-3. The message prints both vectors so a failure shows the miss.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 1e-3f, expected + " != " + actual);
    }

    /// <summary>
    /// The angle in degrees between two rotations is 2·acos(|dot|). The absolute value treats q and
    /// −q as the same rotation. Min(1) keeps rounding above 1 from making Acos return NaN. Example:
    /// identity against a 90° turn about z gives a dot of 0.7071 and 2·45° = 90°.
    /// </summary>
    static double Angle(Quaternion a, Quaternion b)
    {
        return 2 * Math.Acos(Math.Min(1, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * 180 / Math.PI;
    }

    /// <summary>
    /// Only r, g and b are compared through the vector check; alpha is ignored.
    /// </summary>
    static void Near(Color expected, Color actual)
    {
        Near(new Vector3(expected.r, expected.g, expected.b), new Vector3(actual.r, actual.g, actual.b));
    }

    [Fact]
    public void WinScreenFadesInRevealsTheResultAndFadesOut()
    {
        using (var h = new Harness(null, 0))
        {
            var root = Inactive(h.Scene.View.transform);
            // The fader's Path names the view model flag that shows and hides the screen; setting
            // track.Finished below drives it.
            var fader = root.gameObject.AddComponent<ScreenFaderBinding>();
            fader.Path = "Track.Finished";
            var result = Add<UILabel>(root, "Result");
            // Each part is a visibility binding with one UIWidget child, whose enabled flag the
            // test reads, and a ScaleBoosterComponent on the binding itself, whose scale the test
            // reads.
            Func<string, NguiVisibilityBinding> part = name =>
            {
                var v = Add<NguiVisibilityBinding>(root, name);
                Add<UIWidget>(v.transform, "Icon");
                v.gameObject.AddComponent<ScaleBoosterComponent>();
                return v;
            };
            var stars = part("Stars");
            var energy = part("Energy");
            var win = root.gameObject.AddComponent<WinAnimation>();
            win.Path = "Track.ResultPercent";
            win.screenFader = fader;
            win.audioSource = root.gameObject.AddComponent<AudioSource>();
            // 4410 samples at 44100 Hz, a mono clip one tenth of a second long.
            win.resultSound = AudioClip.Create("Result", 4410, 1, 44100, false);
            win.resultValue = result;
            win.resultFormat = "{0:0}";
            win.resultScaleBoost = result.gameObject.AddComponent<ScaleBoosterComponent>();
            win.starsVisibility = stars;
            win.starsScaleBoost = stars.GetComponent<ScaleBoosterComponent>();
            win.energyVisibility = energy;
            win.energyScaleBoost = energy.GetComponent<ScaleBoosterComponent>();
            // These short stage times let the whole reveal fit into about one second of frames, 64
            // frames in the waits below.
            win.resultFadeInTime = 0.1f;
            win.starsFadeInTime = 0.2f;
            win.energyFadeInTime = 0.3f;
            win.resultFadeInDuration = 0.4f;
            var panel = Add<UIPanel>(root, "List");
            var drag = panel.gameObject.AddComponent<UIDragObject>();
            var camera = panel.gameObject.AddComponent<UIDraggableCamera>();
            // The inner panel's link gets no Fader, yet the assertions expect it enabled and
            // disabled together with the others.
            panel.gameObject.AddComponent<PanelStateFaderLink>().Fader = fader;
            var inner = Add<UIPanel>(panel.transform, "Inner");
            inner.gameObject.AddComponent<PanelStateFaderLink>();
            var anchor = Add<UIAnchor>(root, "Anchor");
            anchor.gameObject.AddComponent<AnchorStateFaderLink>().Fader = fader;
            // The behaviours tied to the fader: disabled while it is hidden, enabled once it is
            // visible.
            Func<Behaviour[]> linked = () => new Behaviour[] { panel, drag, camera, inner, anchor };
            var track = h.Game.Track;
            // ResultPercent shown with "{0:0}" gives "80" for a result of 0.8. That is the count's
            // final value checked later.
            track.Result = 0.8f;
            root.gameObject.SetActive(true);

            // One frame after activation, before Finished is set: nothing is shown yet and every
            // linked behaviour is off.
            EngineHost.Frame(Dt);
            Assert.False(fader.Visible);
            Assert.Equal(0f, result.alpha);
            Assert.All(linked(), b => Assert.False(b.enabled));

            track.Finished = true;
            // 0.15 s is 9 frames. The result label is half faded in (alpha 0.5 ± 0.02) while the
            // fader does not yet report Visible.
            h.Wait(0.15f);
            Near(0.5f, result.alpha, 0.02f);
            Assert.False(fader.Visible);
            // Round(10) gives 10 more frames, 19 in all, about 0.32 s. The fader now reports
            // Visible, alpha is 1, the links are on and the count still reads "0".
            h.Wait(0.15f + Dt);
            Assert.True(fader.Visible);
            Near(1f, result.alpha);
            Assert.All(linked(), b => Assert.True(b.enabled));
            Assert.Equal("0", result.text);
            Assert.False(stars.GetComponentInChildren<UIWidget>().enabled);

            // The result is boosted with its sound, then counts up; stars and energy follow.
            h.Wait(0.15f);
            // At 28 frames, about 0.47 s, the result is mid-boost between 1.2 and 1.5 times its
            // scale, its sound plays, and the count is under way but below 80.
            Assert.InRange(result.transform.localScale.x, 1.2f, 1.5f);
            Assert.True(win.audioSource.isPlaying);
            Assert.InRange(int.Parse(result.text), 1, 79);
            Assert.False(stars.GetComponentInChildren<UIWidget>().enabled);
            // 36 more frames, 64 in all: the count has reached 80, both icons are on and every
            // boosted scale has settled back to one.
            h.Wait(0.6f);
            Assert.Equal("80", result.text);
            Assert.True(stars.GetComponentInChildren<UIWidget>().enabled);
            Assert.True(energy.GetComponentInChildren<UIWidget>().enabled);
            Near(Vector3.one, result.transform.localScale);
            Near(Vector3.one, energy.transform.localScale);

            track.Finished = false;
            // 0.35 s is 21 frames, enough for the fade out to hide the screen and switch the links
            // off again.
            h.Wait(0.35f);
            Assert.False(fader.Visible);
            Assert.Equal(0f, result.alpha);
            Assert.All(linked(), b => Assert.False(b.enabled));

            // Shown again, the reveal starts over.
            track.Finished = true;
            // After another 21 frames the text reads "0" and the energy icon is off, so the
            // earlier 80 and the shown icons were not kept.
            h.Wait(0.35f);
            Assert.Equal("0", result.text);
            Assert.False(energy.GetComponentInChildren<UIWidget>().enabled);
        }
    }

    [Fact]
    public void AnimationsFollowTimeAndTheViewModel()
    {
        using (var h = new Harness(null, 0))
        {
            var root = Inactive(h.Scene.View.transform);
            var pulse = Add<PulseAnimation>(root, "NewAwards");
            // With a Path the pulse follows the flag. It holds its own scale of 2 while the flag
            // is false, and one frame after the flag turns true it is expected at exactly 2.25.
            pulse.Path = "Track.NewAchievements";
            pulse.transform.localScale = Vector3.one * 2f;
            var always = Add<PulseAnimation>(root, "Always");
            var award = Add<NewAchievementAnimation>(root, "Award");
            var spinner = Add<ProgressSpinner>(root, "Spinner");
            spinner.Snap = 45f;
            var transition = Add<ScreenTransition>(root, "Transition");
            // Placed at x = 5, the item is expected at x = 0 after a frame. The small offset of
            // 0.5 set later is kept, and y and z stay as given.
            var item = Add<PlaylistItemsPositionHack>(root, "Item", 5f, 3f, 1f);
            var booster = Add<ScaleBoosterComponent>(root, "Booster");
            booster.transform.localScale = Vector3.one * 2f;
            var list = Add<CameraResettingItemsSourceBinding>(root, "Ships");
            list.Path = "UnlockedShips";
            // The list camera starts at y = 50 and is expected back at (0, 0, −10) after the first
            // frame.
            list.Camera = Add<Camera>(root, "ListCamera", 0f, 50f, -10f);
            list.DraggableCamera = list.Camera.gameObject.AddComponent<UIDraggableCamera>();
            var spring = list.Camera.gameObject.AddComponent<SpringPosition>();
            root.gameObject.SetActive(true);

            // Every expected value below is computed from this time, read before the frame runs.
            var t = Time.time;
            EngineHost.Frame(Dt);
            Near(Vector3.one * 2f, pulse.transform.localScale);
            // The always-on pulse has no Path. Its expected scale is 1 + 0.25·(sin(2πt/0.9) +
            // 1)/2, between 1 and 1.25 with a 0.9 s period; at t = 0 it is 1.125.
            Near(1f + 0.25f * (Mathf.Sin(t * Mathf.PI * 2f / 0.9f) + 1f) / 2f, always.transform.localScale.x);
            // The award's expected scale runs from 1 to 1.5 over one second; at t = 0 the phase is
            // 0.5, giving 1.25.
            Near(Mathf.Lerp(1f, 1.5f, (1f + Mathf.Sin(2f * Mathf.PI * t)) / 2f), award.transform.localScale.x);
            // The expected spinner turn is −180° a second about z, cut to 45° steps by the int
            // cast, which truncates toward zero. At t = 0.3, −54/45 = −1.2 truncates to −1, giving
            // −45°. The tolerance is half a degree.
            Assert.True(Angle(Quaternion.Euler(0f, 0f, 45f * (int)(-t * 180f / 45f)), spinner.transform.localRotation) < 0.5);
            Near(new Vector3(0f, 3f, 1f), item.transform.localPosition);
            Near(new Vector3(0f, 0f, -10f), list.Camera.transform.localPosition);

            h.Game.Track.NewAchievements = true;
            EngineHost.Frame(Dt);
            Near(Vector3.one * 2.25f, pulse.transform.localScale);
            h.Game.Track.NewAchievements = false;
            item.transform.localPosition = new Vector3(0.5f, 3f, 1f);
            booster.Boost();
            EngineHost.Frame(Dt);
            Near(Vector3.one * 2f, pulse.transform.localScale);
            Near(new Vector3(0.5f, 3f, 1f), item.transform.localPosition);

            // Boosted again on the way down, it still peaks at its own scale times the peak.
            booster.Boost();
            Near(Vector3.one * 3f, booster.transform.localScale);
            h.Wait(0.15f);
            Near(2f * 1.125f, booster.transform.localScale.x, 0.01f);
            h.Wait(0.2f);
            Near(Vector3.one * 2f, booster.transform.localScale);
            // The expected world rotation is 24·Dt radians, 0.4 rad or about 22.9°, about the up
            // axis, within half a degree.
            Assert.True(Angle(Quaternion.AngleAxis(24 * Dt * Mathf.Rad2Deg, Vector3.up), transition.transform.rotation) < 0.5);

            // A dragged list camera returns when the list is cleared or it strays sideways.
            list.Camera.transform.localPosition = new Vector3(0f, 40f, -10f);
            list.DraggableCamera.currentMomentum = new Vector2(3f, 4f);
            // There is no frame between this change and the checks. Changing the unlocked ships
            // list therefore resets the camera, clears the momentum and disables the spring at
            // once.
            h.Game.ForceAllUnlocks = true;
            Near(new Vector3(0f, 0f, -10f), list.Camera.transform.localPosition);
            Assert.Equal(Vector2.zero, list.DraggableCamera.currentMomentum);
            Assert.False(spring.enabled);
            // A sideways offset of 0.5 survives a frame with y kept at 40; an offset of 5 sends
            // the camera back to its start.
            list.Camera.transform.localPosition = new Vector3(0.5f, 40f, -10f);
            EngineHost.Frame(Dt);
            Assert.Equal(40f, list.Camera.transform.localPosition.y);
            list.Camera.transform.localPosition = new Vector3(5f, 40f, -10f);
            EngineHost.Frame(Dt);
            Near(new Vector3(0f, 0f, -10f), list.Camera.transform.localPosition);
        }
    }

    [Fact]
    public void ShipShowsItsEngineExplodesAndLocks()
    {
        using (var h = new Harness(null, 0))
        {
            var root = Inactive(h.Scene.Root.transform);
            var ship = root.gameObject.AddComponent<Ship>();
            ship._engineTrails = new[] { Add<ParticleSystem>(root, "Left"), Add<ParticleSystem>(root, "Right") };
            foreach (var trail in ship._engineTrails)
                trail.startColor = new Color(0.2f, 0.4f, 0.6f);
            ship._explosion = Add<ParticleSystem>(root, "Explosion");
            // Turned off here so that the explosion playing after Explode comes from that call,
            // not from activation.
            ship._explosion.playOnAwake = false;
            var model = Add<MeshRenderer>(root, "Model");
            var locked = Add<MeshRenderer>(root, "Locked");
            root.gameObject.SetActive(true);

            // No frame runs between these setters and the checks, so colour, size, speed and
            // lifetime are applied at once to both trails. The test reads trail 1 after the colour
            // and trail 0 after the boost.
            ship.EngineColor = Color.red;
            Near(new Color(1f, 0.2f, 0.2f), ship._engineTrails[1].startColor);
            ship.EngineBoost = 1f;
            Near(new Color(1f, 0.6f, 0.6f), ship._engineTrails[0].startColor);
            Near(new Vector3(2.5f, 6f, 7.5f), new Vector3(ship._engineTrails[0].startSize, ship._engineTrails[0].startSpeed, ship._engineTrails[0].startLifetime));
            Assert.True(ship.EngineTurnedOn);

            // Exploding turns the engine off, plays the explosion and shrinks the ship's root to
            // zero; Reset restores the scale and the engine.
            ship.Explode();
            Assert.False(ship.EngineTurnedOn);
            Assert.True(ship._explosion.isPlaying);
            Assert.Equal(Vector3.zero, root.localScale);
            ship.Reset();
            Assert.True(ship.EngineTurnedOn);
            Assert.Equal(Vector3.one, root.localScale);

            ship.SwitchToLockedModel();
            // The plain model must be both inactive and disabled, and the locked model both active
            // and enabled.
            Assert.False(model.gameObject.activeSelf || model.enabled);
            Assert.True(locked.gameObject.activeSelf && locked.enabled);
        }
    }

    [Fact]
    public void TrackEffectsMarksAndSpaceObjects()
    {
        using (var h = new Harness(null, 0))
        {
            var camera = h.Core.ShipFollower;
            var marks = h.Core.Track.HitMarks;
            var labels = marks.GetComponentsInChildren<UILabel>();
            // Unused labels are parked far above the view, at local y over 5000.
            Assert.All(labels, l => Assert.True(l.transform.localPosition.y > 5000f));
            var ahead = camera.transform.position + camera.transform.forward * 10f;
            marks.Hit(0f, 200, ahead, camera);
            marks.Miss(0.1f, Vector3.zero, camera);
            // At time 0.15 the hit from time 0 reads "200". It is at local (0, −125) with its own
            // z, its alpha is 1 − 0.14/0.3 ≈ 0.533, and its scale is 2.2 × 48 = 105.6. The miss
            // label is red.
            marks.UpdateLabels(0.15f);
            Assert.Equal("200", labels[0].text);
            Near(new Vector3(0f, -125f, labels[0].transform.position.z), labels[0].transform.localPosition);
            Near(1f - 0.14f / 0.3f, labels[0].alpha);
            Near(2.2f * 48f, labels[0].transform.localScale.x);
            Near(Color.red, labels[1].color);
            // This fills every remaining label, hitting at 0.1 s steps, so the next hit at 0.7
            // finds no free one.
            for (var i = 2; i < labels.Length; i++)
                marks.Hit(0.1f * i, i, ahead, camera);
            // All labels in use: the oldest is taken again; a label whose fades ended is parked.
            marks.Hit(0.7f, 7, ahead, camera);
            Assert.Equal("7", labels[0].text);
            // By time 2 every fade has ended and each label is back at its parked height.
            marks.UpdateLabels(2f);
            Assert.All(labels, l => Assert.True(l.transform.localPosition.y > 5000f));

            var effects = h.Core.Track.CameraSpaceEffects;
            var left = effects.RegularPickupBursters[0];
            // The left burster sits at screen point (200, 480) at depth 5 from the camera.
            Near(camera.ScreenToWorldPoint(new Vector3(200f, 480f, 5f)), left.transform.position);
            effects.BurstOnPickup(-2, Color.red, false);
            // With these arguments only the first burster emits, 30 particles, tinted (1, 0.1,
            // 0.1) from red.
            Assert.Equal(new[] { 30, 0 }, effects.RegularPickupBursters.Select(p => p.particleCount));
            Near(new Color(1f, 0.1f, 0.1f), left.startColor);
            EngineHost.SetScreenSize(1000, 480);
            EngineHost.Frame(Dt);
            // After resizing to 1000 × 480 the burster is expected at x = 250, a quarter of the
            // new width.
            Near(camera.ScreenToWorldPoint(new Vector3(250f, 480f, 5f)), left.transform.position);

            // The planet's colour preview: from cold to hot around its base colour.
            var planet = h.Scene.Root.GetComponentInChildren<PlanetLink>();
            Near(new Color(0f, 1f, 0.4f), planet.BaseColorPreview_From);
            Near(new Color(0.5f, 1f, 0f), planet.BaseColorPreview);
            Near(new Color(1f, 0.6f, 0f), planet.BaseColorPreview_To);

            var root = Inactive(h.Scene.Root.transform);
            var animation = root.gameObject.AddComponent<Animation>();
            animation.playAutomatically = false;
            // A 20 s clip that does not start by itself, so playback is whatever UpdateToTrack
            // starts.
            animation.clip = new AnimationClip { name = "Orbit", length = 20f };
            var space = root.gameObject.AddComponent<SpaceObjectAnimation>();
            space.LocalPivotTime = 10f;
            space.TrackPivotTime = 30f;
            var rails = Add<AsteroidRails>(root, "Rails");
            for (var i = 0; i < 4; i++)
                Obj(rails.transform, "Pack" + i);
            root.gameObject.SetActive(true);

            // Before the track pivot at 30 nothing plays. At 35 the clip time is 35 − 30 + 10 =
            // 15. At 50 the same sum gives 30, but the expected time is 20, the clip's length.
            space.UpdateToTrack(15f);
            Assert.False(animation.isPlaying);
            space.UpdateToTrack(35f);
            Assert.True(animation.isPlaying);
            Assert.Equal(15f, animation["Orbit"].time);
            space.UpdateToTrack(50f);
            Assert.Equal(20f, animation["Orbit"].time);

            // Rails launch packs up to the intensity's share, fly them in growing, and hold while paused.
            var packs = Enumerable.Range(0, 4).Select(i => rails.transform.GetChild(i)).ToArray();
            EngineHost.Frame(Dt);
            // Idle packs wait at z = −20 until the rails are enabled.
            Assert.All(packs, p => Assert.Equal(-20f, p.localPosition.z));
            rails.Enabled = true;
            rails.Intensity = 0.5f;
            EngineHost.Frame(Dt);
            var flying = packs.Where(p => p.localPosition.z >= 100f).ToArray();
            // Intensity 0.5 of four packs launches two, placed at z of 100 or more.
            Assert.Equal(2, flying.Length);
            var z = flying[0].localPosition.z;
            EngineHost.Frame(Dt);
            // In flight a pack moves toward smaller z with a scale above zero, while the other two
            // stay idle.
            Assert.True(flying[0].localPosition.z < z && flying[0].localScale.x > 0f);
            Assert.Equal(2, packs.Count(p => p.localPosition.z == -20f));
            rails.Paused = true;
            z = flying[0].localPosition.z;
            EngineHost.Frame(Dt);
            Assert.Equal(z, flying[0].localPosition.z);
        }
    }

    [Fact]
    public void LayoutFollowsTheScreenAndTheCamera()
    {
        using (var h = new Harness(null, 0))
        {
            var camera = h.Core.ShipFollower;
            var root = Inactive(h.Scene.UiRoot.transform);
            var strip = Add<MainMenuButtonsStripScale>(root, "Strip");
            strip.transform.localScale = Vector3.one * 2f;
            strip.ContentWidth = 1000;
            strip.ContentHeight = 300;
            var size = Add<DistanceBasedSizeAdjust>(root, "Sized");
            // Distance 15 lies halfway between 10 and 20, so the expected size is 1 + 0.5 × (3 −
            // 1) = 2. At 30, past the finish, it holds at 3.
            size.FadeStart = 10f;
            size.FadeFinish = 20f;
            size.StartSize = 1f;
            size.FinishSize = 3f;
            var anchor = Add<DraggableCameraAnchor>(root, "Anchor");
            anchor.sourceCamera = camera;
            // The anchor's expected local position is half the viewport's screen width across and
            // a quarter of its height down. The corners are 2 units to each side and 1 up and
            // down, 10 ahead of the camera.
            anchor.anchor = new Vector2(0.5f, 0.25f);
            var viewport = Add<UIViewport>(anchor.transform, "Viewport");
            viewport.topLeft = Obj(root, "TopLeft");
            viewport.bottomRight = Obj(root, "BottomRight");
            viewport.topLeft.position = camera.transform.position + camera.transform.rotation * new Vector3(-2f, 1f, 10f);
            viewport.bottomRight.position = camera.transform.position + camera.transform.rotation * new Vector3(2f, -1f, 10f);
            var drag = Add<UIDraggableCamera>(anchor.transform, "Camera", 0f, 40f, 0f);
            root.gameObject.SetActive(true);
            size.transform.position = camera.transform.position + camera.transform.forward * 15f;

            EngineHost.Frame(Dt);
            // The strip starts at scale 2 and is expected at 1.6 for this screen and a content
            // size of 1000 × 300.
            Near(Vector3.one * 1.6f, strip.transform.localScale);
            Near(2f, size.transform.localScale.x);
            Func<Vector3> expected = () =>
            {
                Vector3 a = camera.WorldToScreenPoint(viewport.topLeft.position), b = camera.WorldToScreenPoint(viewport.bottomRight.position);
                return new Vector3((b.x - a.x) * 0.5f, (a.y - b.y) * 0.25f, 0f);
            };
            Near(expected(), anchor.transform.localPosition);
            // The draggable camera, created at y = 40, is scrolled back to 0 by the first frame.
            Assert.Equal(0f, drag.transform.localPosition.y);

            // The list scrolls back when the anchor moved or the viewport's size changed, not when all stays.
            drag.transform.localPosition = new Vector3(0f, 40f, 0f);
            EngineHost.Frame(Dt);
            Assert.Equal(0f, drag.transform.localPosition.y);
            drag.transform.localPosition = new Vector3(0f, 40f, 0f);
            size.transform.position = camera.transform.position + camera.transform.forward * 30f;
            EngineHost.Frame(Dt);
            // A frame in which only the sized object moved leaves the scroll at 40.
            Assert.Equal(40f, drag.transform.localPosition.y);
            Near(3f, size.transform.localScale.x);

            EngineHost.SetScreenSize(1200, 480);
            EngineHost.Frame(Dt);
            // A new screen size scrolls the list back, moves the anchor to the new rectangle and
            // sets the strip to 2.
            Assert.Equal(0f, drag.transform.localPosition.y);
            Near(expected(), anchor.transform.localPosition);
            Near(Vector3.one * 2f, strip.transform.localScale);
            // With a fixed UI height of 960 and content 1200 high, the strip is expected back at
            // 1.6.
            h.Scene.UiRoot.automatic = false;
            h.Scene.UiRoot.manualHeight = 960;
            strip.ContentHeight = 1200;
            EngineHost.Frame(Dt);
            Near(Vector3.one * 1.6f, strip.transform.localScale);
        }
    }

    [Fact]
    public void CharacteristicDrawerDrawsOnlyWhileItsSourcePlays()
    {
        // The song lasts 4 seconds and the minimum length is 1, so the embedded song qualifies for
        // a track.
        using (var h = new Harness(o => o.MinSongLength = 1, 4))
        {
            h.GenerateEmbeddedTrack();
            var drawer = Add<CharacteristicDrawer>(h.Scene.View.transform, "Graph");
            drawer.Processor = h.Core.SoundProcessor;
            drawer.Source = Add<AudioSource>(h.Scene.Root.transform, "Song");
            drawer.Source.clip = h.Core.SoundProcessor.Clip;
            drawer.BeatsEnabled = drawer.ShiftsEnabled = true;
            // The private Color field holds the drawer's current colour; the checks read it after
            // each frame. It is white until the source plays.
            var color = typeof(CharacteristicDrawer).GetField("Color", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            EngineHost.Frame(Dt);
            Assert.Equal(Color.white, (Color)color.GetValue(drawer));
            // Playing, it draws the border, the curves, the pin, the beats and the shifts, the last in their colour.
            drawer.Source.Play();
            EngineHost.Frame(Dt);
            // With shifts drawn, the last colour is DownShiftColor. With beats and shifts off, the
            // last colour is the pin's.
            Assert.Equal(drawer.DownShiftColor, (Color)color.GetValue(drawer));
            drawer.ShiftsEnabled = drawer.BeatsEnabled = false;
            EngineHost.Frame(Dt);
            Assert.Equal(drawer.PinColor, (Color)color.GetValue(drawer));
            // The coherence graph draws the processor's coherence.
            drawer.Characteristic = CharacteristicDrawer.CharacteristicType.Coherence;
            var drawn = typeof(CharacteristicDrawer).GetMethod("GetCharacteristic", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The drawer returns the processor's own Coherence array, not a copy.
            Assert.Same(h.Core.SoundProcessor.Coherence, drawn.Invoke(drawer, null));
            // The range admits only a length of 4, the song's length in seconds.
            Assert.InRange(h.Core.SoundProcessor.Coherence.Length, 3.5f, 4.1f);
        }
    }
}
