/*
 * Persists a playlist in PlayerPrefs as one group of keys per track, each key named by a fixed
 * prefix followed by the track's position. The Tracks getter rebuilds the whole list from these
 * keys on every read. Add, Remove, Set and SetTrackResult each edit that list in memory and write
 * all of it back through SaveTracks. The default list is written only on first use, guarded by a
 * flag key. Tracks returned by the getter are fresh objects, so editing them changes nothing
 * stored until they are saved.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PrefsPlaylist : IPlaylist
{
    const string InitedPref = "PlaylistInited";
    const string TrackPref = "PlaylistItem";
    const string TrackTitlePref = "PlaylistItemTitle";
    const string TrackArtistPref = "PlaylistItemArtist";
    const string TrackBestNormalResultPref = "PlaylistItemBestNormalResult";
    const string TrackBestHardcoreResultPref = "PlaylistItemBestHardcoreResult";
    const string TrackBestInsaneResultPref = "PlaylistItemBestInsaneResult";

    public PrefsPlaylist(List<ITrack> defaultTracks)
    {
        // The flag makes the default list a one-time seed, so later runs keep whatever list was
        // stored since.
        if (!PlayerPrefs.HasKey(InitedPref))
        {
            SaveTracks(defaultTracks);

            PlayerPrefs.SetInt(InitedPref, 1);
        }
    }

    void SaveTracks(IEnumerable<ITrack> tracks)
    {
        int index = 0;
        foreach (var track in tracks)
        {
            string pref = string.Format("{0}{1}", TrackPref, index);
            PlayerPrefs.SetString(pref, track.FullPath);

            string prefTitle = string.Format("{0}{1}", TrackTitlePref, index);
            PlayerPrefs.SetString(prefTitle, track.Title);

            string prefArtist = string.Format("{0}{1}", TrackArtistPref, index);
            PlayerPrefs.SetString(prefArtist, track.Artist);

            string prefBestNormalResult = string.Format("{0}{1}", TrackBestNormalResultPref, index);
            PlayerPrefs.SetFloat(prefBestNormalResult, track.BestNormalResult);

            string prefBestHardcoreResult = string.Format("{0}{1}", TrackBestHardcoreResultPref, index);
            PlayerPrefs.SetFloat(prefBestHardcoreResult, track.BestHardcoreResult);

            string prefBestInsaneResult = string.Format("{0}{1}", TrackBestInsaneResultPref, index);
            PlayerPrefs.SetFloat(prefBestInsaneResult, track.BestInsaneResult);

            index++;
        }

        // Readers stop at the first index with no path key. Deleting the path key just after the
        // last written track therefore hides stale entries left from a longer list, although their
        // title, artist and result keys stay in storage.
        string s = string.Format("{0}{1}", TrackPref, index);
        if (PlayerPrefs.HasKey(s))
        {
            PlayerPrefs.DeleteKey(s);
        }
    }

    public void Add(ITrack track)
    {
        var tracks = Tracks;

        // Tracks are matched by FullPath; adding a path that is already present returns without
        // writing anything.
        foreach (var t in tracks)
        {
            if (t.FullPath == track.FullPath)
            {
                return;
            }
        }

        tracks.Insert(tracks.Count, track);

        SaveTracks(tracks);
    }

    public void Set(IEnumerable<ITrack> tracks)
    {
        SaveTracks(tracks);
    }

    public void Remove(string fileName)
    {
        var tracks = Tracks;

        // Only the first match is removed. The break is required because changing the list would
        // make the next step of the foreach throw. The list is rewritten even when no track
        // matched.
        foreach (var track in tracks)
        {
            if (track.FullPath == fileName)
            {
                tracks.Remove(track);
                break;
            }
        }

        SaveTracks(tracks);
    }

    public float SetTrackResult(string fileName, Ui.Difficulty difficulty, float result)
    {
        // This stays the return value when no track has this path or the difficulty matches no
        // case.
        float previousValue = -1;

        var newTracks = new List<ITrack>();
        var tracks = Tracks;

        foreach (var track in tracks)
        {
            if (track.FullPath == fileName)
            {
                // The match is copied rather than edited, and the best score can only grow.
                // Example: stored 0.7 with result 0.5 keeps 0.7 and returns 0.7; result 0.9 stores
                // 0.9 and still returns 0.7.
                var newTrack = new PrefsTrack(track);

                switch (difficulty)
                {
                    case Ui.Difficulty.Normal: previousValue = newTrack.BestNormalResult; newTrack.BestNormalResult = Mathf.Max(previousValue, result); break;
                    case Ui.Difficulty.Hardcore: previousValue = newTrack.BestHardcoreResult; newTrack.BestHardcoreResult = Mathf.Max(previousValue, result); break;
                    case Ui.Difficulty.Insane: previousValue = newTrack.BestInsaneResult; newTrack.BestInsaneResult = Mathf.Max(previousValue, result); break;
                }
                newTracks.Add(newTrack);
            }
            else
            {
                newTracks.Add(track);
            }
        }

        SaveTracks(newTracks);

        return previousValue;
    }

    public List<ITrack> Tracks
    {
        get
        {
            var tracks = new List<ITrack>();

            int index = 0;
            while (true)
            {
                string pref = string.Format("{0}{1}", TrackPref, index);
                if (!PlayerPrefs.HasKey(pref))
                {
                    break;
                }

                var track = new PrefsTrack();
                track.FullPath = PlayerPrefs.GetString(pref);

                string prefTitle = string.Format("{0}{1}", TrackTitlePref, index);
                track.Title = PlayerPrefs.GetString(prefTitle, string.Empty);

                string prefArtist = string.Format("{0}{1}", TrackArtistPref, index);
                track.Artist = PlayerPrefs.GetString(prefArtist, string.Empty);

                string prefBestNormalResult = string.Format("{0}{1}", TrackBestNormalResultPref, index);
                // Missing result keys read as -1, so a track with no score reports -1, and any
                // result above -1 becomes its best.
                track.BestNormalResult = PlayerPrefs.GetFloat(prefBestNormalResult, -1.0f);

                string prefBestHardcoreResult = string.Format("{0}{1}", TrackBestHardcoreResultPref, index);
                track.BestHardcoreResult = PlayerPrefs.GetFloat(prefBestHardcoreResult, -1.0f);

                string prefBestInsaneResult = string.Format("{0}{1}", TrackBestInsaneResultPref, index);
                track.BestInsaneResult = PlayerPrefs.GetFloat(prefBestInsaneResult, -1.0f);

                tracks.Add(track);

                index++;
            }

            return tracks;
        }
    }
}
