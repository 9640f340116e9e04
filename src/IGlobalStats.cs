/// <summary>
/// Read-only lifetime totals of tracks, time, score, pickups, misses, crashes and dodges, kept both
/// overall and for hardcore play.
/// </summary>
public interface IGlobalStats
{
    int TotalTracks { get; }
    int TotalTime { get; }
    int TotalScore { get; }
    int TotalPickups { get; }
    int TotalMisses { get; }
    int TotalCrashes { get; }
    int TotalDodges { get; }

    int HardcoreTracks { get; }
    int HardcoreTime { get; }
    int HardcoreScore { get; }
    int HardcorePickups { get; }
    int HardcoreMisses { get; }
    int HardcoreCrashes { get; }
    int HardcoreDodges { get; }
}
