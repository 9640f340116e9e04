/*
 * Defines bindable award entries whose collected state comes from an achievements storage, plus
 * subclasses that each supply one completion test. CheckCompletion applies the shared gates first:
 * not yet collected, track finished, not failed when success is required, and difficulty at least
 * the minimum. Only then does it ask the subclass. On success it marks the award achieved in
 * storage, logs an analytics event and flags it as new. The TotalStatAward family tests lifetime
 * counters read through getter delegates and keeps a "current / target" progress string for the
 * UI.
 */
using System;
using EZData;
using UnityEngine;

namespace Ui {
    /// <summary>
    /// Icon, name and description are exposed as bindable properties and are not set here.
    /// </summary>
    public class Award : Context {
        private int _index;
        private bool _successOnly;
        private int _minDifficulty;

        public Award(IAchievementsStorage achievementsStorage, int index, bool successOnly, Difficulty minDifficulty) {
		    _index = index;
            _successOnly = successOnly;
            // The difficulty is stored as an int so that it can be compared with the track's
            // difficulty by enum order.
            _minDifficulty = (int) minDifficulty;

            Collected = achievementsStorage.IsAchieved(_index);
        }

        /// <summary>
        /// Each value has a Property object for UI binding and a plain accessor that reads and
        /// writes through it, so setting the plain value updates the binding.
        /// </summary>
        public Property<string> IconProperty { get { return _privateIconProperty; } }
        public string Icon { get { return IconProperty.GetValue(); } set { IconProperty.SetValue(value); } }
        private readonly Property<string> _privateIconProperty = new Property<string>();

        public Property<string> NameProperty { get { return _privateNameProperty; } }
        public string Name { get { return NameProperty.GetValue(); } set { NameProperty.SetValue(value); } }
        private readonly Property<string> _privateNameProperty = new Property<string>();

        public Property<string> DescriptionProperty { get { return _privateDescriptionProperty; } }
        public string Description { get { return DescriptionProperty.GetValue(); } set { DescriptionProperty.SetValue(value); } }
        private readonly Property<string> _privateDescriptionProperty = new Property<string>();

        public Property<bool> CollectedProperty { get { return _privateCollectedProperty; } }
        public bool Collected { get { return CollectedProperty.GetValue(); } set { CollectedProperty.SetValue(value); } }
        private readonly Property<bool> _privateCollectedProperty = new Property<bool>();

        public Property<bool> DetailedProperty { get { return _privateDetailedProperty; } }
        public bool Detailed { get { return DetailedProperty.GetValue(); } set { DetailedProperty.SetValue(value); } }
        private readonly Property<bool> _privateDetailedProperty = new Property<bool>();

	    public Property<string> ProgressProperty { get { return _privateProgressProperty; } }
	    public string Progress { get { return ProgressProperty.GetValue(); } set { ProgressProperty.SetValue(value); } }
	    private readonly Property<string> _privateProgressProperty = new Property<string>();

        /// <summary>
        /// New marks an award collected while its details were not open. Showing or hiding the
        /// details clears it.
        /// </summary>
        public Property<bool> NewProperty { get { return _privateNewProperty; } }
        public bool New { get { return NewProperty.GetValue(); } set { NewProperty.SetValue(value); } }
        private readonly Property<bool> _privateNewProperty = new Property<bool>();

	    public void ShowDetails() {
            New = false;
		    Detailed = true;
	    }

	    public void HideDetails() {
            New = false;
		    Detailed = false;
	    }

        /// <summary>
        /// Rereads the collected flag from storage, for example after the storage contents change.
        /// </summary>
        public void ResetCompletion(IAchievementsStorage achievementsStorage) {
            Collected = achievementsStorage.IsAchieved(_index);
        }

	    /// <summary>
	    /// Returns true only on the call that first completes the award. An award that is already
	    /// collected returns false at once, so repeated checks do not log the event again.
	    /// </summary>
	    public bool CheckCompletion(IAchievementsStorage achievementsStorage, Track track) {
		    if (Collected) { return false; }
            if (!track.Finished) { return false; }
		    if (_successOnly && track.Failed) { return false; }
            if ((int) track.Difficulty < _minDifficulty) { return false; }

		    // The same storage object is handed to the subclass as its global stats source.
		    if (!CheckCompletionInternal(achievementsStorage, track)) {
			    return false;
		    }

		    achievementsStorage.SetAchieved(_index);
		    FlurryAgent.Instance.logEvent(string.Format("AchievementCompleted_{0}", _index));

		    // Collected is known to be false at this point, so New ends up true unless the details
		    // view is open.
		    New = !Collected && !Detailed;
		    Collected = true;

		    return true;
	    }
	
	    /// <summary>
	    /// Subclasses override this with the real condition. The base version always fails.
	    /// </summary>
	    protected virtual bool CheckCompletionInternal(IGlobalStats stats, Track track) {
		    Debug.LogWarning("Not supposed to be here, award completion condition should be overriden");
		    return false;
	    }
    }


    public class ScoreAward : Award {
	    private int _score;
        public ScoreAward(IAchievementsStorage s, int i, bool so, Difficulty md, int score) : base(s, i, so, md) { _score = score; }

        #region Overrides of Award
        protected override bool CheckCompletionInternal(IGlobalStats stats, Track track) {
            return track.Score >= _score;
        }
        #endregion
    }

    public class BestStreakAward : Award {
        private int _streak;
        public BestStreakAward(IAchievementsStorage s, int i, bool so, Difficulty md, int streak) : base(s, i, so, md) { _streak = streak; }

        #region Overrides of Award
        protected override bool CheckCompletionInternal(IGlobalStats stats, Track track) {
            return track.BestStreak >= _streak;
        }
        #endregion
    }

    public class BestDodgeStreakAward : Award {
        private int _streak;
        public BestDodgeStreakAward(IAchievementsStorage s, int i, bool so, Difficulty md, int streak) : base(s, i, so, md) { _streak = streak; }

        #region Overrides of Award
        protected override bool CheckCompletionInternal(IGlobalStats stats, Track track) {
            return track.BestDodgeStreak >= _streak;
        }
        #endregion
    }

    public class NoDamageAward : Award {
        private float _minAllowedHealth;
        public NoDamageAward(IAchievementsStorage s, int i, bool so, Difficulty md, float minAllowedHealth) : base(s, i, so, md) { _minAllowedHealth = minAllowedHealth; }

        #region Overrides of Award
        protected override bool CheckCompletionInternal(IGlobalStats stats, Track track) {
            // Passes when the lowest normalized health reached during the track stayed at or above
            // the limit.
            return track.MinNormalizedHealth >= _minAllowedHealth;
        }
        #endregion
    }

    public class NearlyDeadAward : Award {
        private float _requiredMinHealth;
        public NearlyDeadAward(IAchievementsStorage s, int i, bool so, Difficulty md, float requiredMinHealth) : base(s, i, so, md) { _requiredMinHealth = requiredMinHealth; }

        #region Overrides of Award
        protected override bool CheckCompletionInternal(IGlobalStats stats, Track track) {
            // The opposite test: passes only if health dropped to the threshold or below at some
            // point.
            return track.MinNormalizedHealth <= _requiredMinHealth;
        }
        #endregion
    }

    public class TrackLengthAward : Award {
        private float _requiredTrackLength;
        public TrackLengthAward(IAchievementsStorage s, int i, bool so, Difficulty md, float requiredTrackLength) : base(s, i, so, md) { _requiredTrackLength = requiredTrackLength; }

        #region Overrides of Award
        protected override bool CheckCompletionInternal(IGlobalStats stats, Track track) {
            return track.TrackLength >= _requiredTrackLength;
        }
        #endregion
    }

    public class TotalStatAward : Award {
        private int _stat;
        private bool _hardcoreOnly;
        /// <summary>
        /// These two getters read the hardcore-only and all-difficulty versions of the same
        /// counter. _hardcoreOnly chooses which one counts.
        /// </summary>
        private Func<IGlobalStats, int> _hardcoreGetter, _totalGetter;

        public TotalStatAward(IAchievementsStorage s, int i, bool so, Difficulty md, int stat, bool hardcoreOnly,
                              Func<IGlobalStats, int> hardcoreGetter, Func<IGlobalStats, int> totalGetter)
            : base(s, i, so, md) {
            _stat = stat;
            _hardcoreOnly = hardcoreOnly;
            _hardcoreGetter = hardcoreGetter;
            _totalGetter = totalGetter;

            // Fills Progress at construction so the UI shows the current count before any track is
            // checked.
            UpdateProgress(s);
        }

        private int GetCurrentStat(IGlobalStats stats) { return _hardcoreOnly ? _hardcoreGetter(stats) : _totalGetter(stats); }

        protected override bool CheckCompletionInternal(IGlobalStats stats, Track track) {
            UpdateProgress(stats);
            return GetCurrentStat(stats) >= _stat;
        }

        private void UpdateProgress(IGlobalStats stats) {
            var curStat = GetCurrentStat(stats);
            // Shows for example "7 / 10" until the target is reached, then an empty string.
            Progress = curStat >= _stat ? string.Empty : String.Format("{0} / {1}", curStat, _stat);
        }
    }

    public class TotalTracksAward : TotalStatAward {
        /// <summary>
        /// Each subclass only names its counter pair. The tracksCount argument is the target for
        /// whichever counter that is.
        /// </summary>
        public TotalTracksAward(IAchievementsStorage s, int i, bool so, Difficulty md, int tracksCount, bool hardcoreOnly)
            : base(s, i, so, md, tracksCount, hardcoreOnly, st => st.HardcoreTracks, st => st.TotalTracks) { }
    }

    public class TotalTimeAward : TotalStatAward {
        public TotalTimeAward(IAchievementsStorage s, int i, bool so, Difficulty md, int tracksCount, bool hardcoreOnly)
            : base(s, i, so, md, tracksCount, hardcoreOnly, st => st.HardcoreTime, st => st.TotalTime) { }
    }

    public class TotalScoreAward : TotalStatAward {
        public TotalScoreAward(IAchievementsStorage s, int i, bool so, Difficulty md, int tracksCount, bool hardcoreOnly)
            : base(s, i, so, md, tracksCount, hardcoreOnly, st => st.HardcoreScore, st => st.TotalScore) { }
    }

    public class TotalPickupsAward : TotalStatAward {
        public TotalPickupsAward(IAchievementsStorage s, int i, bool so, Difficulty md, int tracksCount, bool hardcoreOnly)
            : base(s, i, so, md, tracksCount, hardcoreOnly, st => st.HardcorePickups, st => st.TotalPickups) { }
    }

    public class TotalMissesAward : TotalStatAward {
        public TotalMissesAward(IAchievementsStorage s, int i, bool so, Difficulty md, int tracksCount, bool hardcoreOnly)
            : base(s, i, so, md, tracksCount, hardcoreOnly, st => st.HardcoreMisses, st => st.TotalMisses) { }
    }

    public class TotalCrashesAward : TotalStatAward {
        public TotalCrashesAward(IAchievementsStorage s, int i, bool so, Difficulty md, int tracksCount, bool hardcoreOnly)
            : base(s, i, so, md, tracksCount, hardcoreOnly, st => st.HardcoreCrashes, st => st.TotalCrashes) { }
    }

    public class TotalDodgesAward : TotalStatAward {
        public TotalDodgesAward(IAchievementsStorage s, int i, bool so, Difficulty md, int tracksCount, bool hardcoreOnly)
            : base(s, i, so, md, tracksCount, hardcoreOnly, st => st.HardcoreDodges, st => st.TotalDodges) { }
    }
}
