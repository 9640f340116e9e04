/*
 * Keeps achievements and running play statistics in Unity PlayerPrefs, reading or writing a key on
 * every property access, so no value is held in memory. Each achievement is stored by index as an
 * int flag. AddTrack folds one finished track into the high score and all running totals. The
 * virtual members let a subclass send these calls elsewhere, and the change events tell listeners
 * when an achievement is set or the high score is written.
 */
using UnityEngine;
using System;

public class PrefsAchievementsStorage :IGlobalStats, IAchievementsStorage {

	/// <summary>
	/// The key is this prefix followed by the decimal index, so achievement 7 is stored under
	/// "Achievement7".
	/// </summary>
	private const string AchievementPref = "Achievement";

	#region events

	public event Action OnAchievementsChange;
	public event Action OnHighScoreChange;
	
	protected void InvokeOnAchievementsChange(){
		if (OnAchievementsChange != null) {
			OnAchievementsChange();
		}
	}
	
	protected void InvokeOnHighScoreChange(){
		if (OnHighScoreChange != null) {
			OnHighScoreChange();
		}
	}

	#endregion
	
	#region IAchievementsStorage implementation
	public virtual bool IsAchieved (int achievementIndex)
	{
		string key = string.Format ("{0}{1}", AchievementPref, achievementIndex);
		// A missing key, or any stored value other than 1, counts as not achieved.
		return PlayerPrefs.HasKey(key) && PlayerPrefs.GetInt (key) == 1;
	}

	public virtual void SetAchieved (int achievementIndex)
	{
		string key = string.Format ("{0}{1}", AchievementPref, achievementIndex);
		// Storing 1 again changes nothing on disk, but the change event still fires on every call,
		// including repeats.
		PlayerPrefs.SetInt (key, 1);
		InvokeOnAchievementsChange ();
	}
	#endregion

	#region IGlobalStats implementation
	
	/// <summary>
	/// This is a read-only alias; writes go through PersonalHighScore.
	/// </summary>
	public int HighScore {
		get {
			return PersonalHighScore;
		}
	}
	
	public int PersonalHighScore {
		get { return PlayerPrefs.GetInt ("PersonalHighScore", 0); }

		set{ 
			// The event fires on every write, even when the value is unchanged.
			PlayerPrefs.SetInt ("PersonalHighScore", value);
			InvokeOnHighScoreChange();
		}
	}
	
	public int TotalTracks {
		get { return PlayerPrefs.GetInt ("TotalTracks", 0); }
		
		set{PlayerPrefs.SetInt ("TotalTracks", value);}
	}
	
	public int TotalTime {
		get { return PlayerPrefs.GetInt ("TotalTime", 0); }
		
		set{PlayerPrefs.SetInt ("TotalTime", value);}
	}
	
	public int TotalScore {
		get { return PlayerPrefs.GetInt ("TotalScore", 0); }
		
		set{PlayerPrefs.SetInt ("TotalScore", value);}
	}
	
	public int TotalPickups {
		get { return PlayerPrefs.GetInt ("TotalPickups", 0); }
		
		set{PlayerPrefs.SetInt ("TotalPickups", value);}
	}
	
	public int TotalMisses {
		get { return PlayerPrefs.GetInt ("TotalMisses", 0); }
		
		set{PlayerPrefs.SetInt ("TotalMisses", value);}
	}
	
	public int TotalCrashes {
		get { return PlayerPrefs.GetInt ("TotalCrashes", 0); }
		
		set{PlayerPrefs.SetInt ("TotalCrashes", value);}
	}
	
	public int TotalDodges {
		get { return PlayerPrefs.GetInt ("TotalDodges", 0); }
		
		set{PlayerPrefs.SetInt ("TotalDodges", value);}
	}
	
	public int HardcoreTracks {
		get { return PlayerPrefs.GetInt ("HardcoreTracks", 0); }
		
		set{PlayerPrefs.SetInt ("HardcoreTracks", value);}
	}
	
	public int HardcoreTime {
		get { return PlayerPrefs.GetInt ("HardcoreTime", 0); }
		
		set{PlayerPrefs.SetInt ("HardcoreTime", value);}
	}
	
	public int HardcoreScore {
		get { return PlayerPrefs.GetInt ("HardcoreScore", 0); }
		
		set{PlayerPrefs.SetInt ("HardcoreScore", value);}
	}
	
	public int HardcorePickups {
		get { return PlayerPrefs.GetInt ("HardcorePickups", 0); }
		
		set{PlayerPrefs.SetInt ("HardcorePickups", value);}
	}
	
	public int HardcoreMisses {
		get { return PlayerPrefs.GetInt ("HardcoreMisses", 0); }
		
		set{PlayerPrefs.SetInt ("HardcoreMisses", value);}
	}
	
	public int HardcoreCrashes {
		get { return PlayerPrefs.GetInt ("HardcoreCrashes", 0); }
		
		set{PlayerPrefs.SetInt ("HardcoreCrashes", value);}
	}
	
	public int HardcoreDodges {
		get { return PlayerPrefs.GetInt ("HardcoreDodges", 0); }
		
		set{PlayerPrefs.SetInt ("HardcoreDodges", value);}
	}

	/// <summary>
	/// Each += is a PlayerPrefs read followed by a write. For example, TotalTime 120 plus a time of
	/// 45 stores 165. The sums use unchecked int arithmetic, so a total that passes int.MaxValue
	/// wraps to a negative number.
	/// </summary>
	public virtual void AddTrack (int time, int score, int pickups, int misses ,int crashes, int dodges, bool hardcore)
	{
		// Only a strictly higher score replaces the best. With a best of 500, a score of 500
		// leaves it unchanged and fires no event, while 620 is stored.
		if (PersonalHighScore < score) {
			PersonalHighScore = score;
		}

		TotalTracks += 1;
		TotalTime += time;
		TotalScore += score;
		TotalPickups += pickups;
		TotalMisses += misses;
		TotalCrashes += crashes;
		TotalDodges += dodges;
		
		// Hard-mode totals are a subset: a hardcore track has already been counted in the overall
		// totals above.
		if (hardcore) {
			HardcoreTracks += 1;
			HardcoreTime += time;
			HardcoreScore += score;
			HardcorePickups += pickups;
			HardcoreMisses += misses;
			HardcoreCrashes += crashes;
			HardcoreDodges += dodges;
		}
	}

	#endregion
}
