/*
 * Keeps a most-recently-used list of file names in PlayerPrefs, stored under one key per position
 * and capped at RecentListSize (10) entries. Pop moves a file to the front and Remove drops it.
 * Both read the list, change it and rewrite it through SaveTracks, which truncates it to the size
 * limit.
 */
using UnityEngine;
using System.Collections.Generic;

public class PrefsTracksHistory : ITracksHistory
{
    const string InitedPref = "TracksHistoryInited";
    const string TrackPref = "TracksHistoryItem";

    public PrefsTracksHistory(List<string> defaultFiles)
    {
        if (!PlayerPrefs.HasKey(InitedPref))
        {
            SaveTracks(defaultFiles);

            PlayerPrefs.SetInt(InitedPref, 1);
        }
    }

    public int RecentListSize
    {
        get { return 10; }
    }

    void SaveTracks(List<string> fileNames)
    {
        int index = 0;
        foreach (var file in fileNames)
        {
            string pref = string.Format("{0}{1}", TrackPref, index);
            PlayerPrefs.SetString(pref, file);

            index++;
            // Writing stops at 10 entries, so popping an eleventh file drops the oldest. Index is
            // then 10, and the key at that position is deleted if present, which ends the list for
            // the reader.
            if (index >= RecentListSize)
            {
                break;
            }
        }

        string s = string.Format("{0}{1}", TrackPref, index);
        if (PlayerPrefs.HasKey(s))
        {
            PlayerPrefs.DeleteKey(s);
        }
    }

    public void Pop(string fileName)
    {
        var tracks = RecentTracks;
        tracks.Remove(fileName);
        tracks.Insert(0, fileName);

        SaveTracks(tracks);
    }

    public void Remove(string fileName)
    {
        var tracks = RecentTracks;
        tracks.Remove(fileName);

        SaveTracks(tracks);
    }

    public List<string> RecentTracks
    {
        get
        {
            var recentFiles = new List<string>();
            for (int i = 0; i < RecentListSize; i++)
            {
                string pref = string.Format("{0}{1}", TrackPref, i);
                if (!PlayerPrefs.HasKey(pref))
                {
                    break;
                }

                recentFiles.Add(PlayerPrefs.GetString(pref));
            }

            return recentFiles;
        }
    }
}
