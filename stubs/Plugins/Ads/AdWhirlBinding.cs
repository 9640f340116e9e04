// Stand-in for the AdWhirl ad plug-in (AdWhirlBinding): keeps whether the banner is shown and where.
using UnityEngine;

public static class AdWhirlBinding
{
    public static bool BannerShown;
    public static bool BannerOnTop;
    public static bool TestMode;

    static AdWhirlBinding()
    {
        EngineHost.OnReset += () => BannerShown = BannerOnTop = TestMode = false;
    }

    public static void init(string publisherId)
    {
        Debug.Log("[AdWhirl] init " + publisherId);
    }

    public static void setTestMode(bool test)
    {
        TestMode = test;
    }

    /// <summary>
    /// Only records the flags and logs; no ad banner is requested or displayed.
    /// </summary>
    public static void createBanner(bool onTop)
    {
        BannerShown = true;
        BannerOnTop = onTop;
        Debug.Log("[AdWhirl] banner shown " + (onTop ? "on top" : "at bottom"));
    }

    public static void destroyBanner()
    {
        BannerShown = false;
        Debug.Log("[AdWhirl] banner removed");
    }
}
