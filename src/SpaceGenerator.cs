/*
 * Builds the space a track is flown through: the speed over the track from the music's global
 * intensity, and a path of pieces (SpacePath, PlanetPath, SatellitePathLink under this object)
 * cloned one after another into SpaceContainer, whose anchors become the key frames. It also hands
 * the patterns under it their item templates, chosen by weight from ItemTemplates.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Turns a track's analysed sound into flyable space. GenerateSpace samples a speed for each
/// SpeedSampleLength step of Duration, then lays pieces end to end until the path outruns the
/// distance flown plus FlyOutDistance, offering a satellite at each up or down shift and a plain or
/// planet piece otherwise. Each piece's anchors add key frames with their running distances. Once
/// the speed table is extended past the path's end, those distances become times, which fill each
/// frame's Time and unset colors and each placed piece's pivot time. Collect has to run before any
/// placement, and it does its work only once.
/// </summary>
public class SpaceGenerator : MonoBehaviour, IItemTemplatesProvider
{
    public TrackItem[] ItemTemplates;
    public Transform SpaceContainer;
    public float FlyOutDistance = 500f;
    public float SpeedSampleLength = 0.1f;
    public float ColorWindow = 5f;

    public float Duration;
    public Ui.Difficulty Difficulty;
    public float MinSpeed;
    public float MaxSpeed;
    public float ComboBreakersWeight;

    public List<KeyFrame> Path { get; private set; }
    public VariableSpeed VariableSpeed { get; private set; }
    public IList<Pattern> Patterns { get; private set; }

    private SpacePath[] _plainPaths;
    private PlanetPath[] _planetPaths;
    private SatellitePathLink[] _satellites;
    private PlanetLink[] _planetLinks;

    /// <summary>
    /// Parallel to _pivots: entry i is the piece whose pivot distance is _pivots[i], as Place adds
    /// to both.
    /// </summary>
    private readonly List<GameObject> _placed = new List<GameObject>();
    private readonly List<float> _pivots = new List<float>();
    /// <summary>
    /// Parallel to Path: the distance along the path of each key frame.
    /// </summary>
    private readonly List<float> _frameDistances = new List<float>();
    /// <summary>
    /// Time in seconds at which each satellite last spawned, used for its Cooldown and for
    /// ForceFirstSpawn.
    /// </summary>
    private readonly Dictionary<SatellitePathLink, float> _lastSpawns = new Dictionary<SatellitePathLink, float>();
    private bool _planetPlaced;
    /// <summary>
    /// Running length of the path laid so far; _endPosition and _endRotation are where and how the
    /// next piece attaches.
    /// </summary>
    private float _distance;
    private Vector3 _endPosition;
    private Quaternion _endRotation;
    private SpectralCharacteristic _density;
    private LevelsModifier _colorLevels;

    public GameObject GetItemTemplate(char c, float baseColor)
    {
        // Templates whose Key is null or lacks c get weight -1; a negative index from the match
        // yields null.
        var index = Core.RandomWeightedMatch(ItemTemplates.Select(t => t.Key != null && t.Key.IndexOf(c) >= 0
            ? t.GetWeight(Difficulty, c, baseColor, ComboBreakersWeight) : -1f));
        return index < 0 ? null : ItemTemplates[index].gameObject;
    }

    public void GenerateSpace(SpectralCharacteristic globalIntensity, SpectralCharacteristic density, SpectralCharacteristic gain,
        float[] upShifts, float[] downShifts)
    {
        ClearSpace();
        Collect();
        _density = density;
        // Maps the density's range over the whole track onto 0..1, clamped, for ColorAt.
        _colorLevels = new LevelsModifier { MinSource = density.Min, MaxSource = density.Max, MinTarget = 0f, MaxTarget = 1f, Clamp = true };

        // Speed follows the global intensity, its range over the track mapped onto MinSpeed..MaxSpeed.
        var speedLevels = new LevelsModifier
        {
            MinSource = globalIntensity.Min, MaxSource = globalIntensity.Max, MinTarget = MinSpeed, MaxTarget = MaxSpeed, Clamp = true
        };
        VariableSpeed = new VariableSpeed(SpeedSampleLength);
        var speed = MinSpeed;
        var totalDistance = 0f;
        // With speed 20 and a step of 0.1, each sample adds 2 to totalDistance; speed keeps the
        // last sample for the extension below.
        for (var t = 0f; t < Duration; t += SpeedSampleLength)
        {
            speed = speedLevels.Apply(globalIntensity.GetMacroValue(t));
            VariableSpeed.Add(speed);
            totalDistance += speed * SpeedSampleLength;
        }
        VariableSpeed.CacheIntegratedData(VariableSpeed.Count * 4);

        // Up shifts are tagged true and down shifts false; shifts at or after Duration are dropped
        // and the rest are ordered by time.
        var shifts = upShifts.Select(t => new KeyValuePair<float, bool>(t, true))
            .Concat(downShifts.Select(t => new KeyValuePair<float, bool>(t, false)))
            .Where(s => s.Key < Duration).OrderBy(s => s.Key).ToList();

        Path = new List<KeyFrame>();
        _frameDistances.Clear();
        _pivots.Clear();
        _lastSpawns.Clear();
        _planetPlaced = false;
        _distance = 0f;
        _endPosition = SpaceContainer.position;
        _endRotation = SpaceContainer.rotation;

        var target = totalDistance + FlyOutDistance;
        var nextShift = 0;
        while (_distance < target)
        {
            var shift = -1;
            // Consumes every shift already passed by the path's end; only the latest of them is
            // offered a satellite, so shifts that fall within one piece yield at most one.
            while (nextShift < shifts.Count && VariableSpeed.GetCachedDistance(shifts[nextShift].Key) <= _distance)
                shift = nextShift++;
            var satellite = shift < 0 ? null : PickSatellite(shifts[shift].Key, shifts[shift].Value);
            if (satellite != null)
                Place(satellite, Model(satellite.SatellitePrefab, "Satellite"));
            else if (!PlaceNext())
                break;
        }

        // Go on at the last speed past the path's end, so every frame's distance maps to a time.
        while (totalDistance < _distance + MaxSpeed * SpeedSampleLength)
        {
            VariableSpeed.Add(speed);
            totalDistance += speed * SpeedSampleLength;
        }
        // Cached again because samples were added after the first caching.
        VariableSpeed.CacheIntegratedData(VariableSpeed.Count * 4);

        for (var i = 0; i < Path.Count; i++)
        {
            var frame = Path[i];
            frame.Time = VariableSpeed.GetCachedTime(_frameDistances[i]);
            var color = ColorAt(frame.Time);
            // Negative BaseColor or ColorRange marks a frame whose color is left to the music: the
            // density levels within ColorWindow seconds of the frame's time.
            if (frame.BaseColor < 0f)
                frame.BaseColor = color.Average;
            if (frame.ColorRange < 0f)
                frame.ColorRange = (color.Max - color.Min) / 2f;
        }
        KeyFrame.Warmup(Path.ToArray());

        for (var i = 0; i < _placed.Count; i++)
        {
            // Each animation in a piece gets the track time at which the path reaches that piece's
            // pivot.
            foreach (var animation in _placed[i].GetComponentsInChildren<SpaceObjectAnimation>())
                animation.TrackPivotTime = VariableSpeed.GetCachedTime(_pivots[i]);
        }
    }

    public void ClearSpace()
    {
        foreach (var piece in _placed)
        {
            // Detached first because Destroy takes effect only at the end of the frame, while the
            // piece would still be a child of SpaceContainer.
            piece.transform.parent = null;
            Destroy(piece);
        }
        _placed.Clear();
    }

    private void Collect()
    {
        // Later calls reuse the first split; paths are told apart by type, planet and satellite
        // paths being SpacePath subtypes.
        if (_plainPaths != null)
            return;
        var paths = GetComponentsInChildren<SpacePath>();
        _plainPaths = paths.Where(p => !(p is PlanetPath) && !(p is SatellitePathLink)).ToArray();
        _planetPaths = paths.OfType<PlanetPath>().ToArray();
        _satellites = paths.OfType<SatellitePathLink>().ToArray();
        _planetLinks = GetComponentsInChildren<PlanetLink>();
        Patterns = GetComponentsInChildren<Pattern>();
        foreach (var pattern in Patterns)
            pattern.ItemTemplatesProvider = this;
    }

    private Range ColorAt(float time)
    {
        return _colorLevels.Apply(_density.GetMacroRange(time - ColorWindow, time + ColorWindow));
    }

    private bool HasPlanetPath(PlanetLink link)
    {
        var index = link.GetIndex(Difficulty);
        // The link's index for the current Difficulty must point into _planetPaths, or the link is
        // not offered.
        return index >= 0 && index < _planetPaths.Length;
    }

    // A plain piece or a planet, each equally likely; the first planet is a ForceFirstSpawn one if any.
    private bool PlaceNext()
    {
        // Candidates are all plain paths followed by all planet links; with 3 plain paths, index 4
        // means _planetLinks[1].
        var index = Core.RandomWeightedMatch(_plainPaths.Select(p => 1f)
            .Concat(_planetLinks.Select(l => HasPlanetPath(l) ? 1f : -1f)));
        if (index < 0)
            return false;
        if (index < _plainPaths.Length)
        {
            Place(_plainPaths[index], null);
            return true;
        }
        var link = _planetLinks[index - _plainPaths.Length];
        if (!_planetPlaced)
            link = _planetLinks.FirstOrDefault(l => l.ForceFirstSpawn && HasPlanetPath(l)) ?? link;
        _planetPlaced = true;
        Place(_planetPaths[link.GetIndex(Difficulty)], Model(link.PlanetPrefab, "Planet"));
        return true;
    }

    private SatellitePathLink PickSatellite(float time, bool up)
    {
        var baseColor = ColorAt(time).Average;
        var density = _density.GetMacroValue(time);
        // A satellite qualifies when it handles this shift direction and its Cooldown has passed
        // since its last spawn; others get -1.
        var weights = _satellites.Select(s => (up ? s.UpShift : s.DownShift)
            && (!_lastSpawns.ContainsKey(s) || time - _lastSpawns[s] >= s.Cooldown)
            ? s.GetWeight(Difficulty, baseColor, density) : -1f).ToArray();
        // Satellites with a positive weight that must spawn (ForceAllSpawns, or ForceFirstSpawn
        // and never spawned) are drawn from alone whenever one exists.
        var forced = weights.Select((w, i) => w > 0f && (_satellites[i].ForceAllSpawns
            || _satellites[i].ForceFirstSpawn && !_lastSpawns.ContainsKey(_satellites[i])) ? w : -1f).ToArray();
        var index = Core.RandomWeightedMatch(forced.Any(w => w > 0f) ? forced : weights);
        if (index < 0)
            return null;
        _lastSpawns[_satellites[index]] = time;
        return _satellites[index];
    }

    private static GameObject Model(GameObject prefab, string name)
    {
        return prefab != null ? (GameObject)Instantiate(prefab) : new GameObject(name);
    }

    // Clones the piece so its first anchor lies on the end of the path, turned as the last anchor.
    private void Place(SpacePath template, GameObject model)
    {
        var piece = (GameObject)Instantiate(template.gameObject);
        piece.transform.parent = SpaceContainer;
        _placed.Add(piece);
        var anchors = piece.GetComponent<SpacePath>().Anchors;
        var first = anchors[0].transform;
        // Quaternion.Inverse(piece rotation) * first.rotation is the first anchor's rotation
        // relative to the piece; undoing it under _endRotation turns that anchor to match the end
        // of the path.
        piece.transform.rotation = _endRotation * Quaternion.Inverse(Quaternion.Inverse(piece.transform.rotation) * first.rotation);
        // Runs after the rotation, so first.position already reflects it.
        piece.transform.position += _endPosition - first.position;
        if (model != null)
        {
            model.transform.parent = piece.transform;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
        }

        // The pivot defaults to the piece's start and moves to the last anchor marked Pivot.
        var pivot = _distance;
        for (var i = 0; i < anchors.Count; i++)
        {
            if (i > 0)
                _distance += Vector3.Distance(anchors[i - 1].transform.position, anchors[i].transform.position);
            if (anchors[i].Pivot)
                pivot = _distance;
            // The first anchor of a later piece lies on the previous piece's last one.
            if (i > 0 || Path.Count == 0)
            {
                Path.Add(anchors[i].KeyFrame);
                _frameDistances.Add(_distance);
            }
        }
        _pivots.Add(pivot);
        var last = anchors[anchors.Count - 1].transform;
        _endPosition = last.position;
        _endRotation = last.rotation;
    }
}
