/*
 * Exposes a track's gameplay state and results as EZData properties for UI binding. Each value has
 * a readonly backing Property<T> plus a plain wrapper that reads or writes it. The constructor
 * wires four derived values through OnChange handlers. NormalizedHealth comes from Health and
 * MaxHealth, and NormalizedTime from Time and TrackLength. ResultPercent and StarsCount come from
 * Result via the supplied IStarsSettings. Every other value is stored as given with no link to the
 * rest, so keeping counters, streaks and flags consistent is the caller's job.
 */
using EZData;
using UnityEngine;

namespace Ui
{
    public class Track : Context
    {
        /// <summary>
        /// A plain auto-property with no backing Property, unlike every other value here.
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// Each value below follows the same shape: a readonly backing Property&lt;T&gt; made with
        /// the context, a getter exposing it for binding, and a typed wrapper that reads and writes
        /// through it.
        /// </summary>
        private readonly Property<string> _privateDebugStringProperty = new Property<string>();
        public Property<string> DebugStringProperty { get { return _privateDebugStringProperty; } }
        public string DebugString
        {
            get { return DebugStringProperty.GetValue(); }
            set { DebugStringProperty.SetValue(value); }
        }

        /// <summary>
        /// Difficulty is stored as an int and cast both ways, so any int written through
        /// DifficultyProperty reads back as a Difficulty even when no named member has that value.
        /// </summary>
        private readonly Property<int> _privateDifficultyProperty = new Property<int>();
        public Property<int> DifficultyProperty { get { return _privateDifficultyProperty; } }
        public Difficulty Difficulty
        {
            get { return (Difficulty)DifficultyProperty.GetValue(); }
            set { DifficultyProperty.SetValue((int)value); }
        }

        /// <summary>
        /// InProgress has no link to Finished or Failed in this class.
        /// </summary>
        private readonly Property<bool> _privateInProgressProperty = new Property<bool>();
        public Property<bool> InProgressProperty { get { return _privateInProgressProperty; } }
        public bool InProgress
        {
            get { return InProgressProperty.GetValue(); }
            set { InProgressProperty.SetValue(value); }
        }

        private readonly Property<float> _privateIntensityProperty = new Property<float>();
        public Property<float> IntensityProperty { get { return _privateIntensityProperty; } }
        public float Intensity
        {
            get { return IntensityProperty.GetValue(); }
            set { IntensityProperty.SetValue(value); }
        }

        /// <summary>
        /// The three per-kind intensities are independent of Intensity and of each other; nothing
        /// in this class combines them.
        /// </summary>
        private readonly Property<float> _privateIceAsteroidsIntensityProperty = new Property<float>();
        public Property<float> IceAsteroidsIntensityProperty { get { return _privateIceAsteroidsIntensityProperty; } }
        public float IceAsteroidsIntensity
        {
            get { return IceAsteroidsIntensityProperty.GetValue(); }
            set { IceAsteroidsIntensityProperty.SetValue(value); }
        }

        private readonly Property<float> _privateLavaAsteroidsIntensityProperty = new Property<float>();
        public Property<float> LavaAsteroidsIntensityProperty { get { return _privateLavaAsteroidsIntensityProperty; } }
        public float LavaAsteroidsIntensity
        {
            get { return LavaAsteroidsIntensityProperty.GetValue(); }
            set { LavaAsteroidsIntensityProperty.SetValue(value); }
        }

        private readonly Property<float> _privateStoneAsteroidsIntensityProperty = new Property<float>();
        public Property<float> StoneAsteroidsIntensityProperty { get { return _privateStoneAsteroidsIntensityProperty; } }
        public float StoneAsteroidsIntensity
        {
            get { return StoneAsteroidsIntensityProperty.GetValue(); }
            set { StoneAsteroidsIntensityProperty.SetValue(value); }
        }

        /// <summary>
        /// Finished and Failed are separate flags; this class does not keep them exclusive.
        /// </summary>
        private readonly Property<bool> _privateFinishedProperty = new Property<bool>();
        public Property<bool> FinishedProperty { get { return _privateFinishedProperty; } }
        public bool Finished
        {
            get { return FinishedProperty.GetValue(); }
            set { FinishedProperty.SetValue(value); }
        }

        private readonly Property<bool> _privateFailedProperty = new Property<bool>();
        public Property<bool> FailedProperty { get { return _privateFailedProperty; } }
        public bool Failed
        {
            get { return FailedProperty.GetValue(); }
            set { FailedProperty.SetValue(value); }
        }

        private readonly Property<bool> _privateNewAchievementsProperty = new Property<bool>();
        public Property<bool> NewAchievementsProperty { get { return _privateNewAchievementsProperty; } }
        public bool NewAchievements
        {
            get { return NewAchievementsProperty.GetValue(); }
            set { NewAchievementsProperty.SetValue(value); }
        }

        private readonly Property<int> _privateScoreProperty = new Property<int>();
        public Property<int> ScoreProperty { get { return _privateScoreProperty; } }
        public int Score
        {
            get { return ScoreProperty.GetValue(); }
            set { ScoreProperty.SetValue(value); }
        }
        
        /// <summary>
        /// Crashes, Dodges, Pickups and Misses are plain counters with no handlers; callers set
        /// them directly.
        /// </summary>
        private readonly Property<int> _privateCrashesProperty = new Property<int>();
        public Property<int> CrashesProperty { get { return _privateCrashesProperty; } }
        public int Crashes
        {
            get { return CrashesProperty.GetValue(); }
            set { CrashesProperty.SetValue(value); }
        }
        
        private readonly Property<int> _privateDodgesProperty = new Property<int>();
        public Property<int> DodgesProperty { get { return _privateDodgesProperty; } }
        public int Dodges
        {
            get { return DodgesProperty.GetValue(); }
            set { DodgesProperty.SetValue(value); }
        }

        private readonly Property<int> _privatePickupsProperty = new Property<int>();
        public Property<int> PickupsProperty { get { return _privatePickupsProperty; } }
        public int Pickups
        {
            get { return PickupsProperty.GetValue(); }
            set { PickupsProperty.SetValue(value); }
        }

        private readonly Property<int> _privateMissesProperty = new Property<int>();
        public Property<int> MissesProperty { get { return _privateMissesProperty; } }
        public int Misses
        {
            get { return MissesProperty.GetValue(); }
            set { MissesProperty.SetValue(value); }
        }

        /// <summary>
        /// BestStreak and BestDodgeStreak are not derived from the current streaks here; they
        /// change only when set directly.
        /// </summary>
        private readonly Property<int> _privateStreakProperty = new Property<int>();
        public Property<int> StreakProperty { get { return _privateStreakProperty; } }
        public int Streak
        {
            get { return StreakProperty.GetValue(); }
            set { StreakProperty.SetValue(value); }
        }

        private readonly Property<int> _privateBestStreakProperty = new Property<int>();
        public Property<int> BestStreakProperty { get { return _privateBestStreakProperty; } }
        public int BestStreak
        {
            get { return BestStreakProperty.GetValue(); }
            set { BestStreakProperty.SetValue(value); }
        }

        private readonly Property<int> _privateDodgeStreakProperty = new Property<int>();
        public Property<int> DodgeStreakProperty { get { return _privateDodgeStreakProperty; } }
        public int DodgeStreak
        {
            get { return DodgeStreakProperty.GetValue(); }
            set { DodgeStreakProperty.SetValue(value); }
        }

        private readonly Property<int> _privateBestDodgeStreakProperty = new Property<int>();
        public Property<int> BestDodgeStreakProperty { get { return _privateBestDodgeStreakProperty; } }
        public int BestDodgeStreak
        {
            get { return BestDodgeStreakProperty.GetValue(); }
            set { BestDodgeStreakProperty.SetValue(value); }
        }

        private readonly Property<float> _privateDamageReceivedProperty = new Property<float>();
        public Property<float> DamageReceivedProperty { get { return _privateDamageReceivedProperty; } }
        public float DamageReceived
        {
            get { return DamageReceivedProperty.GetValue(); }
            set { DamageReceivedProperty.SetValue(value); }
        }
        
        /// <summary>
        /// Not computed from NormalizedHealth here; it holds whatever the caller last stored.
        /// </summary>
        private readonly Property<float> _privateMinNormalizedHealthProperty = new Property<float>();
        public Property<float> MinNormalizedHealthProperty { get { return _privateMinNormalizedHealthProperty; } }
        public float MinNormalizedHealth
        {
            get { return MinNormalizedHealthProperty.GetValue(); }
            set { MinNormalizedHealthProperty.SetValue(value); }
        }
        
        /// <summary>
        /// Score and ScoreMultiplier are independent here; no multiplication happens in this class.
        /// </summary>
        private readonly Property<int> _privateScoreMultiplierProperty = new Property<int>();
        public Property<int> ScoreMultiplierProperty { get { return _privateScoreMultiplierProperty; } }
        public int ScoreMultiplier
        {
            get { return ScoreMultiplierProperty.GetValue(); }
            set { ScoreMultiplierProperty.SetValue(value); }
        }

        /// <summary>
        /// MaxHealth and Health are the inputs of NormalizedHealth; setting either runs the handler
        /// wired in the constructor.
        /// </summary>
        private readonly Property<float> _privateMaxHealthProperty = new Property<float>();
        public Property<float> MaxHealthProperty { get { return _privateMaxHealthProperty; } }
        public float MaxHealth
        {
            get { return MaxHealthProperty.GetValue(); }
            set { MaxHealthProperty.SetValue(value); }
        }

        private readonly Property<float> _privateHealthProperty = new Property<float>();
        public Property<float> HealthProperty { get { return _privateHealthProperty; } }
        public float Health
        {
            get { return HealthProperty.GetValue(); }
            set { HealthProperty.SetValue(value); }
        }

        /// <summary>
        /// Derived: a value written here directly is replaced on the next change to Health or
        /// MaxHealth.
        /// </summary>
        private readonly Property<float> _privateNormalizedHealthProperty = new Property<float>();
        public Property<float> NormalizedHealthProperty { get { return _privateNormalizedHealthProperty; } }
        public float NormalizedHealth
        {
            get { return NormalizedHealthProperty.GetValue(); }
            set { NormalizedHealthProperty.SetValue(value); }
        }

        /// <summary>
        /// Set from outside; unlike NormalizedHealth and NormalizedTime it has no handler here.
        /// </summary>
        private readonly Property<float> _privateNormalizedComboProperty = new Property<float>();
        public Property<float> NormalizedComboProperty { get { return _privateNormalizedComboProperty; } }
        public float NormalizedCombo
        {
            get { return NormalizedComboProperty.GetValue(); }
            set { NormalizedComboProperty.SetValue(value); }
        }

        /// <summary>
        /// TimeToStart is separate from Time and feeds no derived value.
        /// </summary>
        private readonly Property<float> _privateTimeToStartProperty = new Property<float>();
        public Property<float> TimeToStartProperty { get { return _privateTimeToStartProperty; } }
        public float TimeToStart
        {
            get { return TimeToStartProperty.GetValue(); }
            set { TimeToStartProperty.SetValue(value); }
        }

        /// <summary>
        /// Inside this class the simple name Time means this property, so UnityEngine's Time class
        /// would have to be written fully qualified here.
        /// </summary>
        private readonly Property<float> _privateTimeProperty = new Property<float>();
        public Property<float> TimeProperty { get { return _privateTimeProperty; } }
        public float Time
        {
            get { return TimeProperty.GetValue(); }
            set { TimeProperty.SetValue(value); }
        }

        /// <summary>
        /// Together with Time, the input of NormalizedTime.
        /// </summary>
        private readonly Property<float> _privateTrackLengthProperty = new Property<float>();
        public Property<float> TrackLengthProperty { get { return _privateTrackLengthProperty; } }
        public float TrackLength
        {
            get { return TrackLengthProperty.GetValue(); }
            set { TrackLengthProperty.SetValue(value); }
        }

        /// <summary>
        /// Derived from Time and TrackLength and not clamped: Time 130 on a TrackLength of 120
        /// gives about 1.083.
        /// </summary>
        private readonly Property<float> _privateNormalizedTimeProperty = new Property<float>();
        public Property<float> NormalizedTimeProperty { get { return _privateNormalizedTimeProperty; } }
        public float NormalizedTime
        {
            get { return NormalizedTimeProperty.GetValue(); }
            set { NormalizedTimeProperty.SetValue(value); }
        }

        /// <summary>
        /// Read on a 0 to 1 scale by the handler that fills ResultPercent and StarsCount.
        /// </summary>
        private readonly Property<float> _privateResultProperty = new Property<float>();
        public Property<float> ResultProperty { get { return _privateResultProperty; } }
        public float Result
        {
            get { return ResultProperty.GetValue(); }
            set { ResultProperty.SetValue(value); }
        }

        /// <summary>
        /// No handler links PrevResult to Result; it keeps whatever was last set.
        /// </summary>
        private readonly Property<float> _privatePrevResultProperty = new Property<float>();
        public Property<float> PrevResultProperty { get { return _privatePrevResultProperty; } }
        public float PrevResult
        {
            get { return PrevResultProperty.GetValue(); }
            set { PrevResultProperty.SetValue(value); }
        }

        /// <summary>
        /// Derived percentage, overwritten whenever Result changes.
        /// </summary>
        private readonly Property<float> _privateResultPercentProperty = new Property<float>();
        public Property<float> ResultPercentProperty { get { return _privateResultPercentProperty; } }
        public float ResultPercent
        {
            get { return ResultPercentProperty.GetValue(); }
            set { ResultPercentProperty.SetValue(value); }
        }

        /// <summary>
        /// Derived through IStarsSettings.GetStarsCount whenever Result changes.
        /// </summary>
        private readonly Property<int> _privateStarsCountProperty = new Property<int>();
        public Property<int> StarsCountProperty { get { return _privateStarsCountProperty; } }
        public int StarsCount
        {
            get { return StarsCountProperty.GetValue(); }
            set { StarsCountProperty.SetValue(value); }
        }

        /// <summary>
        /// BonusEnergy, Bpm and ProcessingTime are plain stored values with no handlers.
        /// </summary>
        private readonly Property<int> _privateBonusEnergyProperty = new Property<int>();
        public Property<int> BonusEnergyProperty { get { return _privateBonusEnergyProperty; } }
        public int BonusEnergy
        {
            get { return BonusEnergyProperty.GetValue(); }
            set { BonusEnergyProperty.SetValue(value); }
        }
        
        private readonly Property<int> _privateBpmProperty = new Property<int>();
        public Property<int> BpmProperty { get { return _privateBpmProperty; } }
        public int Bpm
        {
            get { return BpmProperty.GetValue(); }
            set { BpmProperty.SetValue(value); }
        }
        
        private readonly Property<float> _privateProcessingTimeProperty = new Property<float>();
        public Property<float> ProcessingTimeProperty { get { return _privateProcessingTimeProperty; } }
        public float ProcessingTime
        {
            get { return ProcessingTimeProperty.GetValue(); }
            set { ProcessingTimeProperty.SetValue(value); }
        }

        /// <summary>
        /// Handlers are only subscribed here, not run, so derived values keep their initial
        /// contents until an input first changes. Subscribing both inputs of each ratio lets
        /// whichever is set last produce the final value.
        /// </summary>
        public Track(IStarsSettings starsSettings)
        {
            MaxHealthProperty.OnChange += UpdateNormalizedHealth;
            HealthProperty.OnChange += UpdateNormalizedHealth;
            TrackLengthProperty.OnChange += UpdateNormalizedTime;
            TimeProperty.OnChange += UpdateNormalizedTime;
            // The lambda captures starsSettings, so a null argument does not fail here but throws
            // when Result first changes.
            ResultProperty.OnChange += 
                () =>
                    {
                        // Result 0.734 gives 73.4, 1.2 clamps to 100 and -0.1 clamps to 0.
                        ResultPercent = Mathf.Clamp(Result*100.0f, 0.0f, 100.0f);
                        StarsCount = starsSettings.GetStarsCount(Result);
                    };
        }

        /// <summary>
        /// The 0.0001 threshold avoids dividing by zero or by a negative length: TrackLength 0
        /// gives 0, and Time 30 of 120 gives 0.25. NormalizedTime has no handler of its own here,
        /// so setting it does not re-enter this method.
        /// </summary>
        void UpdateNormalizedTime()
        {
            if (TrackLength < 0.0001f)
            {
                NormalizedTime = 0.0f;
            }
            else
            {
                NormalizedTime = Time / TrackLength;
            }
        }

        /// <summary>
        /// Same guard for health: MaxHealth 0 gives 0, and Health 75 of 100 gives 0.75. The ratio
        /// is not clamped, so health above the maximum exceeds 1 and negative health goes below 0.
        /// </summary>
        void UpdateNormalizedHealth()
        {
            if (MaxHealth < 0.0001f)
            {
                NormalizedHealth = 0.0f;
            }
            else
            {
                NormalizedHealth = Health / MaxHealth;
            }
        }
    }
}
