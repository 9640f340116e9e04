/*
 * Drives Mocean ads through MoceanAndroid. Start initializes it with the inspector settings and
 * hides the banner. After that the banner is shown only while both Enabled and Visible are true.
 */
using UnityEngine;

public class Mocean : MonoBehaviour, IAdsEngine
{
    public enum AdPlacement{
        /// <summary>
        /// Members count up from 0 in declared order, so reordering changes the placement passed to
        /// Init.
        /// </summary>
        TopLeft = 0, 
        TopCenter, 
        TopRight,
        Centered,
        BottomLeft,
        BottomCenter,
        BottomRight
    };
    
    public int site;
    public int zone;
    public AdPlacement placement;
    public int updateTime;
    public bool internalBrowser;
    
    private bool _enabled;
    private bool _visible;
    private bool _bannerVisible;

    #region IAdsEngine implementation

    public bool SupportsFullscreenAd
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Fullscreen requests are ignored while disabled; Visible does not matter here.
    /// </summary>
    public void ShowFullscreenAd()
    {
        if (!_enabled)
        {
            return;
        }

        MoceanAndroid.Show();
    }

    public bool Enabled
    {
        get { return _enabled; }
        set
        {
            _enabled = value;
            UpdateBannerAdVisibility();
        }
    }

    public bool Visible
    {
        get { return _visible; }
        set
        {
            _visible = value;
            UpdateBannerAdVisibility();
        }
    }

    private void UpdateBannerAdVisibility()
    {
        var visible = _visible && _enabled;

        // ShowBanner runs only when the combined state changes; _bannerVisible starts false,
        // matching the hidden banner.
        if (visible != _bannerVisible)
        {
            _bannerVisible = visible;
            MoceanAndroid.ShowBanner(visible);
        }
    }

    #endregion

    #region Unity

    void Start()
    {
        MoceanAndroid.Init(site, zone, placement, updateTime, internalBrowser);
        MoceanAndroid.ShowBanner(false);
    }

    #endregion
}
