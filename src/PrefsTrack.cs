/*
 * Plain in-memory track record whose six properties hold a title, an artist, a path and three best
 * results; PrefsPlaylist fills it from PlayerPrefs.
 */
using UnityEngine;

public class PrefsTrack : ITrack
{
    public PrefsTrack()
    {
    }

    /// <summary>
    /// Copies every property, so the copy can be changed without altering the source object.
    /// </summary>
    public PrefsTrack(ITrack other)
    {
        Title = other.Title;
        Artist = other.Artist;
        FullPath = other.FullPath;
        BestNormalResult = other.BestNormalResult;
        BestHardcoreResult = other.BestHardcoreResult;
        BestInsaneResult = other.BestInsaneResult;
    }

    public string Title
    {
        get;
        set;
    }

    public string Artist
    {
        get;
        set;
    }

    public string FullPath
    {
        get;
        set;
    }

    public float BestNormalResult
    {
        get;
        set;
    }

    public float BestHardcoreResult
    {
        get;
        set;
    }

    public float BestInsaneResult
    {
        get;
        set;
    }
}
