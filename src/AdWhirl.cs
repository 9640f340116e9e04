/*
 * Shows one AdWhirl banner only while both the Enabled and Visible flags are true. Each setter
 * calls UpdateBanner, which initializes the binding with PublisherId the first time a banner is
 * needed. It then creates or destroys the banner only when the combined state differs from the
 * recorded one. Start applies the inspector options, and Enabled is kept in PlayerPrefs under
 * EnabledLookupPref.
 */
using UnityEngine;

public class AdWhirl : MonoBehaviour, IAdsEngine
{
    public string PublisherId = "YOUR_ADWHIRL_PUBLISHER_ID";
    public bool BannerOnTop;
    public bool Test;
    public bool EnableOnStart;
    public bool ShowOnStart;
    /// <summary>
    /// An empty or null key turns off both the read in Start and the write in the Enabled setter.
    /// </summary>
    public string EnabledLookupPref = "AdWhirlEnabled";

    private bool _inited;
    private bool _visible;
    private bool _enabled;
    private bool _bannerCreated;

    private void UpdateBanner()
    {
        var visible = _enabled && _visible;

        if (visible && !_bannerCreated)
        {
            if (!_inited)
            {
                AdWhirlBinding.init(PublisherId);

                if (Test)
                {
                    AdWhirlBinding.setTestMode(true);
                }

                _inited = true;
            }

            Debug.Log("Creating banner");
            AdWhirlBinding.createBanner(BannerOnTop);
        }
        else if (!visible && _bannerCreated)
        {
            Debug.Log("Destroying banner");
            AdWhirlBinding.destroyBanner();
        }

        // Recording the combined state makes repeated sets with the same outcome do nothing, so
        // one banner is never created twice.
        _bannerCreated = visible;
    }

    private void Start()
    {
        if (EnableOnStart)
        {
            Enabled = true;
        }
        else if (!string.IsNullOrEmpty(EnabledLookupPref))
        {
            // A missing key reads as 1, so ads start enabled on a first run.
            Enabled = (PlayerPrefs.GetInt(EnabledLookupPref, 1) == 0) ? false : true;
        }

        if (ShowOnStart)
        {
            Visible = true;
        }
    }

    #region IAdsEngine implementation

    public bool Visible
    {
        get { return _visible; }
        set
        {
            _visible = value;
            UpdateBanner();
        }
    }

    public bool Enabled
    {
        get { return _enabled; }
        set
        {
            _enabled = value;

            if (!string.IsNullOrEmpty(EnabledLookupPref))
            {
                PlayerPrefs.SetInt(EnabledLookupPref, _enabled ? 1 : 0);
            }

            UpdateBanner();
        }
    }

    public bool SupportsFullscreenAd
    {
        get { return false; }
    }

    public void ShowFullscreenAd()
    {

    }

    #endregion
}
