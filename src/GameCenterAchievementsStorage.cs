/*
 * Adds Game Center on top of the PlayerPrefs store. While connected, achievement checks read the
 * list last fetched from the service, and unlocks and scores are reported to it; otherwise the
 * calls fall back to the base store. The constructor subscribes to GameCenterManager events and
 * then starts authentication. A successful sign-in requests the achievement list, and its load
 * callback fills _achievements and raises the change events so listeners re-query. Reporting an
 * achievement triggers another fetch. _connecting, _connected and _achievements are the state
 * shared across these callbacks.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GameCenterAchievementsStorage : PrefsAchievementsStorage {

	#region vars

	/// <summary>
	/// Maps the game's achievement indices to Game Center identifiers; an index not listed here
	/// always uses the local prefs.
	/// </summary>
	private Dictionary<int, string> _achievementIds = new Dictionary<int, string>() {
		{1, "StereoRideCheckeredFlag"},
		{2, "StereoRideCup"},
		{3, "StereoRideGreenHealth25"},
		{4, "StereoRideRedPrismX6"},
		{5, "StereoRideGlass"},
		{6, "StereoRideBronzeMedal"},
		{7, "StereoRideRedHealth50"},
		{8, "StereoRideSkullShield"},
		{9, "StereoRideWatches"},
		{10, "StereoRideSilverMedal"},
		{11, "StereoRideWeight500"},
		{12, "StereoRideBluePrismX6"},
		{13, "StereoRideLightning"},
		{14, "StereoRideGoldMedal"},
		{15, "StereoRideNuke"},
		{16, "StereoRidePurpleHealth100"}
	};

	/// <summary>
	/// This is null before the first load and after logout, and it is set to an empty list when a
	/// load fails.
	/// </summary>
	private List<GameCenterAchievement> _achievements;
	
	private bool _connecting;
	private bool _connected;
	
	/// <summary>
	/// Leaderboard identifier passed to reportScore.
	/// </summary>
	private const string StereoRideGlobalHighScore = "StereoRideGlobalHighScore";

	#endregion
	
	#region constructor
	
	/// <summary>
	/// The lambdas are subscribed to static events and never removed, so each instance created adds
	/// its own set of handlers.
	/// </summary>
	public GameCenterAchievementsStorage ():base() {
		GameCenterManager.playerAuthenticated += () => OnAuthenticated (true, string.Empty);
		GameCenterManager.playerFailedToAuthenticate += (error) => OnAuthenticated (false, error);
		GameCenterManager.playerLoggedOut += () => OnLoggedOut ();

		GameCenterManager.reportAchievementFailed += (error) => OnAchievementReported (false, error, string.Empty);		
		GameCenterManager.reportAchievementFinished += (achievementId) => OnAchievementReported (true, string.Empty, achievementId);

		// A failed load supplies an empty list, so while connected, mapped indices read as not
		// achieved instead of falling back to the prefs.
		GameCenterManager.loadAchievementsFailed += (error) => OnAchievementsLoaded (false, error, new List<GameCenterAchievement>());
		GameCenterManager.achievementsLoaded += (achievements) => OnAchievementsLoaded (true, string.Empty, achievements);
		
		GameCenterManager.resetAchievementsFailed += (error) => OnAchievementsReset (false, error);
		GameCenterManager.resetAchievementsFinished += () => OnAchievementsReset(true, string.Empty);
		
		GameCenterManager.retrieveAchievementMetadataFailed += (error) => OnAchievementsDataLoaded (false, error, new List<GameCenterAchievementMetadata>());
		GameCenterManager.achievementMetadataLoaded += (achievementsData) => OnAchievementsDataLoaded (true, string.Empty, achievementsData);
		
		// Authentication starts last, after every handler is registered to receive its result.
		Connect ();
	}
	
	#endregion
	
	#region properties
	
	public event Action OnConnectionStatusChange;
	
	public bool Connected{get{return _connected;}}
	
	public bool Connecting{get{return _connecting;}}
	
	protected void InvokeOnConnectionStatusChange(){
		if (OnConnectionStatusChange != null) {
			OnConnectionStatusChange();
		}
	}
	
	#endregion
	
	/// <summary>
	/// Only _connected is checked, so calling this while a sign-in is still pending requests
	/// authentication again.
	/// </summary>
	public void Connect(){
		if (_connected) {
			Debug.Log("GameCenter is already connected");
			return;
		}

		_connecting = true;
		InvokeOnConnectionStatusChange ();

		GameCenterBinding.authenticateLocalPlayer ();
	}
	
	#region authorization
	
	private void OnAuthenticated(bool success, string message){

		Debug.Log ("OnAuthenticated: " + success + (success ? string.Empty : ", " + message));

		// Cleared on both outcomes; only success goes on to set _connected.
		_connecting = false;

		if (!success)
			return;

		// The fetch is asynchronous; its result arrives through the achievementsLoaded handler.
		GameCenterBinding.getAchievements();

		_connected = true;
		InvokeOnConnectionStatusChange ();

		//request achievements loading
		InvokeOnAchievementsChange ();
		// If no list has been loaded yet, listeners re-reading now get false for mapped
		// achievements until the load callback fires.
		InvokeOnHighScoreChange ();
	}
	
	private void OnLoggedOut(){
		Debug.Log ("OnLoggedOut");

		// Dropping the list and clearing _connected sends IsAchieved back to the local prefs.
		_achievements = null;

		_connected = false;
		InvokeOnConnectionStatusChange ();
		
		//request achievements loading
		InvokeOnAchievementsChange ();
		InvokeOnHighScoreChange ();
	}
	
	#endregion

	#region achievements

	private void OnAchievementsDataLoaded(bool success, string message, List<GameCenterAchievementMetadata> achievementsData){
		Debug.Log ("OnAchievementsDataLoaded: " + success + (success ? string.Empty : ", " + message));
	}

	private void OnAchievementsLoaded(bool success, string message, List<GameCenterAchievement> achievements){
		Debug.Log ("OnAchievementsLoaded: " + success + (success ? string.Empty : ", " + message));
		// Replaces the whole list rather than merging it.
		_achievements = achievements;

		InvokeOnAchievementsChange ();
		InvokeOnHighScoreChange ();
	}
	
	private void OnAchievementReported(bool success, string message, string achievementId){
		Debug.Log ("OnAchievementReported: " + success + (success ? string.Empty : ", " + message));
		if (!success)
			return;

		// Re-fetches so _achievements includes the newly completed entry; the load callback then
		// raises the change events.
		GameCenterBinding.getAchievements();
	}

	private void OnAchievementsReset(bool success, string message){
		Debug.Log ("OnAchievementsReset: " + success + (success ? string.Empty : ", " + message));
		if (!success)
			return;

		InvokeOnAchievementsChange ();
		InvokeOnHighScoreChange ();
	}
	
	/// <summary>
	/// For example, index 3 while connected searches the list for its identifier and returns that
	/// entry's completed flag, or false if it is absent. An index such as 20, or any index while
	/// disconnected, reads the prefs.
	/// </summary>
	public override bool IsAchieved (int achievementIndex)
	{
		if (_achievementIds.ContainsKey (achievementIndex) && _connected) {
			string achievementId = _achievementIds[achievementIndex];

			if (_achievements == null)
				return false;

			foreach (var achievement in _achievements) {
				if (achievement.identifier == achievementId)
					return achievement.completed;
			}

			return false;
		}

		return base.IsAchieved (achievementIndex);
	}
	
	public override void SetAchieved (int achievementIndex)
	{
		if (_achievementIds.ContainsKey (achievementIndex) && _connected) {
			string achievementId = _achievementIds[achievementIndex];
			Debug.Log ("Reporting achievement " + achievementId);

			// Reports 100 percent progress, marking the achievement fully complete.
			GameCenterBinding.reportAchievement (achievementId, 100);
		}

		// The local flag is always written, connected or not, and the base call raises
		// OnAchievementsChange.
		base.SetAchieved (achievementIndex);
	}
	
	#endregion
	
	#region stats

	/// <summary>
	/// Only the score is reported, and only when connected. The base is not called, so this
	/// override changes no local totals and no local high score.
	/// </summary>
	public override void AddTrack (int time, int score, int pickups, int misses ,int crashes, int dodges, bool hardcore)
	{
		//report only global stats, i.e. score
		//achievements will be updated after api request
		if (_connected) {
			Debug.Log ("Reporting score " + score);
			GameCenterBinding.reportScore (score, StereoRideGlobalHighScore);
		}
	}
	
	#endregion
}
