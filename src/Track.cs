/*
 * Runs one play session of a music-synced flight down a generated tube of lanes. Reset builds
 * everything from a processed sound and a generated space, in this order: key frames along the
 * path, a time warp, a jump profile, item placeholders and a beat-highlight table. Restart rewinds
 * the session. Update then advances a shared clock (_time) each frame through a state machine,
 * Reset → CountDown → Music → Completed or Failed. On each frame it keeps the clock synced to the
 * music, steers and places the ship and camera, refills a ring buffer of lane sprites, and turns
 * item contacts into score and health in Ui. The required call order is Init, then Reset, then
 * Restart, because Ui, the ship, the key frames and the lane buffers are created by those calls in
 * turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Track : MonoBehaviour
{
    /// <summary>
    /// Length in seconds of one sample in both the beat-highlight table and the jump profile. For
    /// example, a 180 s track gives (int)(180 / 0.01) = 18000 highlight entries.
    /// </summary>
    public const float BeatHighlightLength = 0.01f;
    
    /// <summary>
    /// Lifecycle of a run. Terminated is 0, so a freshly created component starts Terminated, and
    /// Update does nothing until Restart sets Reset.
    /// </summary>
    private enum State
    {
        Terminated = 0,
        Reset = 1,
        CountDown = 2,
        Music = 3,
        Completed = 4,
        Failed = 5
    }

    /// <summary>
    /// Maps real track time to path time. It is built from key frame times and read only through
    /// WarpTime.
    /// </summary>
    private SpectralCharacteristic _timeWarp;
    /// <summary>
    /// Elevation resampled every BeatHighlightLength seconds from 0 to TrackLength. GetJumpShift
    /// reads it at the queried time.
    /// </summary>
    private SpectralCharacteristic _jump;

    public bool DebugTrack;

    public float TimeWarpSampleLength;
    public float CameraHitShakeMagnitude = 3f;
    public float CameraHitShakeFrequency = .7f;
    public float CameraHitShakeDuration = 2f;
    public HitMarksContainer HitMarks;
    public HitMarksContainer MissMarks;
    public HitMarksContainer ComboBreakingMarks;
    public float ShipHitStrikeMagnitude = 3f;
    public float ShipHitStrikeDuration = 2f;
    public float ShipHitStrikeTime = .1f;
    public float ShipHitSpinDuration = 1f;
    public float ShipHitSpinFlips = 5f;

    public int LanesCount = 12;
    /// <summary>
    /// Countdown length in seconds. It is also the negative time of the lead-in key frame, which is
    /// where Restart puts _time.
    /// </summary>
    public float InitialCountdown = 3f;
    /// <summary>
    /// Seconds of path extrapolated past the end of the music. This is the span over which the ship
    /// eases to a stop and flies out.
    /// </summary>
    public float FinalFlyOutTime = 15f;
    public float PauseFadeOutSpeed = 2f;
    public float UnpauseFadeInSpeed = 2f;
    /// <summary>
    /// Items whose Time is more than this many seconds ahead of _time are not updated yet.
    /// </summary>
    public float ItemMaxTime = 5f;
    public float ItemMinTime = -1f;
    public float EngineBoostDuration = 0.2f;
    /// <summary>
    /// FlyOutMultiplier and FlyOutPower shape the forward push after the end: (FlyOutMultiplier *
    /// secondsPastEnd / FinalFlyOutTime) raised to FlyOutPower.
    /// </summary>
    public float FlyOutMultiplier = 1.8f;
    public int FlyOutPower = 16;
    /// <summary>
    /// Look-ahead in seconds for the point the ship faces.
    /// </summary>
    public float LookUpTime = .1f;
    /// <summary>
    /// The camera's jump height is sampled this many seconds in the past, so it follows the ship's
    /// jumps with a lag.
    /// </summary>
    public float CameraReactionTime = .2f;

    /// <summary>
    /// The three arrays are read together by index in Pickup and must have equal length. The streak
    /// thresholds must ascend. For example, a streak of 12 matches index 2 (threshold 10), giving
    /// multiplier 3 and a heal of 3.
    /// </summary>
    public int[] _multiplierStreaks = new[]{0, 5, 10, 20, 50};
    public int[] _multipliers = new[]{1, 2, 3, 5, 10};
    public float[] _bonusHeals = new[]{1f, 2f, 3f, 5f, 10f};
    
    /// <summary>
    /// Active hit effects. Each is removed once its Offset or Rotate call returns true.
    /// </summary>
    private List<Distortion> _cameraDistortions = new List<Distortion>();
    private List<Distortion> _shipDistortions = new List<Distortion>();
    private List<Rotation> _shipRotations = new List<Rotation>();

    /// <summary>
    /// Stats supplied by Reset. _health is reused as max health by Restart. _evasion narrows the
    /// lane window of damaging items, and _reaction widens it for pickups.
    /// </summary>
    private float _health;
    private float _regeneration;
    private float _evasion;
    private float _reaction;
    
    /// <summary>
    /// Track clock in seconds. It starts at -InitialCountdown, reaches 0 when the music starts and
    /// runs past TrackLength during fly-out.
    /// </summary>
    private float _time;
    /// <summary>
    /// _keyFrames is the full path, with lead-in, beat, filler and fly-out frames. _majorFrames
    /// holds only the beat frames.
    /// </summary>
    private KeyFrame[] _keyFrames = new KeyFrame[0];
    private KeyFrame[] _majorFrames = new KeyFrame[0];
    /// <summary>
    /// Lateral ship position in lane units, with 0 at the centre. UpdateLaneFromControls clamps or
    /// wraps it.
    /// </summary>
    private float _lane;
    private float _steeringRoll;
    /// <summary>
    /// A starting search index for key frame lookups. Reset and Restart set it back to 0.
    /// </summary>
    private int _startFrame;

    private bool _paused;

    public ISteeringForceProvider SteeringForceProvider;

    private State _state;
    public UnityEngine.AudioSource MusicSource;
    public UnityEngine.AudioSource EffectsSource;
    public AudioClip PickupClip;
    public AudioClip[] DamageClips;

    private Ship _ship;

    [SerializeField] public DifficultyDesc Beginner;
    [SerializeField] public DifficultyDesc Normal;
    [SerializeField] public DifficultyDesc Hardcore;
    [SerializeField] public DifficultyDesc Insane;

    private DifficultyDesc _difficulty;

    private List<ItemPlaceholder> _originalPlaceholders = new List<ItemPlaceholder>();
    private List<ItemPlaceholder> _placeholders = new List<ItemPlaceholder>();

    private float _density;
    private Color _trackColor;
    private float _beatBoost;
    private Vector3 _basePoint;
    private Vector3 _prevBasePoint;

    /// <summary>
    /// Set by Unpause or by large drift in debug mode. The next playing Music frame copies
    /// MusicTime into _time and clears it.
    /// </summary>
    private bool _syncRequired;

    private int _laneSpritesBufferSize = 1500;
    private Camera _camera;

    public LanesRenderer _lanesRenderer;
    public FireFlies FireFlies;
    public TrackCameraSpaceEffects CameraSpaceEffects;

    public Ui.Track Ui { get; private set; }
    public bool Terminated { get { return _state == State.Terminated; } }
    public bool Completed { get { return _state == State.Completed; } }
    public bool Failed { get { return _state == State.Failed; } }
    /// <summary>
    /// Pausing is allowed only in CountDown and Music, so Pause and Unpause return false in every
    /// other state.
    /// </summary>
    private bool PauseEnabled { get { return _state == State.CountDown || _state == State.Music; } }

    private Vector3Smoother _cameraUp = new Vector3Smoother(Vector3.up, 10000f, 10f);
    private List<SpaceObjectAnimation> _spaceObjectAnimations;

    private BassStreamingAudioSource _streamingSource;

    /// <summary>
    /// Displacement of the beat-path base point since the previous unpaused frame. Both points are
    /// updated in UpdateTrackColor.
    /// </summary>
    public Vector3 Velocity { get { return _basePoint - _prevBasePoint; } }
    public Color TrackColor { get { return _trackColor; } }

    /// <summary>
    /// Must run before Reset, because Reset and most other methods dereference Ui.
    /// </summary>
    public void Init(ISteeringForceProvider steeringForceProvider, Ui.IStarsSettings starsSettings) 
    {
        SteeringForceProvider = steeringForceProvider;
        Ui = new Ui.Track(starsSettings);
    }

    /// <summary>
    /// Caches the streaming component that MusicTime uses when MusicSource has no clip.
    /// </summary>
    private void Awake()
    {
        _streamingSource = MusicSource.gameObject.GetComponent<BassStreamingAudioSource>();
    }

    /// <summary>
    /// Returns true whenever pausing is allowed, even if the track is already paused. While paused,
    /// Update stops advancing _time.
    /// </summary>
    public bool Pause()
    {
        if (!PauseEnabled)
            return false;
        if (!_paused)
        {
            _paused = true;
            MusicSource.Pause();
        }
        return true;
    }

    /// <summary>
    /// Sets _syncRequired when resuming, so the first unpaused Music frame jumps _time to the music
    /// position instead of continuing from the frozen value.
    /// </summary>
    public bool Unpause()
    {
        if (!PauseEnabled)
            return false;
        if (_paused)
        {
            _paused = false;
            MusicSource.Play();
            _syncRequired = true;
        }
        return true;
    }

    /// <summary>
    /// Clones the ship template under this track with an identity local transform. It moves every
    /// object in the clone onto the track's layer and starts the engine. Each Reset creates a new
    /// ship this way.
    /// </summary>
    private Ship CreateShip(Ship shipTemplate)
    {
        var ship = ((GameObject)Instantiate(shipTemplate.gameObject)).GetComponent<Ship>();
        ship.transform.parent = transform;
        ship.transform.localPosition = Vector3.zero;
        ship.transform.localEulerAngles = Vector3.zero;
        ship.transform.localScale = Vector3.one;
        ship.name = shipTemplate.name;
        NguiUtils.ForObjectsSubTree(ship.gameObject, target => { target.layer = gameObject.layer; });
        ship.EngineTurnedOn = true;
        return ship;
    }

    /// <summary>
    /// Reads the times of _keyFrames, so it must run after GenerateKeyFrames.
    /// </summary>
    private void GenerateTimeWarp(VariableSpeed speed)
    {
        _timeWarp = speed.CreateTimeWarp(_keyFrames.Select(kf => kf.Time));
    }

    /// <summary>
    /// Steps from 0 to TrackLength in 0.01 s increments. For example, a 120 s track adds about
    /// 12000 samples.
    /// </summary>
    private void GenerateJump(SpectralCharacteristic elevation)
    {
        const float sampleLength = BeatHighlightLength;
        _jump = new SpectralCharacteristic(sampleLength);
        for (float v = 0; v < Ui.TrackLength; v += sampleLength)
            _jump.Add(elevation.GetValue(v, 2));
    }

    /// <summary>
    /// Times outside (0, TrackLength) pass through unchanged, so the countdown (for example -2) and
    /// fly-out times stay unwarped.
    /// </summary>
    private float WarpTime(float t)
    {
        if (t <= 0f || t >= Ui.TrackLength)
            return t;
        return _timeWarp.GetLerpedValue(t);
    }

    /// <summary>
    /// Copies the streaming Url only when both objects have streaming components and the sound's
    /// Url is non-empty. The clip is always assigned, and a null clip makes MusicTime use the
    /// streaming time.
    /// </summary>
    private void InitMusicSourceFrom(SoundProcessor sound)
    {
        var musicStream = MusicSource.GetComponent<BassStreamingAudioSource>();
        var soundStream = sound.GetComponent<BassStreamingAudioSource>();
        if (musicStream != null && soundStream != null && !string.IsNullOrEmpty(soundStream.Url))
            musicStream.Url = soundStream.Url;
        MusicSource.clip = sound.Clip;
    }

    /// <summary>
    /// Builds a whole run from scratch. The difficulty must be chosen before the generator is
    /// configured. GenerateSpace must run before GenerateKeyFrames, which reads its Path. Key
    /// frames must exist before the time warp, items and highlights, which all read them. Reset
    /// does not set _state, so Restart must follow it.
    /// </summary>
    public void Reset(SoundProcessor sound, SpaceGenerator spaceGenerator, Ship shipTemplate, Camera camera, Ui.Difficulty difficulty,
        float health, float regeneration, float evasion, float reaction)
    {
        Ui.FullPath = sound.FullPath;
        // The t0–t7 timestamps exist only for the timing log at the end.
        var t0 = Time.realtimeSinceStartup;
        _lanesRenderer.Reset(difficulty);
        Ui.Difficulty = difficulty;
        switch (difficulty)
        {
            case global::Ui.Difficulty.Beginner: _difficulty = Beginner; break;
            case global::Ui.Difficulty.Normal: _difficulty = Normal; break;
            case global::Ui.Difficulty.Hardcore: _difficulty = Hardcore; break;
            case global::Ui.Difficulty.Insane: _difficulty = Insane; break;
        }
        _health = health;
        _regeneration = regeneration;
        _evasion = evasion;
        _reaction = reaction;
        _ship = CreateShip(shipTemplate);
        _camera = camera;
        _paused = false;
        _startFrame = 0;
        _cameraDistortions.Clear();
        _shipDistortions.Clear();
        _shipRotations.Clear();
        FireFlies.Clear();
        InitMusicSourceFrom(sound);
        // This length drives the generator's duration and every sampling loop built below.
        var trackLength = sound.Ui.TrackLength;
        Ui.TrackLength = trackLength;
        spaceGenerator.Duration = trackLength;
        spaceGenerator.Difficulty = difficulty;
        spaceGenerator.MinSpeed = _difficulty.MinSpeed;
        spaceGenerator.MaxSpeed = _difficulty.MaxSpeed;
        spaceGenerator.ComboBreakersWeight = _difficulty.ComboBreakersWeight;
        var t1 = Time.realtimeSinceStartup;
        spaceGenerator.GenerateSpace(sound.GlobalIntensity, sound.Density, sound.Gain, 
            sound.UpShifts.ToArray(), sound.DownShifts.ToArray());
        _spaceObjectAnimations = spaceGenerator.SpaceContainer.GetComponentsInChildren<SpaceObjectAnimation>().ToList();
        var t2 = Time.realtimeSinceStartup;
        GenerateKeyFrames(sound, spaceGenerator.Path);
        var t3 = Time.realtimeSinceStartup;
        GenerateTimeWarp(spaceGenerator.VariableSpeed);
        GenerateJump(sound.Elevation);
        var t4 = Time.realtimeSinceStartup;
        GenerateItems(sound, spaceGenerator.Patterns, _difficulty.MinItemsDistance);
        var t5 = Time.realtimeSinceStartup;
        GenerateBeatHighlights();
        var t6 = Time.realtimeSinceStartup;
        Ui.IceAsteroidsIntensity = 0f;
        Ui.StoneAsteroidsIntensity = 0f;
        Ui.LavaAsteroidsIntensity = 0f;
        // Uses the health passed in as the maximum health for this run.
        ResetScores(health);
        ResetPlaceHolders();
        var t7 = Time.realtimeSinceStartup;
        UnityEngine.Debug.Log(string.Format("Track reset times: begin = {0}, gs = {1}, gkf = {2}, gtw = {3}, gi = {4}, gbh = {5}, rest = {6}",
            t1 - t0, t2 - t1, t3 - t2, t4 - t3, t5 - t4, t6 - t5, t7 - t6));
    }

    /// <summary>
    /// Builds the path as three parts. First, a lead-in frame at -InitialCountdown, extrapolated
    /// backwards from the first two path frames. Second, one major frame per kept beat, with filler
    /// frames so no gap exceeds 0.5 s. Third, a fly-out frame at TrackLength + FinalFlyOutTime,
    /// extrapolated forwards. The path needs at least two entries.
    /// </summary>
    private void GenerateKeyFrames(SoundProcessor sound, List<KeyFrame> path)
    {
        var beats = new List<KeyFrame>();
        var keyFrames = new List<KeyFrame>();

        var asteroids = path.ToArray();

        // The constructor time is replaced by -InitialCountdown. BasePoint continues the
        // path[1]→path[0] line backwards at the same speed. For example, points 10 units and 1 s
        // apart with a 3 s countdown put this frame 30 units before path[0].
        keyFrames.Add(new KeyFrame(asteroids, 0f) { Time = -InitialCountdown });
        keyFrames[keyFrames.Count-1].BasePoint = path[0].BasePoint + (path[0].BasePoint - path[1].BasePoint) * 
            InitialCountdown / (path[1].Time - path[0].Time);
        keyFrames[keyFrames.Count-1].BaseUp = path[0].BaseUp;
        // keyFrames[0] is the lead-in frame itself, so this direction points from it toward
        // path[0].
        keyFrames[keyFrames.Count-1].BaseDirection = (path[0].BasePoint - keyFrames[0].BasePoint).normalized;

        KeyFrame prev = null;

        for (var i = 0; i < sound.Beats.Count; i++)
        {
            var beatTime = sound.Beats[i];
            var beatPower = sound.BeatPowers[i];
            // Below Insane, beats weaker than InsaneBeatThreshold are dropped. Insane keeps every
            // beat.
            if (Ui.Difficulty < global::Ui.Difficulty.Insane && beatPower < sound.InsaneBeatThreshold)
                continue;
            
            // The same object goes into both keyFrames and beats, so any later change to it is
            // shared by both lists.
            var importantKeyFrame = new KeyFrame(asteroids, beatTime) {Major = true};
            var keyFrame = importantKeyFrame;

            if (prev != null)
            {
                // add keyframes in between
            
                var interval = keyFrame.Time - prev.Time;
            
                const float maxFrameInterval = 0.5f;
            
                // For example, a 1.2 s gap gives (int)(2.4) + 1 = 3 steps of 0.4 s, so fillers go
                // at +0.4 and +0.8. A 0.3 s gap gives 1 step and no fillers.
                var steps = (int)(interval / maxFrameInterval) + 1;
                var stepSize = interval / steps;
            
                for (var s = 1; s < steps; s++)
                {
                    var time = prev.Time + s * stepSize;
                    keyFrames.Add(new KeyFrame(asteroids, time));
                }
            }

            keyFrames.Add(keyFrame);

            beats.Add(importantKeyFrame);

            prev = keyFrame;
        }

        // With no kept beats, a frame at 0 makes sure the fly-out extrapolation below has three
        // frames to read.
        if (prev == null)
            keyFrames.Add(new KeyFrame(asteroids, 0f));

        // Extends the velocity of the last segment for FinalFlyOutTime seconds, the same way the
        // lead-in extends the first.
        keyFrames.Add(new KeyFrame(asteroids, Ui.TrackLength) {Time = Ui.TrackLength + FinalFlyOutTime});
        keyFrames[keyFrames.Count-1].BasePoint = keyFrames[keyFrames.Count-2].BasePoint + (keyFrames[keyFrames.Count-2].BasePoint - keyFrames[keyFrames.Count-3].BasePoint) * 
            FinalFlyOutTime / (keyFrames[keyFrames.Count-2].Time - keyFrames[keyFrames.Count-3].Time);
        keyFrames[keyFrames.Count-1].BaseUp = keyFrames[keyFrames.Count-2].BaseUp;
        keyFrames[keyFrames.Count-1].BaseDirection = (keyFrames[keyFrames.Count-2].BasePoint - keyFrames[keyFrames.Count-3].BasePoint).normalized;

        foreach (var kf in keyFrames)
        {
            // Roll = sin(t/2) + 0.8 lies in [-0.2, 1.8]. Truncating sin(t/4) * 3.01 gives -3..3,
            // so TrackWidth is an odd value from 5 to 17. For example, t = 0 gives 11.
            kf.Density = sound.Density.GetValue(kf.Time, 2);
            kf.Roll = Mathf.Sin(kf.Time / 2f) / 1f + .8f;
            kf.TrackWidth = 11 + 2 * (int) (Mathf.Sin(kf.Time / 4f) * 3.01f);
        }
        // smooth the first two and the last two key frames
        if (keyFrames.Count > 5)
        {
            for (var i = 0; i < 2; i++)
            {
                keyFrames[i].Density = keyFrames[2].Density;
                keyFrames[keyFrames.Count - 1 - i].Density = keyFrames[keyFrames.Count - 3].Density;
            }
        }

        _majorFrames = beats.ToArray();
        _keyFrames = keyFrames.ToArray();
        KeyFrame.Warmup(_keyFrames);
    }

    /// <summary>
    /// Rewinds to the lead-in time and stops the music; Update starts it again when _time reaches
    /// 0. It also resets items and scores, with _health as maximum, then allocates the lane buffers
    /// and rebuilds the highlights. It requires a prior Reset, because it uses _ship and
    /// _keyFrames[0].
    /// </summary>
    public void Restart()
    {
        _state = State.Reset;
        Ui.Finished = false;
        Ui.Failed = false;
        _time = _keyFrames[0].Time;
        _paused = false;
        _startFrame = 0;
        FireFlies.Clear();
        MusicSource.time = 0;
        MusicSource.Stop();

        ResetPlaceHolders();
        ResetScores(_health);
        _ship.Reset();
        InitLanesBuffers();
        GenerateBeatHighlights();
    }

    /// <summary>
    /// Sums Result and MaxResult over every original placeholder and returns their ratio clamped to
    /// [0, 1]. For example, 45 of 60 gives 0.75. A total of 0 is treated as 1.
    /// </summary>
    public float GetResult()
    {
        int total = 0, result = 0;
        foreach (var ph in _originalPlaceholders)
        {
            total += ph.MaxResult;
            result += ph.Result;
        }
        Debug.Log("Track Result: " + result + " of " + total);
        if (total < 1)
            total = 1;
        if (result > total)
            result = total;
        return result / (float)total;
    }

    /// <summary>
    /// Prefers the clip's playback time, then the streaming source's time, and otherwise returns 0.
    /// </summary>
    private float MusicTime
    {
        get
        {
            if (MusicSource.clip != null)
                return MusicSource.time;
            if (_streamingSource != null)
                return _streamingSource.time;
            return 0;
        }
    }

    /// <summary>
    /// Tears down a run. Setting Terminated makes Update return early. The ship is destroyed and
    /// _ship nulled, so playing again needs a new Reset, not just Restart.
    /// </summary>
    public void Terminate()
    {
        Debug.Log("Terminating track from inside");
        MusicSource.Stop();
        _state = State.Terminated;
        _keyFrames = new KeyFrame[0];
        _majorFrames = new KeyFrame[0];
        _lanesRenderer.Clear();
        Destroy(_ship.gameObject);
        _ship = null;
        Ui.InProgress = false;
        FireFlies.Clear();
        ClearItems();
    }

    /// <summary>
    /// Returns 0 when the major-frame index found for t is at or past the last one. Otherwise it
    /// returns the jump sample at t scaled by the ship or lane height, plus the matching offset.
    /// startFrame is used only in the NaN log message.
    /// </summary>
    private float GetJumpShift(float t, bool ship, ref int startFrame)
    {
        var frame = KeyFrame.GetStartFrame(_majorFrames, t, 0);
        if (frame >= _majorFrames.Length - 1)
            return 0f;
        
        var af = _majorFrames[frame];
        var bf = _majorFrames[frame + 1];

        var progress = Mathf.Abs(bf.Time - af.Time) < 0.001f ? 0f : (t - af.Time) / (bf.Time - af.Time);

        var shift = (Mathf.Cos(progress * Mathf.PI * 2f) + 1f)/2f;
        shift = _jump.GetValue(t, 0);
        var offset = ship ? _lanesRenderer.ShipJumpOffset : _lanesRenderer.LanesJumpOffset;
        var height = ship ? _lanesRenderer.ShipJumpHeight : _lanesRenderer.LanesJumpHeight;
        if (float.IsNaN(shift))
            Debug.Log(string.Format("GJS: aI = {0}, t = {1}, sF = {2}, aT = {3}, bT = {4}, s = {5}", 
                frame, t, startFrame, af.Time, bf.Time, progress));
        return shift * height + offset;
    }

    /// <summary>
    /// Besides the colour, this updates the base point (the source of Velocity), _beatBoost and
    /// _density. _beatBoost ramps from 0 to 1 over the last EngineBoostDuration seconds before the
    /// next major frame. For example, with 0.2 s and 0.05 s left, (0.2 - 0.05) / 0.2 = 0.75.
    /// </summary>
    private void UpdateTrackColor()
    {
        var majorStartFrame = 0;
        _prevBasePoint = _basePoint;
        var baseDirection = Vector3.zero;
        var baseUp = Vector3.zero;
        var baseNormal = Vector3.zero;
        var baseRollUp = Vector3.zero;
        KeyFrame.GetPosition(_majorFrames, 0, _time, 0f, _lanesRenderer.LaneWidth(0f), LanesCount, 
            0f, 0f, ref _basePoint, ref baseDirection, ref baseUp, ref baseNormal, ref baseRollUp, ref majorStartFrame);

        _beatBoost = 0f;

        if (majorStartFrame < _majorFrames.Length - 1)
        {
            var timeToNextMajor = _majorFrames[majorStartFrame + 1].Time - _time;
            _beatBoost = Mathf.Clamp01((EngineBoostDuration - timeToNextMajor) / EngineBoostDuration);
        }

        var frame = 0;
        _density = KeyFrame.GetDensity(_keyFrames, 0, _time, ref frame);
        var colorRange = KeyFrame.GetColorRange(_keyFrames, 0, _time, ref frame);
        // Density interpolates within the key frame's colour range before the heat colour is
        // looked up. Each channel is then floored at 0.01.
        _trackColor = Core.HeatColor(_density * (colorRange.Value - colorRange.Key) + colorRange.Key);
        _trackColor.r = Mathf.Max(0.01f, _trackColor.r);
        _trackColor.g = Mathf.Max(0.01f, _trackColor.g);
        _trackColor.b = Mathf.Max(0.01f, _trackColor.b);

        // The firefly tint is 40% of the way to white, rising to 80% at full beat boost.
        FireFlies.SetColor(Color.Lerp(_trackColor, Color.white, .4f + _beatBoost*.4f), _beatBoost);
    }

    /// <summary>
    /// Each shake starts at the current _time and lasts CameraHitShakeDuration seconds.
    /// </summary>
    private void ShakeCamera()
    {
        _cameraDistortions.Add(new Shaker(_time, CameraHitShakeMagnitude, 
            CameraHitShakeFrequency, CameraHitShakeDuration));
    }

    private void StrikeShip()
    {
        _shipDistortions.Add(new Strike(_time, ShipHitStrikeMagnitude, ShipHitStrikeDuration, ShipHitStrikeTime,
            _camera.transform.up, _camera.transform.right));
        _shipRotations.Add(new Rotation(_time, ShipHitSpinDuration, ShipHitSpinFlips));
    }

    /// <summary>
    /// Per-frame driver. Time and effects advance only when unpaused, but the ship and camera are
    /// placed even while paused. State transitions follow, and lanes and items are refreshed every
    /// frame.
    /// </summary>
    public void Update()
    {
        Ui.DebugString = string.Empty;
        if (_state == State.Terminated)
            return;

        if (!_paused)
        {
            _time += Time.deltaTime;
            UpdateTrackColor();
            if (_spaceObjectAnimations != null)
            {
                foreach (var o in _spaceObjectAnimations)
                    o.UpdateToTrack(_time);
            }
            FireFlies.UpdateSprites(Time.deltaTime);
            UpdateLaneFromControls();
            HitMarks.UpdateLabels(_time);
            MissMarks.UpdateLabels(_time);
            ComboBreakingMarks.UpdateLabels(_time);
            Regenerate(Time.deltaTime);
        }

        if (_state != State.Terminated)
        {
            CalculateShipBasePosition();
        }

        // Reset lasts a single frame: it publishes the countdown and switches to CountDown. For
        // example, _time = -2.4 shows 2.
        if (_state == State.Reset)
        {
            Ui.TimeToStart = Mathf.Max(0, (int)(-_time));
            _state = State.CountDown;
        }

        if (_state == State.CountDown)
        {
            Ui.TimeToStart = Mathf.Max(0, (int) (-_time));
            // The music starts on the first frame where _time reaches 0.
            if (_time >= 0)
            {
                MusicSource.Play();
                _state = State.Music;
                Ui.InProgress = true;
            }
        }

        if (_state == State.Music)
        {
            if (!_paused)
            {
                if (MusicSource.isPlaying)
                {
                    // _time is snapped to MusicTime during the first 2 s of music, after a sync
                    // request, or while the right mouse button is held. Otherwise it advances by
                    // deltaTime.
                    if (MusicTime < 2f || _syncRequired || Input.GetMouseButton(1))
                    {
                        _time = MusicTime;
                        _syncRequired = false;
                    }
                }

                InteractShipWithItems();
            }

            // Reaching TrackLength during Music counts as a win.
            if (_time >= Ui.TrackLength)
            {
                Finish(true);
            }
        }

        // A failed run keeps flying with the music playing until TrackLength. It then becomes
        // Completed, so the Failed property turns false and Completed turns true, while Ui.Failed
        // stays set.
        if (_state == State.Failed && _time >= Ui.TrackLength)
        {
            MusicSource.Stop();
            _state = State.Completed;
        }

        UpdateLanes();

        UpdateItems();

        // Releasing S plays the same camera shake and ship strike as a hit, without damage.
        if (Input.GetKeyUp(KeyCode.S))
        {
            ShakeCamera();
            StrikeShip();
        }

        // Shows the drift between _time and the music in milliseconds. A drift beyond 1000 ms
        // requests a resync.
        if (DebugTrack && MusicSource != null)
        {
            var msecs = (int)((_time - MusicTime) * 1000);
            if (Mathf.Abs(msecs) > 1000)
            {
                _syncRequired = true;
            }
            Ui.DebugString = string.Format("{0}", msecs);
        }
    }

    /// <summary>
    /// A win stops the music at once. A loss leaves it playing and sets Failed, which Update turns
    /// into Completed at the end of the track.
    /// </summary>
    public void Finish(bool win)
    {
        if (win)
        {
            MusicSource.Stop();
            _state = State.Completed;
            Ui.Failed = false;
            Ui.InProgress = false;
            Ui.Finished = true;
        }
        else
        {
            _state = State.Failed;
            Ui.Failed = true;
            Ui.InProgress = false;
            Ui.Finished = true;
        }
    }

    /// <summary>
    /// For each 0.01 s sample, finds the major interval that contains it. The highlight is 1 at a
    /// beat and falls linearly to 0 over AfterColorSize after the earlier beat and over
    /// BeforeColorSize before the next one. For example, 0.03 s after a beat with AfterColorSize
    /// 0.1 gives 1 - 0.3 = 0.7, if that side is nearer. A size near zero counts as distance 1,
    /// giving 0. Samples with beatIndex 0 or the last index stay 0.
    /// </summary>
    private void GenerateBeatHighlights()
    {
        _beatHighlights = new float[(int) (Ui.TrackLength/BeatHighlightLength)];
        var beatIndex = 0;
        for (var i = 0; i < _beatHighlights.Length; i++)
        {
            var s = i*BeatHighlightLength;
            while (beatIndex < _majorFrames.Length - 1 && s > _majorFrames[beatIndex + 1].Time)
                beatIndex++;
            if (beatIndex <= 0 || beatIndex >= _majorFrames.Length - 1)
            {
                _beatHighlights[i] = 0f;
            }
            else
            {
                var distAfter = _lanesRenderer.AfterColorSize > 0.001f
                    ? (s - _majorFrames[beatIndex].Time) / _lanesRenderer.AfterColorSize
                    : 1f;
                var distBefore = _lanesRenderer.BeforeColorSize > 0.001f
                    ? (_majorFrames[beatIndex + 1].Time - s) / _lanesRenderer.BeforeColorSize
                    : 1f;
                var distToBeat = Mathf.Min(distAfter, distBefore);
                _beatHighlights[i] = Mathf.Clamp01(1f - distToBeat);
            }
        }
    }

    /// <summary>
    /// Reallocates the buffers only when MaxSprites changes size. Every slot time is set to -10000,
    /// which is below any maxTime, so UpdateLanesPositions treats every slot as free. Generation
    /// restarts NearTimePlane before the lead-in.
    /// </summary>
    private void InitLanesBuffers()
    {
        _laneSpritesBufferSize = _lanesRenderer.MaxSprites;
        if (_lanesTimes == null || _lanesTimes.Length != _laneSpritesBufferSize)
            _lanesTimes = new float[_laneSpritesBufferSize];
        if (_lanesAlphas == null || _lanesAlphas.Length != _laneSpritesBufferSize)
            _lanesAlphas = new float[_laneSpritesBufferSize];
        if (_lanesPositions == null || _lanesPositions.Length != _laneSpritesBufferSize)
            _lanesPositions = new Vector3[_laneSpritesBufferSize];
        if (_lanesColors == null || _lanesColors.Length != _laneSpritesBufferSize)
            _lanesColors = new Color[_laneSpritesBufferSize];
        for (var i = 0; i < _lanesTimes.Length; i++)
            _lanesTimes[i] = -10000f;
        _lastLanesTime = -InitialCountdown - _lanesRenderer.NearTimePlane;
    }

    /// <summary>
    /// These parallel arrays form the lane sprite ring buffer. _laneSpriteIndex is the next slot to
    /// write, and _lastLanesTime is the time of the last generated row.
    /// </summary>
    private float[] _lanesTimes;
    private float[] _lanesAlphas;
    private Vector3[] _lanesPositions;
    private Color[] _lanesColors;
    private int _laneSpriteIndex;
    private float _lastLanesTime;
    public bool FullLanesUpdate;
    public float[] _beatHighlights = new float[0];
    public bool EnableLanesUpdate = true;

    /// <summary>
    /// Generates new sprite rows, recolours every sprite and passes the renderer the range of slots
    /// written this frame. FullLanesUpdate rebuilds the whole buffer every frame, starting from
    /// _time + NearTimePlane.
    /// </summary>
    private void UpdateLanes()
    {
        if (!EnableLanesUpdate)
            return;
        if (FullLanesUpdate)
        {
            InitLanesBuffers();
            _laneSpriteIndex = 0;
            _lastLanesTime = _time + _lanesRenderer.NearTimePlane;
        }
        var currentSpriteIndex = _laneSpriteIndex;
        UpdateLanesPositions();
        var lastSpriteIndex = _laneSpriteIndex;
        if (FullLanesUpdate)
            lastSpriteIndex = _laneSpritesBufferSize;

        var uiComplete = 1f;
        // Fades uiComplete from 1 to 0 over the last FarTimePlane seconds. For example, with a
        // plane of 4, a length of 100 and a time of 98, it is 1 - 2/4 = 0.5.
        if (_time > Ui.TrackLength - _lanesRenderer.FarTimePlane)
        {
            uiComplete = Mathf.Clamp01(1f - 
                (_time - (Ui.TrackLength - _lanesRenderer.FarTimePlane)) / _lanesRenderer.FarTimePlane);
        }

        for (var i = 0; i < _laneSpritesBufferSize; i++)
        {
            // Scales each sprite's time offset from the hit point by ColorSpeed before looking up
            // its highlight, which makes the colour wave run faster or slower than the track. A
            // ColorSpeed of 1 uses the sprite's own time.
            var fullBeatTime = _time + _lanesRenderer.ColorWaveHitOffset + 
                (_lanesTimes[i] - (_time + _lanesRenderer.ColorWaveHitOffset)) * _lanesRenderer.ColorSpeed;
            var beatIndex = (int)(fullBeatTime / BeatHighlightLength);
            var beatHighlight = beatIndex < 0 || beatIndex >= _beatHighlights.Length ? 0f : _beatHighlights[beatIndex];
            _lanesColors[i].r = _lanesRenderer.DefaultColor.r + (_trackColor.r - _lanesRenderer.DefaultColor.r) * beatHighlight;
            _lanesColors[i].g = _lanesRenderer.DefaultColor.g + (_trackColor.g - _lanesRenderer.DefaultColor.g) * beatHighlight;
            _lanesColors[i].b = _lanesRenderer.DefaultColor.b + (_trackColor.b - _lanesRenderer.DefaultColor.b) * beatHighlight;
            // Alpha falls off quadratically with distance in time: t = 0.5 keeps 0.75. It is then
            // halved where there is no highlight and kept whole at a highlight of 1.
            var t = (_lanesTimes[i] - _time) / _lanesRenderer.FarTimePlane;
            _lanesColors[i].a = _lanesAlphas[i] * (1f - t*t); // ^ 2
            _lanesColors[i].a *= .5f + .5f*beatHighlight;
        }
        _lanesRenderer.UpdateMesh(_lanesRenderer.TrailSize, _lanesPositions, _lanesColors, 
            _laneSpritesBufferSize, currentSpriteIndex, lastSpriteIndex, uiComplete);
    }

    /// <summary>
    /// Steps forward from _lastLanesTime by TimeStep, writing one ring of sprites around the tube
    /// cross-section per step. It stops when the slot to overwrite still holds a sprite later than
    /// maxTime, at TrackLength, or at the last key frame. A zero TimeStep would never advance time,
    /// hence the early return.
    /// </summary>
    private void UpdateLanesPositions()
    {
        var maxTime = WarpTime(_time) + _lanesRenderer.NearTimePlane;
        var frame = _startFrame;
        var timeStep = _lanesRenderer.TimeStep;

        if (timeStep < 0.0000001f)
            return;

        var basePoint = Vector3.zero;
        var baseDirection = Vector3.zero;
        var baseUp = Vector3.zero;
        var baseSide = Vector3.zero;

        for (var time = _lastLanesTime; time < Ui.TrackLength; time += timeStep)
        {
            _lastLanesTime = time;

            // the first particle is the farthest one, so if we have reached 
            // the far time plane, we should return
            if (_lanesTimes[_laneSpriteIndex] > maxTime)
                return;

            var currentLaneWidth = _lanesRenderer.BaseLaneWidth;
            // Only FullLanesUpdate widens distant lanes. Beyond LaneGrowStart the growth eases in
            // with a cosine up to 0.5 at hangTime 0.5, then follows (2 - 0.5/h) / 2 toward 1. For
            // example, h = 1 gives 0.75. Both formulas give 0.5 at 0.5, so the curve is
            // continuous.
            if (FullLanesUpdate)
            {
                var distToTime = time - _time;
                if (distToTime > _lanesRenderer.LaneGrowStart)
                {
                    var hangTime = (distToTime - _lanesRenderer.LaneGrowStart) / _lanesRenderer.LaneGrowthRefDuration;
                    var ratio = hangTime < 0.5f
                        ? (1f - Mathf.Cos(hangTime * Mathf.PI)) / 2f
                        : (2f - 0.5f / hangTime) / 2f;
                    currentLaneWidth += (_lanesRenderer.DistantLaneWidth - _lanesRenderer.BaseLaneWidth) * ratio;
                }
            }

            var jumpShift = GetJumpShift(time, false, ref frame);
            // Width is capped at 11 lanes. Once the segment index reaches the last key frame there
            // is no following frame to interpolate toward, so the loop ends.
            var width = Mathf.Min(KeyFrame.GetTrackWidth(_keyFrames, frame, time, ref frame), 11);
            if (frame >= _keyFrames.Length - 1)
                break;
            // For example, width 10 gives (int)(5.501) + 1 = 6, so j runs over ±1..±6. The
            // outermost pair gets alpha (10 - 10 + 1) / 2 = 0.5. An integer odd width such as 11
            // gives a cap alpha of 0, which is skipped.
            var halfWidth = (int)(0.501f + width / 2.0f) + 1;

            var af = _keyFrames[frame];
            var bf = _keyFrames[frame + 1];
            // The roll curve is clamped to at most 1 and multiplied by π to give the total bend of
            // the cross-section. A roll of 1 bends it by π.
            var progress = (time - af.Time) / (bf.Time - af.Time);
            // areRatio can produce curvatures greater 1
            var areaRatio =KeyFrame.Bezier(af.Roll, bf.Roll, progress, af.Roll_a1, bf.Roll_b1);
            if (areaRatio > 1f)
                areaRatio = 1f;
            areaRatio = areaRatio*Mathf.PI;
            KeyFrame.Bezier(af.BasePoint, bf.BasePoint, progress, ref basePoint, af.BasePoint_a1, bf.BasePoint_b1);
            KeyFrame.Bezier(af.BaseDirection, bf.BaseDirection, progress, ref baseDirection, af.BaseDirection_a1, bf.BaseDirection_b1);
            KeyFrame.Bezier(af.BaseUp, bf.BaseUp, progress, ref baseUp, af.BaseUp_a1, bf.BaseUp_b1);
            // Re-orthonormalises the interpolated frame: side = direction × up, then up = side ×
            // direction.
            baseDirection.Normalize();
            baseUp.Normalize();
            baseSide = Vector3.Cross(baseDirection, baseUp);
            baseSide.Normalize();
            baseUp = Vector3.Cross(baseSide, baseDirection);
            baseUp.Normalize();
            for (var j = -halfWidth; j <= halfWidth; j++)
            {
                if (j == 0)
                    continue;
                if (j == halfWidth || j == -halfWidth)
                {
                    var alpha = (width - (halfWidth - 1) * 2 + 1f)/2f;
                    // ignore tiny lanes at the tube caps
                    if (alpha < 0.01f)
                        continue;
                    _lanesAlphas[_laneSpriteIndex] = alpha;
                }
                else
                {
                    _lanesAlphas[_laneSpriteIndex] = 1f;
                }
                // For example, j = 3 gives lane centre 2.5 and j = -3 gives -2.5. laneEnd is the
                // absolute distance, 2.5.
                var currentLane = j - 0.5f*Mathf.Sign(j);
                var sign = currentLane > 0 ? 1 : -1;
                var laneEnd = currentLane * sign;
                var currentDist = 1f;
                var currentHeight = currentLaneWidth;
                var currentWidth = currentLaneWidth * sign;
                var currentArea = areaRatio;
                var currentLaneShiftX = 0f;
                var currentLaneShiftY = 0f;
                var covered = 0f;
                var angle = 0f;
                // Walks outward from the centre in unit steps. Each step turns by len before and
                // after its chord, and the last partial step is scaled by the remaining fraction.
                // For example, with area π and 12 lanes, each full step turns π/6, so six lanes
                // reach π.
                while (covered < laneEnd)
                {
                    if (covered > laneEnd - currentDist)
                    {
                        currentWidth *= (laneEnd - covered) / currentDist;
                        currentHeight *= (laneEnd - covered) / currentDist;
                        currentArea *= (laneEnd - covered) / currentDist;
                    }
                    var len = currentDist*currentArea/(LanesCount);
                    angle += len;
                    currentLaneShiftX -= Mathf.Cos(angle)*currentWidth*currentDist;
                    currentLaneShiftY += Mathf.Sin(angle)*currentHeight*currentDist;
                    angle += len;
                    covered += currentDist;
                }
                // Converts the 2D cross-section offset into world space along baseSide and baseUp.
                var shiftX = currentLaneShiftX * baseSide.x + currentLaneShiftY * baseUp.x;
                var shiftY = currentLaneShiftX * baseSide.y + currentLaneShiftY * baseUp.y;
                var shiftZ = currentLaneShiftX * baseSide.z + currentLaneShiftY * baseUp.z;
                var upShiftX = 0f;
                var upShiftY = 0f;
                var upShiftZ = 0f;

                // KeyFrame.Rotate gets baseUp, baseDirection and the signed accumulated angle. Its
                // result, scaled by jumpShift, is the jump offset added to this sprite.
                KeyFrame.Rotate(baseUp.x, baseUp.y, baseUp.z, baseDirection.x, baseDirection.y, baseDirection.z,
                    sign * angle, ref upShiftX, ref upShiftY, ref upShiftZ);

                _lanesTimes[_laneSpriteIndex] = time;
                _lanesPositions[_laneSpriteIndex] = basePoint;
                _lanesPositions[_laneSpriteIndex].x += shiftX + (upShiftX*jumpShift);
                _lanesPositions[_laneSpriteIndex].y += shiftY + (upShiftY*jumpShift);
                _lanesPositions[_laneSpriteIndex].z += shiftZ + (upShiftZ*jumpShift);

                // Wraps the write index, so the buffer is overwritten as a ring.
                _laneSpriteIndex++;
                if (_laneSpriteIndex >= _laneSpritesBufferSize)
                    _laneSpriteIndex = 0;
            }
        }
    }

    /// <summary>
    /// Path time used for the ship. It follows WarpTime during the track and keeps advancing at an
    /// eased rate during fly-out.
    /// </summary>
    private float _warpedTime;
    public float CameraPitch;
    public bool SmoothCameraUp;
    public Vector3 CameraOffset;
    private FloatSmoother _steeringForce = new FloatSmoother(0f, 10000f, 1000f);
    public float RollForceRatio = 5f;

    /// <summary>
    /// Integrates the smoothed steering force into _lane. The lane is clamped to the track edges
    /// unless the track forms a full tube (width at least LanesCount + 0.95 and roll at least
    /// 0.95), in which case it wraps. For example, width 11 bounds it to ±5. On a full tube, 6.3
    /// wraps to -5.7, since LanesCount / 2 is the integer 6.
    /// </summary>
    private void UpdateLaneFromControls()
    {
        var frame = _startFrame;
        var dt = _paused ? 0 : Time.deltaTime;
        _steeringForce.Value = SteeringForceProvider.GetSteeringForce();
        _steeringForce.Update(dt);
        _steeringRoll = -_steeringForce.ActualValue * RollForceRatio;
        var move = _steeringForce.ActualValue*dt;
        var width = KeyFrame.GetTrackWidth(_keyFrames, frame, _warpedTime, ref frame);
        var roll = KeyFrame.GetRoll(_keyFrames, frame, _warpedTime, ref frame);
        _lane += move;
        if (width < LanesCount + .95f || roll < .95f)
        {
            var sideBound = (Mathf.Min(width, LanesCount + 1) - 1)/2f;
            _lane = Mathf.Clamp(_lane, -sideBound, sideBound);
        }
        while (_lane < -LanesCount / 2)
            _lane += LanesCount;
        while (_lane > LanesCount / 2)
            _lane -= LanesCount;
    }

    /// <summary>
    /// Distortions move the position before placement. Rotations are applied after LookAt, and
    /// finished ones are removed. Decrementing i after RemoveAt keeps the next entry from being
    /// skipped.
    /// </summary>
    private void PositionShip(Vector3 shipPosition, Vector3 shipLookAt, Vector3 shipUp)
    {
        _ship.EngineColor = _trackColor;
        _ship.EngineBoost = _beatBoost;

        for (var i=0; i<_shipDistortions.Count; i++)
        {
            if (_shipDistortions[i].Offset(_time, ref shipPosition))
            {
                _shipDistortions.RemoveAt(i);
                i--;
            }
        }

        _ship.transform.position = shipPosition;
        _ship.transform.LookAt(shipLookAt, shipUp);

        for (var i = 0; i < _shipRotations.Count; i++)
        {
            if (_shipRotations[i].Rotate(_time, _ship.transform))
            {
                _shipRotations.RemoveAt(i);
                i--;
            }
        }
    }

    /// <summary>
    /// Distortions offset the look-at point, so a shake moves the view target. CameraPitch is in
    /// degrees, converted here before rotating about the camera's side axis.
    /// </summary>
    private void PositionCamera(Vector3 cameraPosition, Vector3 cameraLookAt, Vector3 cameraUp)
    {
        if (SmoothCameraUp)
        {
            _cameraUp.Value = cameraUp;
            _cameraUp.Update(Time.deltaTime);
        }

        for (var i = 0; i < _cameraDistortions.Count; i++)
        {
            if (_cameraDistortions[i].Offset(_time, ref cameraLookAt))
            {
                _cameraDistortions.RemoveAt(i);
                i--;
            }
        }

        _camera.transform.position = cameraPosition;
        _camera.transform.LookAt(cameraLookAt, cameraUp);
        _camera.transform.RotateAroundLocal(Vector3.Cross(cameraLookAt - cameraPosition, cameraUp).normalized, CameraPitch * Mathf.Deg2Rad);
    }

    /// <summary>
    /// Stops moving the ship and camera once the look-ahead time passes the final key frame. The
    /// ship sits on its lane at _warpedTime, raised by the current jump, and faces the look-ahead
    /// point. The camera is placed by CameraOffset along the normal and the travel direction, at
    /// the jump height from CameraReactionTime earlier.
    /// </summary>
    private void CalculateShipBasePosition()
    {
        if (_time + LookUpTime >= _keyFrames[_keyFrames.Length - 1].Time)
            return;

        if (_time > Ui.TrackLength)
        {
            // mul eases from 1 down to 0 along a cosine, so path time slows to a stop over
            // FinalFlyOutTime - LookUpTime seconds.
            var mul = Mathf.Clamp01((_time-Ui.TrackLength) / (FinalFlyOutTime-LookUpTime));
            mul = (Mathf.Cos(mul*Mathf.PI)+1f)/2f; // to smooth start and stop
            _warpedTime += _paused ? 0f : Time.deltaTime*mul;
        }
        else
        {
            _warpedTime = WarpTime(_time);
        }
        var frame = _startFrame;
        var jumpShip = GetJumpShift(_time, true, ref frame);
        var jumpShip2 = GetJumpShift(_time + LookUpTime, true, ref frame);
        var jumpCamera = GetJumpShift(_time - CameraReactionTime, true, ref frame);
        var pointLane = Vector3.zero;
        var pointLane2 = Vector3.zero;
        var dir = Vector3.zero;
        var dir2 = Vector3.zero;
        var up = Vector3.zero;
        var up2 = Vector3.zero;
        var normal = Vector3.zero;
        var normal2 = Vector3.zero;
        var baseUp = Vector3.zero;
        var baseUp2 = Vector3.zero;
        KeyFrame.GetPosition(_keyFrames, frame, _warpedTime, _lane, _lanesRenderer.LaneWidth(0f), 
            LanesCount, 0, _steeringRoll, ref pointLane, ref dir, ref up, ref normal, ref baseUp, ref frame);
        KeyFrame.GetPosition(_keyFrames, frame, WarpTime(_time + LookUpTime), _lane, _lanesRenderer.LaneWidth(0f),
            LanesCount, 0, _steeringRoll, ref pointLane2, ref dir2, ref up2, ref normal2, ref baseUp2, ref frame);
        // Forward push after the end. With the defaults, 5 s past the end gives 0.6^16 ≈ 0.0003,
        // and 15 s gives 1.8^16 ≈ 12100.
        var speedMul = FlyOutMultiplier * Mathf.Max(0f, _time - Ui.TrackLength)/FinalFlyOutTime;
        var flyOutDelta = (pointLane2 - pointLane).normalized * Mathf.Pow(speedMul, FlyOutPower);
        var pointShip = pointLane2 + normal2.normalized * jumpShip2;
        var pointBase = pointLane + normal.normalized * jumpShip;
        var point = pointBase + flyOutDelta;
        var point2 = pointShip + flyOutDelta;
        var shipPosition = point;
        var shipLookAt = point2;
        var shipUp = baseUp;
        PositionShip(shipPosition, shipLookAt, shipUp);

        var estimatedUp = normal;
        var cameraLookAt = pointLane + normal.normalized*jumpCamera + normal*CameraOffset.y;
        var estimatedDirection = (pointLane2 - pointLane).normalized;
        var cameraPosition = pointLane + normal.normalized*jumpCamera + normal * CameraOffset.y + estimatedDirection*CameraOffset.z;
        PositionCamera(cameraPosition, cameraLookAt, estimatedUp);
    }

    /// <summary>
    /// Items sit on major frames, excluding the first and last key frames. At each position a
    /// pattern is drawn by weight. A pattern is rejected (weight -1) if it is disabled, conflicts
    /// with the current winding, is wider than the narrowest track over its rows, or needs a full
    /// tube where there is none. When nothing matches, the position advances by one.
    /// </summary>
    private void GenerateItems(SoundProcessor sound, IList<Pattern> patterns, float minItemsDistance)
    {
        // 1. Create placeholders for each pattern and their positions.
        // 2. Select pattern for each position according to it's frequency/probability etc
        // 3. Adjust position for each selected pattern
        
        foreach (var ph in _originalPlaceholders)
            ph.Clear();
        _originalPlaceholders.Clear();
        _placeholders.Clear();

        var itemsPositions = new List<float>();
        var trackWidth = new List<float>();
        var circular = new List<float>();

        for (var i=1; i<_keyFrames.Length - 1; i++)
        {
            if (!_keyFrames[i].Major) 
                continue;
            itemsPositions.Add(_keyFrames[i].Time);
            trackWidth.Add(_keyFrames[i].TrackWidth);
            circular.Add(_keyFrames[i].TrackWidth > LanesCount && _keyFrames[i].Roll >= 0.99f ? 1f : 0f);
        }

        var index = 1;
        var startFrame = 0;
        var winding = 0;
        var prevPattern = (Pattern)null;
        var prevPatternStreak = 0;
        
        while (index < itemsPositions.Count)
        {
            var matched = Core.RandomWeightedMatch(patterns.Select(p =>
            {
                if (!p.Enabled)
                    return -1f;
                if (winding != 0 && p.Winding != 0 && p.Winding != winding)
                    return -1f;
                var minWidth = LanesCount*2f;
                var circ = 2f;
                for (int j = index, rows = 0; j < trackWidth.Count && rows < p.Length; rows++)
                {
                    if (minWidth > trackWidth[j])
                        minWidth = trackWidth[j];
                    if (circ > circular[j])
                        circ = circular[j];
                    var time = itemsPositions[j];
                    j++;
                    for (; j < itemsPositions.Count; j++)
                        if (itemsPositions[j] - time >= minItemsDistance)
                            break;
                        else
                        {
                            if (minWidth > trackWidth[j])
                                minWidth = trackWidth[j];
                            if (circ > circular[j])
                                circ = circular[j];
                        }
                }
                if (p.Width > minWidth)
                    return -1f;
                if (p.Circular && circ < 0.99f)
                    return -1f;
                var gain = sound.Gain.GetMacroValue(itemsPositions[index]);
                var density = sound.Density.GetMacroValue(itemsPositions[index]);
                var power = sound.Power.GetMacroValue(itemsPositions[index]);
                var isolation = sound.Isolation.GetMacroValue(itemsPositions[index]);
                return p.GetWeight(Ui.Difficulty, prevPattern, prevPatternStreak, 
                    circ > 0.99f, gain, density, power, isolation);
            }));
            if (matched < 0)
            {
                index++;
            }
            else
            {
                var pattern = patterns[matched];
                // Counts consecutive picks of the same pattern and passes the count to GetWeight.
                if (pattern == prevPattern)
                    prevPatternStreak++;
                else
                {
                    prevPatternStreak = 1;
                    prevPattern = pattern;
                }
                // Remembers the chosen pattern's winding, so the next draw rejects patterns with a
                // different non-zero winding.
                winding = pattern.Winding;
                // The three callbacks move index to the next row, give the colour midpoint at the
                // current row, and place one item in a given lane at the current row.
                pattern.CreatePlaceholders(() =>
                {
                    if (index < itemsPositions.Count)
                    {
                        var time = itemsPositions[index];
                        index++;
                        for (; index < itemsPositions.Count; index++)
                            if (itemsPositions[index] - time >= minItemsDistance)
                                break;
                    }
                }, () =>
                {
                    if (index >= itemsPositions.Count)
                        return 0f;
                    var time = itemsPositions[index];
                    var colorRange = KeyFrame.GetColorRange(_keyFrames, startFrame, time, ref startFrame);
                    return (colorRange.Key + colorRange.Value) / 2f;
                }, (lane, template) =>
                {
                    if (index < itemsPositions.Count)
                    {
                        var time = itemsPositions[index];
                        var point = Vector3.zero;
                        var pointLane = Vector3.zero;
                        var pointDir = Vector3.zero;
                        var pointUp = Vector3.zero;
                        var pointNormal = Vector3.zero;
                        var pointBaseUp = Vector3.zero;
                        var jumpShip = GetJumpShift(time, true, ref startFrame);
                        // Each item is positioned twice, with the distant lane width and with the
                        // base lane width. Both positions are raised by the jump along the normal.
                        KeyFrame.GetPosition(_keyFrames, startFrame, time, lane, 
                            _lanesRenderer.DistantLaneWidth, LanesCount, 2, 0f, ref pointLane, ref pointDir,
                            ref pointUp, ref pointNormal, ref pointBaseUp, ref startFrame);
                        pointLane += jumpShip * pointNormal.normalized;
                        KeyFrame.GetPosition(_keyFrames, startFrame, time, lane, 
                            _lanesRenderer.BaseLaneWidth, LanesCount, 2, 0f, ref point, ref pointDir,
                            ref pointUp, ref pointNormal, ref pointBaseUp, ref startFrame);
                        point += jumpShip * pointNormal.normalized;
                        _originalPlaceholders.Add(new ItemPlaceholder(template, time, lane, this,
                            point, pointLane, pointDir, pointUp));
                    }
                });
            }
        }
    }

    /// <summary>
    /// Once the originals are cleared, ResetPlaceHolders just empties the active list.
    /// </summary>
    private void ClearItems()
    {
        foreach (var ph in _originalPlaceholders)
            ph.Clear();
        _originalPlaceholders.Clear();
        ResetPlaceHolders();
    }

    /// <summary>
    /// Clears the active items, then resets every original and re-adds it in generation order. The
    /// early breaks in UpdateItems and InteractShipWithItems treat this list as ordered by Time.
    /// </summary>
    private void ResetPlaceHolders()
    {
        foreach (var ph in _placeholders)
            ph.Clear();
        _placeholders.Clear();
        foreach (var ph in _originalPlaceholders)
        {
            ph.Reset();
            _placeholders.Add(ph);
        }
    }

    /// <summary>
    /// Updates items up to ItemMaxTime ahead. It then removes the leading run up to and including
    /// the last item whose Update returned true. For example, results false, true, false remove the
    /// first two.
    /// </summary>
    private void UpdateItems()
    {
        var count = 0;
        var removedCount = 0;
        foreach (var ph in _placeholders)
        {
            if (ph.Time > _time + ItemMaxTime)
                break;
            count++;
            if (ph.Update(_lanesRenderer.LaneWidthGrowth(ph.Time - _time), _time, _lane, _ship.transform.position, ItemMinTime))
                removedCount = count;
        }
        _placeholders.RemoveRange(0, removedCount);
        
        // A negative AttractorTime means no attractor, so the fireflies take the first attractor
        // item. Once the look-ahead passes the current attractor, they move to the first attractor
        // at least LookupTime after it.
        if (FireFlies.AttractorTime < 0f)
        {
            foreach (var ph in _placeholders)
            {
                if (!ph.IsFireFliesAttractor)
                    continue;
                FireFlies.AttractorTime = ph.Time;
                FireFlies.AttractorPosition = ph.Position;
                break;
            }
        }
        if (_time + FireFlies.LookupTime > FireFlies.AttractorTime)
        {
            foreach (var ph in _placeholders)
            {
                if (ph.Time - FireFlies.LookupTime < FireFlies.AttractorTime)
                    continue;
                if (!ph.IsFireFliesAttractor)
                    continue;
                FireFlies.AttractorTime = ph.Time;
                FireFlies.AttractorPosition = ph.Position;
                break;
            }
        }
    }

    /// <summary>
    /// Checks unpassed items up to 2 s ahead. A hit needs |Δtime| &lt; TimeRange and |Δlane| &lt;
    /// laneRange. Evasion shrinks that range for damage items and reaction widens it for pickups:
    /// for example, 0.6 minus 0.2 evasion gives 0.4. An item whose time has passed without a hit is
    /// passed as a non-hit.
    /// </summary>
    private void InteractShipWithItems()
    {
        foreach (var ph in _placeholders)
        {
            if (ph.Passed)
                continue;
            // all further are too far
            if (ph.Time > _time + 2)
                break;
            var action = ItemPassAction.Nothing;
            var laneRange = ph.LaneRange;
            if (ph.HitAction == ItemPassAction.RegularDamage)
                laneRange -= _evasion;
            else if (ph.HitAction == ItemPassAction.RegularPickup || ph.HitAction == ItemPassAction.ComboBreak)
                laneRange += _reaction;
            if (Mathf.Abs(ph.Time - _time) < ph.TimeRange && Mathf.Abs(ph.Lane - _lane) < laneRange)
            {
                action = ph.Pass(true);
            }
            else if (_time > ph.Time)
            {
                action = ph.Pass(false);
            }
            switch (action)
            {
                case ItemPassAction.Dodge: Dodge(); break;
                case ItemPassAction.RegularDamage: 
                    Handheld.Vibrate();
                    EffectsSource.PlayOneShot(DamageClips[UnityEngine.Random.Range(0, DamageClips.Length)]);
                    Damage(0); 
                    BreakStreak(); 
                    BreakDodgeStreak();
                    break;
                case ItemPassAction.Miss: Miss(); BreakStreak(); MissMarks.Miss(_time, ph.Position, _camera); break;
                case ItemPassAction.RegularPickup:
                {
                    if (PickupClip != null)
                        EffectsSource.PlayOneShot(PickupClip);
                    // The lane is truncated toward zero before the pickup burst.
                    var hit = Pickup(0, (int)ph.Lane);
                    HitMarks.Hit(_time, hit, ph.Position, _camera);
                    break;
                }
                case ItemPassAction.ComboBreak:
                {
                    if (PickupClip != null)
                        EffectsSource.PlayOneShot(PickupClip);
                    // A combo break resets an active multiplier before scoring, so its own pickup
                    // scores at ×1. Its hit mark is shown 0.05 s later.
                    if (Ui.ScoreMultiplier > 1)
                    {
                        ComboBreakingMarks.BreakCombo(_time, ph.Position, _camera);
                        BreakStreak();
                    }
                    var hit = Pickup(0, (int) ph.Lane);
                    HitMarks.Hit(_time + 0.05f, hit, ph.Position, _camera);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Zeroes every counter and sets health to the given maximum.
    /// </summary>
    private void ResetScores(float maxHealth)
    {
        Ui.Score = 0;
        Ui.ScoreMultiplier = 1;
        Ui.Crashes = 0;
        Ui.Dodges = 0;
        Ui.Pickups = 0;
        Ui.Misses = 0;
        Ui.Streak = 0;
        Ui.BestStreak = 0;
        Ui.DodgeStreak = 0;
        Ui.BestDodgeStreak = 0;
        Ui.NormalizedCombo = 0f;
        Ui.DamageReceived = 0f;
        Ui.MaxHealth = maxHealth;
        Ui.MinNormalizedHealth = 1f;
        Ui.Health = Ui.MaxHealth;
        
    }

    /// <summary>
    /// Applies the difficulty's damage at index. Health at or below 0 explodes the ship and fails
    /// the run; otherwise the camera shakes and the ship is struck. Health is then clamped, and the
    /// lowest normalised health is recorded.
    /// </summary>
    private void Damage(int index)
    {
        var dmg = _difficulty.Damages[index];
        Ui.Crashes++;
        Ui.Health -= dmg;
        Ui.DamageReceived += dmg;
        if (Ui.Health <= 0)
        {
            _ship.Explode();
            Finish(false);
        }
        else
        {
            ShakeCamera();
            StrikeShip();
        }
        Ui.Health = Mathf.Clamp(Ui.Health, 0f, Ui.MaxHealth);
        if (Ui.MinNormalizedHealth > Ui.NormalizedHealth)
            Ui.MinNormalizedHealth = Ui.NormalizedHealth;
    }

    private void Regenerate(float dt)
    {
        Heal(_regeneration * dt);
    }

    /// <summary>
    /// Clamps the new health to [0, MaxHealth] and writes it only when it changes.
    /// </summary>
    private void Heal(float health)
    {
        var newHealth = Mathf.Clamp(Ui.Health + health, 0f, Ui.MaxHealth);
        if (Ui.Health != newHealth)
            Ui.Health = newHealth;
    }

    /// <summary>
    /// Scores with the multiplier in force before this pickup, then raises the streak. It looks up
    /// the highest threshold not above the streak to set the multiplier, the progress toward the
    /// next threshold and the heal. For example, a streak of 7 gives ×2, a combo of (7 - 5) / 5 =
    /// 0.4 and a heal of 2. From 50 on it gives ×10 and a combo of 1.
    /// </summary>
    private int Pickup(int index, int lane)
    {
        var score = _difficulty.Scores[index]*Ui.ScoreMultiplier;
        Ui.Pickups++;
        Ui.Score += score;
        Ui.Streak++;
        if (Ui.BestStreak < Ui.Streak)
            Ui.BestStreak = Ui.Streak;
        var currentMultiplier = Ui.ScoreMultiplier;
        for (var i = _multiplierStreaks.Length - 1; i >= 0; i--)
        {
            if (Ui.Streak >= _multiplierStreaks[i])
            {
                Ui.ScoreMultiplier = _multipliers[i];
                Ui.NormalizedCombo = i + 1 < _multiplierStreaks.Length
                    ? Mathf.Clamp01((float) (Ui.Streak - _multiplierStreaks[i])/
                                    (_multiplierStreaks[i + 1] - _multiplierStreaks[i]))
                    : 1f;
                Heal(_bonusHeals[i]);
                break;
            }
        }
        if (CameraSpaceEffects != null)
        {
            CameraSpaceEffects.BurstOnPickup(lane, TrackColor, Ui.ScoreMultiplier > currentMultiplier);
        }
        return score;
    }

    private void Miss()
    {
        Ui.Misses++;
    }

    private void Dodge()
    {
        Ui.Dodges++;
        Ui.DodgeStreak++;
        if (Ui.BestDodgeStreak < Ui.DodgeStreak)
            Ui.BestDodgeStreak = Ui.DodgeStreak;
    }

    private void BreakDodgeStreak()
    {
        Ui.DodgeStreak = 0;
    }

    /// <summary>
    /// Resets only the pickup streak and multiplier. The dodge streak has its own reset.
    /// </summary>
    private void BreakStreak()
    {
        Ui.ScoreMultiplier = 1;
        Ui.Streak = 0;
        Ui.NormalizedCombo = 0f;
    }
}
