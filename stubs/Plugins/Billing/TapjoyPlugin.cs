// Stand-in for the Tapjoy plug-in (TapjoyPlugin, TapjoyVirtualGood): tap points, virtual goods,
// offer wall and display ads. The account has 0 tap points and owns no virtual good; the offer wall
// and the virtual-goods view are recorded as shown and nothing is bought there. The display ad keeps
// whether it is loaded and shown and where. Callbacks go at once, by SendMessage, to the object named in
// SetCallbackHandler. Test code may change the balance and goods (RaiseTapPointsLoaded).
using System;
using System.Collections.Generic;
using UnityEngine;

public class TapjoyVirtualGood
{
    public string name;
    public int owned;
}

public static class TapjoyPlugin
{
    private static string _handler;
    private static int _tapPoints;
    private static TapjoyVirtualGood[] _goods = new TapjoyVirtualGood[0];

    public static bool DisplayAdLoaded;
    public static bool DisplayAdShown;
    public static bool DisplayAdAutoRefresh;
    public static int DisplayAdX;
    public static int DisplayAdY;
    public static int OffersShown;
    public static int VirtualGoodsViewShown;

    static TapjoyPlugin()
    {
        EngineHost.OnReset += () =>
        {
            _handler = null;
            _tapPoints = 0;
            _goods = new TapjoyVirtualGood[0];
            DisplayAdLoaded = DisplayAdShown = DisplayAdAutoRefresh = false;
            DisplayAdX = DisplayAdY = OffersShown = VirtualGoodsViewShown = 0;
        };
    }

    public static void SetCallbackHandler(string objectName)
    {
        _handler = objectName;
    }

    public static void EnableLogging(bool enable)
    {
    }

    public static void RequestTapjoyConnect(string appId, string secretKey)
    {
        Debug.Log("[TapjoyPlugin] connected " + appId);
    }

    public static void SetEarnedPointsNotifier()
    {
    }

    public static void InitVirtualGoods()
    {
    }

    public static void GetTapPoints()
    {
        Send("TapPointsLoaded", _tapPoints.ToString());
    }

    public static int QueryTapPoints()
    {
        return _tapPoints;
    }

    public static TapjoyVirtualGood[] GetPurchasedVirtualGoodsArray()
    {
        return (TapjoyVirtualGood[])_goods.Clone();
    }

    public static void ShowOffers()
    {
        OffersShown++;
        Debug.Log("[TapjoyPlugin] offer wall shown");
    }

    public static void ShowVirtualGoodsView()
    {
        VirtualGoodsViewShown++;
        Debug.Log("[TapjoyPlugin] virtual goods view shown");
    }

    public static void SetDisplayAdContentSize(int size)
    {
    }

    public static void GetDisplayAd()
    {
        DisplayAdLoaded = true;
        Send("DisplayAdLoaded", string.Empty);
    }

    public static void RefreshDisplayAd(bool refresh)
    {
        DisplayAdAutoRefresh = refresh;
    }

    public static void ShowDisplayAd()
    {
        DisplayAdShown = true;
    }

    public static void HideDisplayAd()
    {
        DisplayAdShown = false;
    }

    public static void MoveDisplayAd(int x, int y)
    {
        DisplayAdX = x;
        DisplayAdY = y;
    }

    private static void Send(string callback, string message)
    {
        var handler = string.IsNullOrEmpty(_handler) ? null : GameObject.Find(_handler);
        if (handler != null)
        {
            handler.SendMessage(callback, message);
        }
    }

    internal static void RaiseTapPointsLoaded(int tapPoints, params TapjoyVirtualGood[] goods)
    {
        _tapPoints = tapPoints;
        _goods = goods;
        Send("TapPointsLoaded", tapPoints.ToString());
    }
}
