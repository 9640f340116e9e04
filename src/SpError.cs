/// <summary>
/// Error kinds for track export, a missing embedded clip, file loading and unsupported formats.
/// </summary>
public enum SpError 
{
    TrackExportError,
    EmbeddedClipNotFound,
    FileLoadError,
    UnsupportedFormat,
}
