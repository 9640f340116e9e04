// Stand-in for the Mocean ad plug-in (MoceanAndroid): keeps whether the banner is shown and where
// (the placement given at Init), and counts the full-screen ads shown.
using System;
using UnityEngine;

public static class MoceanAndroid
{
    public static bool BannerShown;
    public static Enum Placement;
    public static int FullscreenAdsShown;

    static MoceanAndroid()
    {
        EngineHost.OnReset += () =>
        {
            BannerShown = false;
            Placement = null;
            FullscreenAdsShown = 0;
        };
    }

    public static void Init(int site, int zone, Enum placement, int updateTime, bool internalBrowser)
    {
        Placement = placement;
        Debug.Log("[Mocean] init site " + site + ", zone " + zone + ", placement " + placement);
    }

    public static void ShowBanner(bool show)
    {
        BannerShown = show;
    }

    public static void Show()
    {
        FullscreenAdsShown++;
        Debug.Log("[Mocean] full-screen ad shown");
    }
}
