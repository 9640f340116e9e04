// The host's scene: builds in code every GameObject and component the game expects, with the inspector
// values each job needs, on the engine stand-in. Models, textures and sounds are blank placeholders.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Defaults for every option: Main overwrites only those given on the command line, and Build reads
/// them once.
/// </summary>
public class SceneOptions
{
    public string DataPath = Path.Combine(Path.GetTempPath(), "host-data"); // persistentDataPath: PlayerPrefs, caches
    public string SongsPath = "songs";         // embedded songs: each "Artist - Title.wav" one clip
    public string LibraryPath = "library";     // the media library of the export stand-in
    /// <summary>
    /// Build trims and lowercases each comma-separated entry, so "StoreKit, Tapjoy" matches. A name
    /// not listed leaves that plugin's object inactive.
    /// </summary>
    public string Store = string.Empty;        // StoreKit, PlayStore, OllehKT, TStore, AppUp, Tapjoy (comma list)
    public string Ads = string.Empty;          // AdWhirl, Mocean, Tapjoy
    public RuntimePlatform Platform = RuntimePlatform.WindowsPlayer;
    public int Width = 800, Height = 480;
    // Core's tweakables, as one build or another would set them.
    public bool MarketplaceEnabled = true, ConfirmPurchases = true, CustomSongsEnabled = true;
    /// <summary>
    /// Copied unchanged onto Core.
    /// </summary>
    public int MinSongLength = 30, MaxSongLength = 1000;
}

/// <summary>
/// References kept after Build: Program reaches the view model through Core.
/// </summary>
public class Scene
{
    /// <summary>
    /// One ship template is made per name, in this order, and ShipsProvider.ships follows the same
    /// order.
    /// </summary>
    public static readonly string[] ShipModels = { "Ship1", "Ship2", "Ship3" };

    public GameObject Root;
    public Core Core;
    public NguiRootContext View;
    public UIRoot UiRoot;
    public AdsVisibilityDetector AdsDetector;

    // Resets the engine stand-in, then builds the scene inactive and activates it, so that every Awake
    // runs with its inspector values set, as when Unity loads a scene.
    public static Scene Build(SceneOptions o)
    {
        // The data path is made absolute before the reset, so a relative --data is resolved
        // against the current directory once, here.
        EngineHost.Reset(Path.GetFullPath(o.DataPath));
        EngineHost.SetPlatform(o.Platform);
        EngineHost.SetScreenSize(o.Width, o.Height);
        // Only non-Windows platforms get sensor readings: gravity straight through a device lying
        // flat, in landscape.
        if (o.Platform != RuntimePlatform.WindowsPlayer)
        {
            // A handheld device lies flat in landscape: its accelerometer reads gravity.
            EngineHost.SetAcceleration(new Vector3(0f, 0f, -1f));
            EngineHost.SetDeviceOrientation(DeviceOrientation.LandscapeLeft);
        }
        // This static setting is made before any component exists.
        ITunesExporter.LibraryFolder = Path.GetFullPath(o.LibraryPath);

        var s = new Scene { Root = new GameObject("Scene") };
        // While the root is inactive, components added below it do not run Awake; they all wake
        // together when it is activated at the end.
        s.Root.SetActive(false);
        var root = s.Root.transform;
        var templates = Obj("Templates", root);
        // Templates keeps its own inactive flag, so its contents stay inactive even after the root
        // is turned on.
        templates.SetActive(false);

        var camera = Obj("ShipFollower", root).AddComponent<Camera>();
        // The tag lets Camera.main find this camera.
        camera.tag = "MainCamera";

        var ui = Obj("UI", root);
        s.UiRoot = ui.AddComponent<UIRoot>();
        s.View = ui.AddComponent<NguiRootContext>();
        var languages = Path.Combine(AppContext.BaseDirectory, "Localization");
        // Each .txt file in a Localization folder beside the executable becomes one language named
        // by its file name, so English.txt becomes "English"; with no folder there are no
        // languages.
        ui.AddComponent<Localization>().languages = (Directory.Exists(languages) ? Directory.GetFiles(languages, "*.txt") : new string[0])
            .Select(f => new TextAsset(Path.GetFileNameWithoutExtension(f), File.ReadAllBytes(f))).ToArray();

        var ships = Obj("ShipsProvider", root).AddComponent<ShipsProvider>();
        ships.ships = ShipModels.Select(name => Ship(name, templates.transform)).ToArray();

        var space = Obj("Space", root);
        // The generator gets Space as its SpaceContainer and builds its item and model templates
        // under Templates.
        var generator = SpaceGenerator(root, templates.transform, space.transform);
        var sound = SoundProcessor(root, o.SongsPath);
        var track = Track(root, camera);

        s.Core = Obj("Core", root).AddComponent<Core>();
        var core = s.Core;
        core.Views = new[] { s.View };
        // Three ascending thresholds, each a fraction between 0 and 1.
        core.starsThresholds = new[] { 0.4f, 0.7f, 0.9f };
        // Default EnergySettings: 20 starting energy, and track costs of 1 to 4 by difficulty.
        core.EnergySettings = new EnergySettings();
        core.MinSongLength = o.MinSongLength;
        core.MaxSongLength = o.MaxSongLength;
        core.marketplaceEnabled = o.MarketplaceEnabled;
        core.confirmPurchases = o.ConfirmPurchases;
        core.customSongsEnabled = o.CustomSongsEnabled;
        core.ShipsProvider = ships;
        core.SoundProcessor = sound;
        core.SpaceGenerator = generator;
        core.Track = track;
        core.ShipFollower = camera;
        // Core and the track share one AudioSource, the track's "Music" source, which carries the
        // BASS streaming component.
        core.MusicSource = track.MusicSource;
        core.Flurry = Obj("Flurry", root).AddComponent<Flurry>();
        core.Flurry.AndroidKey = core.Flurry.IOSKey = "host";

        // An empty option splits to one empty entry that matches no name, so by default every
        // plugin object is built but inactive.
        var stores = o.Store.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToArray();
        var ads = o.Ads.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToArray();
        // Every plugin component exists whatever the options, so each Core reference is set; only
        // the active flag of its object depends on the lists.
        core.StoreKit = Plugin<StoreKit>(root, stores.Contains("storekit"));
        core.PlayStore = Plugin<PlayStore>(root, stores.Contains("playstore"));
        core.OllehKT = Plugin<OllehKT>(root, stores.Contains("ollehkt"));
        core.OllehKT.AppId = "host.app";
        core.OllehKT.Verbose = true;
        core.TStore = Plugin<TStore>(root, stores.Contains("tstore"));
        core.TStore.AppId = "host.app";
        core.AppUp = Plugin<AppUp>(root, stores.Contains("appup"));
        core.AppUp.Guid = "0x1,0x2,0x3,0x4";
        core.AppUp.UseDebugGuid = true;
        core.AppUp.Locale = "en";
        // This loop must run after these three plugins are created and before the catalogue below
        // reads their Id fields.
        foreach (var store in new Component[] { core.OllehKT, core.TStore, core.AppUp })
            ProductIds(store);
        // The six ids are the values ProductIds just wrote, from "host.adsfree" through
        // "host.bigenergypack".
        OllehKTIAPManager.Catalogue.AddRange(new[] { core.OllehKT.AdsFreeId, core.OllehKT.InfiniteEnergyId, core.OllehKT.UnlocksId,
            core.OllehKT.SmallEnergyPackId, core.OllehKT.MediumEnergyPackId, core.OllehKT.BigEnergyPackId });
        // Tapjoy is built active when named as either a store or an ad network, but AdsEnabled is
        // set only when it is named in --ads.
        core.Tapjoy = Plugin<Tapjoy>(root, stores.Contains("tapjoy") || ads.Contains("tapjoy"));
        core.Tapjoy.AppID = core.Tapjoy.AppSecretKey = "host";
        core.Tapjoy.AdsEnabled = ads.Contains("tapjoy");
        core.AdWhirl = Plugin<AdWhirl>(root, ads.Contains("adwhirl"));
        core.AdWhirl.PublisherId = "host";
        core.Mocean = Plugin<Mocean>(root, ads.Contains("mocean"));

        s.AdsDetector = Obj("AdsVisibilityDetector", root).AddComponent<AdsVisibilityDetector>();
        s.AdsDetector.core = core;
        // The UI root doubles as the detector's scale provider.
        s.AdsDetector.scaleAdjustProvider = s.UiRoot;

        // Activation runs Awake on every active component at once, with all the fields above
        // already set; inactive plugins and templates stay asleep.
        s.Root.SetActive(true);
        return s;
    }

    /// <summary>
    /// Places the new object at the given local position under parent, with no local rotation.
    /// </summary>
    static GameObject Obj(string name, Transform parent, float x = 0f, float y = 0f, float z = 0f)
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        go.transform.localPosition = new Vector3(x, y, z);
        go.transform.localRotation = Quaternion.identity;
        return go;
    }

    static T Plugin<T>(Transform root, bool active) where T : Component
    {
        // The active flag is set before the component is added. Because the root is still
        // inactive, the flag takes effect only at activation.
        var go = Obj(typeof(T).Name, root);
        go.SetActive(active);
        return go.AddComponent<T>();
    }

    // The Id, Name and Price inspector values of a store's six products.
    static void ProductIds(Component store)
    {
        // kinds and prices are parallel arrays: index 3 pairs SmallEnergyPack with 0.99$.
        string[] kinds = { "AdsFree", "InfiniteEnergy", "Unlocks", "SmallEnergyPack", "MediumEnergyPack", "BigEnergyPack" };
        string[] prices = { "1.99$", "9.99$", "0.99$", "0.99$", "1.99$", "3.99$" };
        for (var i = 0; i < kinds.Length; i++)
        {
            // For SmallEnergyPack this writes SmallEnergyPackId = "host.smallenergypack",
            // SmallEnergyPackName = "Small Energy Pack" (a space before each inner capital) and
            // SmallEnergyPackPrice = "0.99$".
            foreach (var (suffix, value) in new[] { ("Id", "host." + kinds[i].ToLowerInvariant()), ("Name", Regex.Replace(kinds[i], "\\B([A-Z])", " $1")), ("Price", prices[i]) })
                store.GetType().GetField(kinds[i] + suffix)?.SetValue(store, value);
        }
    }

    // A blank model: an empty mesh drawn with a plain material.
    static GameObject Model(string name, Transform parent, bool rendered = true)
    {
        var go = Obj(name, parent);
        go.AddComponent<MeshFilter>().mesh = new Mesh();
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material();
        // A model built with rendered false starts hidden, as the ship's Locked model does.
        renderer.enabled = rendered;
        return go;
    }

    static ParticleSystem Particles(string name, Transform parent, bool playOnAwake, float x = 0f, float y = 0f)
    {
        var particles = Obj(name, parent, x, y).AddComponent<ParticleSystem>();
        // playOnAwake decides whether the system starts by itself at activation.
        particles.playOnAwake = playOnAwake;
        return particles;
    }

    static Ship Ship(string name, Transform templates)
    {
        var go = Obj(name, templates);
        Model("Model", go.transform);
        Model("Locked", go.transform, false);
        var ship = go.AddComponent<Ship>();
        // Two trails sit one unit on either side of the ship's centre and play from the start; the
        // explosion waits to be played.
        ship._engineTrails = new[] { Particles("TrailLeft", go.transform, true, -1f), Particles("TrailRight", go.transform, true, 1f) };
        foreach (var trail in ship._engineTrails)
            trail.startColor = Color.gray;
        ship._explosion = Particles("Explosion", go.transform, false);
        return ship;
    }

    static SoundProcessor SoundProcessor(Transform root, string songsPath)
    {
        var go = Obj("SoundProcessor", root);
        // Neither audio component on this object starts on its own.
        go.AddComponent<AudioSource>().playOnAwake = false;
        // Only holds the Url of a song decoded through BASS, which the track then streams.
        go.AddComponent<BassStreamingAudioSource>().enabled = false;
        var sound = go.AddComponent<SoundProcessor>();
        // Sorting by path keeps the song order, and so each index into the parallel arrays below,
        // the same between runs.
        var files = Directory.Exists(songsPath) ? Directory.GetFiles(songsPath, "*.wav").OrderBy(f => f).ToArray() : new string[0];
        if (files.Length == 0)
            Debug.LogWarning("No embedded songs: no WAV files in " + Path.GetFullPath(songsPath));
        var clips = files.Select(f => new WWW("file://" + Path.GetFullPath(f)).GetAudioClip(false, false)).ToArray();
        // The name splits at the first " - " only: "A - B - Live" gives artist "A" and title "B -
        // Live". Without " - " the artist is empty and the whole name is the title.
        var names = files.Select(f => Path.GetFileNameWithoutExtension(f).Split(new[] { " - " }, 2, StringSplitOptions.None)).ToArray();
        sound.EmbeddedClips = clips;
        sound.EmbeddedArtists = names.Select(n => n.Length > 1 ? n[0] : string.Empty).ToArray();
        sound.EmbeddedTitles = names.Select(n => n[n.Length - 1]).ToArray();
        // Embedded songs get no cache files.
        sound.EmbeddedCacheFiles = new TextAsset[0];
        return sound;
    }

    static AudioSource Source(string name, Transform parent, bool bass)
    {
        var go = Obj(name, parent);
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // Only a source built with bass gets the streaming component, and its Url starts empty.
        if (bass)
            go.AddComponent<BassStreamingAudioSource>().Url = string.Empty;
        return source;
    }

    static LanesRenderer Lanes(GameObject go, Camera camera, int maxSprites)
    {
        // Lanes adds its mesh components to the object it is given, so FireFlies, which passes its
        // own object, gets them too.
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material();
        var lanes = go.AddComponent<LanesRenderer>();
        lanes.Camera = camera;
        lanes.MaxSprites = maxSprites;
        // Every difficulty keeps the renderer's own jump offset and heights.
        Func<float, LanesRendererParams> step = timeStep => new LanesRendererParams
            { TimeStep = timeStep, LanesJumpOffset = 0.5f, LanesJumpHeight = 0.5f, ShipJumpHeight = 0.5f };
        // The difficulties differ only in TimeStep, which shrinks from 0.15 for Beginner to 0.06
        // for Insane.
        lanes.BeginnerParams = step(0.15f);
        lanes.NormalParams = step(0.1f);
        lanes.HardcoreParams = step(0.08f);
        lanes.InsaneParams = step(0.06f);
        return lanes;
    }

    static HitMarksContainer Marks(string name, Transform parent)
    {
        var go = Obj(name, parent);
        // Six labels, Label0 to Label5, are created as children before the container component is
        // added.
        for (var i = 0; i < 6; i++)
            Obj("Label" + i, go.transform).AddComponent<UILabel>();
        return go.AddComponent<HitMarksContainer>();
    }

    static DifficultyDesc Difficulty(float minSpeed, float maxSpeed, float distance, float comboBreakers, int score, int damage)
    {
        // Scores and Damages each hold a single value.
        return new DifficultyDesc
        {
            MinSpeed = minSpeed, MaxSpeed = maxSpeed, MinItemsDistance = distance, ComboBreakersWeight = comboBreakers,
            Scores = new[] { score }, Damages = new[] { damage },
        };
    }

    static Track Track(Transform root, Camera camera)
    {
        var go = Obj("Track", root);
        var track = go.AddComponent<Track>();
        // All values rise with difficulty except item distance: speed ranges go from 20–40 to
        // 50–100, item distance from 0.6 down to 0.2, combo breaker weight from 0 to 0.6, and
        // score and damage from 100/10 to 500/50.
        track.Beginner = Difficulty(20f, 40f, 0.6f, 0f, 100, 10);
        track.Normal = Difficulty(30f, 60f, 0.4f, 0.2f, 200, 20);
        track.Hardcore = Difficulty(40f, 80f, 0.3f, 0.4f, 300, 30);
        track.Insane = Difficulty(50f, 100f, 0.2f, 0.6f, 500, 50);
        track.TimeWarpSampleLength = 0.1f;
        // The camera sits 3 units up and 10 behind, pitched 5 degrees.
        track.CameraOffset = new Vector3(0f, 3f, -10f);
        track.CameraPitch = 5f;
        track.HitMarks = Marks("HitMarks", go.transform);
        track.MissMarks = Marks("MissMarks", go.transform);
        track.ComboBreakingMarks = Marks("ComboBreakingMarks", go.transform);
        // The lane renderer takes 500 sprites; the fire flies' renderer of the same type takes 40.
        track._lanesRenderer = Lanes(Obj("Lanes", go.transform), camera, 500);
        var fireFlies = Obj("FireFlies", go.transform);
        track.FireFlies = fireFlies.AddComponent<FireFlies>();
        track.FireFlies.ParticlesRenderer = Lanes(fireFlies, camera, 40);
        var effects = Obj("CameraSpaceEffects", go.transform).AddComponent<TrackCameraSpaceEffects>();
        effects.BurstsEnabled = true;
        effects.Camera = camera;
        effects.BurstersDepth = 5f;
        // Two bursters sit at local (0.25, -1) and (0.75, 1), and neither plays on awake.
        effects.RegularPickupBursters = new[]
        {
            Particles("BurstLeft", effects.transform, false, 0.25f, -1f), Particles("BurstRight", effects.transform, false, 0.75f, 1f),
        };
        track.CameraSpaceEffects = effects;
        track.MusicSource = Source("Music", go.transform, true);
        track.EffectsSource = Source("Effects", go.transform, false);
        // Each placeholder clip is 4410 mono samples at 44100 Hz, so it lasts 0.1 s.
        track.PickupClip = AudioClip.Create("Pickup", 4410, 1, 44100, false);
        track.DamageClips = new[] { AudioClip.Create("Damage1", 4410, 1, 44100, false), AudioClip.Create("Damage2", 4410, 1, 44100, false) };
        return track;
    }

    /// <summary>
    /// Builds a template item under Templates with its pattern key and the actions taken on a hit
    /// and on a miss.
    /// </summary>
    static T Item<T>(string name, Transform templates, string key, ItemPassAction onHit, ItemPassAction onMiss) where T : TrackItem
    {
        var go = Obj(name, templates);
        var item = go.AddComponent<T>();
        item.Key = key;
        item.OnHit = onHit;
        item.OnMiss = onMiss;
        return item;
    }

    // A pickup-like item: a detachable part holding two spinning blank models.
    static void Spinner(TrackItem item, out Transform detachable, out Transform target1, out Transform target2)
    {
        // Both spinning targets are children of the detachable part, so moving that part carries
        // them.
        detachable = Obj("Detachable", item.transform).transform;
        target1 = Model("Core", detachable).transform;
        target2 = Model("Halo", detachable).transform;
    }

    static SimpleRock Rock(string name, Transform templates, float weightMul, float weightAdd)
    {
        // Every rock has key "12", deals regular damage on a hit and counts as dodged on a miss.
        var rock = Item<SimpleRock>(name, templates, "12", ItemPassAction.RegularDamage, ItemPassAction.Dodge);
        rock.DetachablePart = Obj("Detachable", rock.transform).transform;
        rock.MainModel = Model("Model", rock.DetachablePart).GetComponent<MeshRenderer>();
        rock.Particles = new[] { Particles("Debris", rock.transform, false) };
        rock.WeightMul = weightMul;
        rock.WeightAdd = weightAdd;
        return rock;
    }

    static Pattern Pattern(Transform parent, string name, int winding, params string[] data)
    {
        var pattern = Obj(name, parent).AddComponent<Pattern>();
        pattern.Data = data;
        pattern.Winding = winding;
        // The difficulties come from the parent's name split on '+', so "Normal+Hardcore+Insane"
        // gives three values. Each name parses case-sensitively and must match a Ui.Difficulty
        // name exactly.
        pattern.Difficulties = parent.name.Split('+').Select(d => (Ui.Difficulty)Enum.Parse(typeof(Ui.Difficulty), d)).ToArray();
        return pattern;
    }

    // A path piece: its anchors "0".."n" every step units, each turned by yaw and pitch degrees from the last.
    static T Piece<T>(string name, Transform parent, int anchors, float step, float yaw, float pitch, int pivot = -1) where T : SpacePath
    {
        var go = Obj(name, parent);
        var position = Vector3.zero;
        var rotation = Quaternion.identity;
        for (var i = 0; i < anchors; i++)
        {
            // Anchors are children named "0", "1" and so on, in order.
            var anchor = Obj(i.ToString(), go.transform).AddComponent<KeyFrameAnchor>();
            anchor.transform.localPosition = position;
            anchor.transform.localRotation = rotation;
            // The default pivot of -1 marks no anchor.
            anchor.Pivot = i == pivot;
            // Each step moves along the direction halfway through the coming turn, the chord of an
            // arc. With yaw 8 the second anchor lies 25 units out, 4 degrees off straight, and
            // faces 8 degrees round.
            position += rotation * Quaternion.Euler(pitch / 2f, yaw / 2f, 0f) * Vector3.forward * step;
            rotation = rotation * Quaternion.Euler(pitch, yaw, 0f);
        }
        // The path component is added after its anchor children exist.
        return go.AddComponent<T>();
    }

    static GameObject Animated(string name, Transform templates, float length)
    {
        var go = Model(name, templates);
        go.AddComponent<Animation>().clip = new AnimationClip { name = name, length = length };
        // The pivot time is at mid clip: 10 s for the 20 s planet and 5 s for the satellite.
        go.AddComponent<SpaceObjectAnimation>().LocalPivotTime = length / 2f;
        return go;
    }

    static SpaceGenerator SpaceGenerator(Transform root, Transform templates, Transform space)
    {
        var go = Obj("SpaceGenerator", root);
        var generator = go.AddComponent<SpaceGenerator>();
        generator.SpaceContainer = space;

        Transform t1, t2, d;
        // A token is picked up on a hit and counts as missed when passed; a combo breaker breaks
        // the combo on a hit and does nothing when passed.
        var token = Item<SimpleToken>("Token", templates, "Xx", ItemPassAction.RegularPickup, ItemPassAction.Miss);
        Spinner(token, out d, out t1, out t2);
        token.DetachablePart = d;
        token.RotationTarget1 = t1;
        token.RotationTarget2 = t2;
        var breaker = Item<ComboBreaker>("ComboBreaker", templates, "x", ItemPassAction.ComboBreak, ItemPassAction.Nothing);
        Spinner(breaker, out d, out t1, out t2);
        breaker.DetachablePart = d;
        breaker.RotationTarget1 = t1;
        breaker.RotationTarget2 = t2;
        // Template order: token, combo breaker, then the two rocks, whose weight multipliers have
        // opposite signs.
        generator.ItemTemplates = new TrackItem[] { token, breaker, Rock("IceRock", templates, -1f, 1.1f), Rock("LavaRock", templates, 1f, 0.1f) };

        var paths = Obj("Paths", go.transform).transform;
        // Straight, Left, Right and Climb all have 6 anchors 25 apart and differ only in the turn
        // per anchor: ±8 degrees of yaw or -5 of pitch.
        Piece<SpacePath>("Straight", paths, 6, 25f, 0f, 0f);
        Piece<SpacePath>("Left", paths, 6, 25f, -8f, 0f);
        Piece<SpacePath>("Right", paths, 6, 25f, 8f, 0f);
        Piece<SpacePath>("Climb", paths, 6, 25f, 0f, -5f);
        // The planet path has 9 anchors 30 apart, turning 10 degrees each, with its pivot on
        // anchor 4, the middle one.
        Piece<PlanetPath>("PlanetPath", paths, 9, 30f, 10f, 0f, 4);
        var planet = Obj("Planet", go.transform).AddComponent<PlanetLink>();
        planet.PlanetPrefab = Animated("PlanetModel", templates, 20f);
        planet.BaseColor = 0.5f;
        planet.ColorRange = 0.3f;
        planet.ForceFirstSpawn = true;
        // The satellite path has 7 anchors with its pivot on anchor 3, the middle one, turning -6
        // yaw and 3 pitch per anchor.
        var satellite = Piece<SatellitePathLink>("Satellite", paths, 7, 25f, -6f, 3f, 3);
        satellite.SatellitePrefab = Animated("SatelliteModel", templates, 10f);
        // The satellite is allowed on every difficulty.
        satellite.Difficulties = (Ui.Difficulty[])Enum.GetValues(typeof(Ui.Difficulty));
        satellite.UpShift = satellite.DownShift = true;
        satellite.Cooldown = 10f;
        satellite.BaseColorResonanceValue = satellite.DensityResonanceValue = 0.5f;
        satellite.BaseColorBoost = satellite.DensityBoost = 0.5f;

        var patterns = Obj("Patterns", go.transform).transform;
        // Each group's name lists its difficulties, which Pattern reads from the parent; the
        // harder groups add rows with rocks and breakers.
        var all = Obj("Beginner+Normal+Hardcore+Insane", patterns).transform;
        Pattern(all, "Center", 0, "  X  ");
        Pattern(all, "Left", 0, "X    ");
        Pattern(all, "Right", 0, "    X");
        // Every row is five characters wide. SlideRight and SlideLeft have Winding 1 and -1; all
        // other patterns have 0.
        Pattern(all, "SlideRight", 1, "   X ", "  X  ", " X   ");
        Pattern(all, "SlideLeft", -1, " X   ", "  X  ", "   X ");
        var harder = Obj("Normal+Hardcore+Insane", patterns).transform;
        Pattern(harder, "RockLeft", 0, "1 X  ");
        Pattern(harder, "RockRight", 0, "  X 2");
        Pattern(harder, "Breaker", 0, "  x  ", " X X ");
        Pattern(harder, "Block", 0, "X 2 X");
        var hardest = Obj("Hardcore+Insane", patterns).transform;
        Pattern(hardest, "Gate", 0, "12X21", "  X  ");
        Pattern(hardest, "Wall", 0, " 1 2 ", "X 1 X");
        return generator;
    }
}
