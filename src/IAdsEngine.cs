/// <summary>
/// Contract for switching ads on, showing them, and showing fullscreen ads when supported.
/// </summary>
public interface IAdsEngine
{
    bool Enabled { get; set; }
    bool Visible { get; set; }
    bool SupportsFullscreenAd { get; }

    void ShowFullscreenAd();
}
