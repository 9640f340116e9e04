/// <summary>
/// A track's title, artist, full path, and best results for normal, hardcore and insane play.
/// </summary>
public interface ITrack
{
    string Title { get; }
    string Artist { get; }
    string FullPath { get; }

    float BestNormalResult { get; }
    float BestHardcoreResult { get; }
    float BestInsaneResult { get; }
}
