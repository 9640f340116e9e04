/*
 * Extends the global totals with per-index achievement flags, high scores, change events, and
 * recording of one finished track's statistics.
 */
using System;

public interface IAchievementsStorage : IGlobalStats
{
    event Action OnAchievementsChange;
    event Action OnHighScoreChange;

    int HighScore { get; }
    int PersonalHighScore { get; }

    bool IsAchieved(int achievementIndex);
    void SetAchieved(int achievementIndex);
    void AddTrack(int time, int score, int pickups, int misses, int crashes, int dodges, bool hardcore);
}
