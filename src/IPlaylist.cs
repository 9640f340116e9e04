/*
 * Editable track list, with removal by file name and result recording per difficulty.
 */
using System.Collections.Generic;
using Ui;

public interface IPlaylist
{
    List<ITrack> Tracks { get; }

    void Add(ITrack track);
    void Remove(string fileName);
    void Set(IEnumerable<ITrack> tracks);
    float SetTrackResult(string fileName, Difficulty difficulty, float result);
}
