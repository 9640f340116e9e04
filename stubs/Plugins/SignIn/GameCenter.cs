// Stand-in for the Game Center sign-in plug-in (GameCenterManager, GameCenterBinding, GameCenterAchievement,
// GameCenterAchievementMetadata). The player is never signed in: authentication fails, and achievement
// fetches and reports fail. Answers are raised at once, inside the call; test code may raise sign-in, log-out
// and achievements-loaded itself.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameCenterAchievement
{
    public string identifier;
    public bool completed;
}

// No field of it is read.
public class GameCenterAchievementMetadata
{
}

public static class GameCenterManager
{
    public static event Action playerAuthenticated;
    public static event Action<string> playerFailedToAuthenticate;
    public static event Action playerLoggedOut;
    public static event Action<string> reportAchievementFailed;
    public static event Action<string> reportAchievementFinished;
    public static event Action<string> loadAchievementsFailed;
    public static event Action<List<GameCenterAchievement>> achievementsLoaded;
    public static event Action<string> resetAchievementsFailed;
    public static event Action resetAchievementsFinished;
    public static event Action<string> retrieveAchievementMetadataFailed;
    public static event Action<List<GameCenterAchievementMetadata>> achievementMetadataLoaded;

    static GameCenterManager()
    {
        EngineHost.OnReset += () =>
        {
            playerAuthenticated = null;
            playerFailedToAuthenticate = null;
            playerLoggedOut = null;
            reportAchievementFailed = null;
            reportAchievementFinished = null;
            loadAchievementsFailed = null;
            achievementsLoaded = null;
            resetAchievementsFailed = null;
            resetAchievementsFinished = null;
            retrieveAchievementMetadataFailed = null;
            achievementMetadataLoaded = null;
        };
    }

    internal static void RaisePlayerAuthenticated() => playerAuthenticated?.Invoke();
    internal static void RaisePlayerFailedToAuthenticate(string error) => playerFailedToAuthenticate?.Invoke(error);
    internal static void RaisePlayerLoggedOut() => playerLoggedOut?.Invoke();
    internal static void RaiseReportAchievementFailed(string error) => reportAchievementFailed?.Invoke(error);
    internal static void RaiseLoadAchievementsFailed(string error) => loadAchievementsFailed?.Invoke(error);
    internal static void RaiseAchievementsLoaded(List<GameCenterAchievement> list) => achievementsLoaded?.Invoke(list);
}

public static class GameCenterBinding
{
    private const string NotSignedIn = "The player is not signed in";

    public static void authenticateLocalPlayer()
    {
        Debug.Log("[GameCenter] authentication failed");
        GameCenterManager.RaisePlayerFailedToAuthenticate(NotSignedIn);
    }

    public static void getAchievements()
    {
        GameCenterManager.RaiseLoadAchievementsFailed(NotSignedIn);
    }

    /// <summary>
    /// Both arguments are ignored here, and any achievement gets the same not-signed-in failure,
    /// while the real binding sends the progress to Game Center.
    /// </summary>
    public static void reportAchievement(string identifier, float percentComplete)
    {
        GameCenterManager.RaiseReportAchievementFailed(NotSignedIn);
    }

    /// <summary>
    /// The score and leaderboard only reach the log and no event is raised, while the real binding
    /// submits the score to Game Center.
    /// </summary>
    public static void reportScore(long score, string leaderboardId)
    {
        Debug.Log("[GameCenter] score " + score + " not reported: " + NotSignedIn);
    }
}
