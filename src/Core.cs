/*
 * Runs the game as one scene component. During Awake it finds plugin components, picks an ads
 * provider, builds the settings, energy, achievement, history and playlist stores, and creates the
 * Ui.Game view model, which it hands to every view. During Start it wires each active store plugin
 * to shared purchase callbacks. Each frame Update copies volume settings, updates the view model
 * and, while a track runs, turns a completed or failed track into achievements, results, energy
 * and a win or lose screen. Purchase state is kept per store and combined with a logical OR, so a
 * feature bought through any one store counts everywhere.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Core
    : MonoBehaviour
    , Ui.IStarsSettings
    , Ui.ICore
    , ISteeringForceProvider
{
    /// <summary>
    /// Each entry receives the same Ui.Game context in InitUi.
    /// </summary>
    public NguiRootContext[] Views;

    public ShipsProvider ShipsProvider;
    public SoundProcessor SoundProcessor;
    public SpaceGenerator SpaceGenerator;
    public Track Track;
    public Camera ShipFollower;

    public AudioSource MusicSource;

    /// <summary>
    /// Ad plugin references. Like the store references below, ResolvePlugins fills them when they
    /// are left unassigned, and each one is used only while its game object is active.
    /// </summary>
    public AdWhirl AdWhirl;
    public Mocean Mocean;

    /// <summary>
    /// Store plugin references. Each active one becomes a purchase engine in InitPurchases, in the
    /// order of the if blocks there.
    /// </summary>
    public StoreKit StoreKit;
    public PlayStore PlayStore;
    public Tapjoy Tapjoy;
    public Flurry Flurry;
    public OllehKT OllehKT;
    public TStore TStore;
    public AppUp AppUp;

    #region Tweakables
    /// <summary>
    /// When false, InitEnergyStorage and OnProductsChanged both switch energy to infinite.
    /// </summary>
    public bool marketplaceEnabled = true;

    /// <summary>
    /// When true, OnConfirmPurchase sends products through the view model's confirmation step
    /// instead of buying at once.
    /// </summary>
    public bool confirmPurchases;

    public bool customSongsEnabled = true;
    /// <summary>
    /// Copied to the view model in InitUi; this class does not check song lengths against them
    /// itself.
    /// </summary>
    public int MinSongLength = 30;
    public int MaxSongLength = 1000;

    /// <summary>
    /// Read in order by GetStarsCount, which stops at the first threshold the result misses, so the
    /// values are expected in ascending order.
    /// </summary>
    public float[] starsThresholds;

    /// <summary>
    /// Filled by AddPurchaseEngine. OnProductsChanged, RestorePurchases and OnMarketplaceEntered
    /// walk this list.
    /// </summary>
    public List<IPurchasesEngine> PurchaseEngines = new List<IPurchasesEngine>();

    /// <summary>
    /// Per-engine flags for the three purchasable features. Each engine gets a false entry when it
    /// is registered, and its own callbacks overwrite only that entry. The matching public
    /// properties return true if any engine's flag is true.
    /// </summary>
    private Dictionary<IPurchasesEngine, bool> _infiniteEnergyPurchased =
        new Dictionary<IPurchasesEngine, bool>();

    private Dictionary<IPurchasesEngine, bool> _adsFreePurchased =
        new Dictionary<IPurchasesEngine, bool>();

    private Dictionary<IPurchasesEngine, bool> _unlocksPurchased =
        new Dictionary<IPurchasesEngine, bool>();


    public EnergySettings EnergySettings;
    #endregion

    /// <summary>
    /// Touch-mode state on the Windows player, kept across GetSteeringForce calls: whether the
    /// mouse replaces touch input, the mouse position from the previous call, and how many more
    /// touch-free calls must pass before mouse movement may take over.
    /// </summary>
    private bool _overrideTouchByMouse;
    private int _lastMouseX;
    private int _lastMouseY;
    private int _touchScreenCooldown;

    #region ICore Members
    public Ui.Game ViewModel { get; private set; }
    public bool MarketplaceEnabled { get { return marketplaceEnabled; } }
    public bool ConfirmPurchases { get { return confirmPurchases; } }
    public bool CustomSongsEnabled { get { return customSongsEnabled; } }
    /// <summary>
    /// Core itself implements Ui.IStarsSettings, so the settings object is this instance.
    /// </summary>
    public Ui.IStarsSettings StarsSettings { get { return this; } }
    /// <summary>
    /// Counts how many leading thresholds the result reaches. With thresholds 0.5, 0.8 and 0.95, a
    /// result of 0.85 passes the first two and stops at 0.95, giving 2. A result of 0.4 gives 0,
    /// and an empty array always gives 0.
    /// </summary>
    public int GetStarsCount(float result)
    {
        int r = 0;
        for (int i = 0; i < starsThresholds.Length; i++)
        {
            if (result < starsThresholds[i])
                break;
            r++;
        }
        return r;
    }

    /// <summary>
    /// Fills each empty plugin field with a matching component found in the loaded scene, so a
    /// reference set in the Inspector takes precedence. A field stays null when nothing is found,
    /// and later code checks for null and for an active game object before using it.
    /// </summary>
    private void ResolvePlugins()
    {
        if (AdWhirl == null)
            AdWhirl = (AdWhirl)FindObjectOfType(typeof(AdWhirl));

        if (Mocean == null)
            Mocean = (Mocean)FindObjectOfType(typeof(Mocean));

        if (StoreKit == null)
            StoreKit = (StoreKit)FindObjectOfType(typeof(StoreKit));

        if (PlayStore == null)
            PlayStore = (PlayStore)FindObjectOfType(typeof(PlayStore));

        if (Flurry == null)
            Flurry = (Flurry)FindObjectOfType(typeof(Flurry));

        if (Tapjoy == null)
            Tapjoy = (Tapjoy)FindObjectOfType(typeof(Tapjoy));

        if (OllehKT == null)
            OllehKT = (OllehKT)FindObjectOfType(typeof(OllehKT));

        if (TStore == null)
            TStore = (TStore)FindObjectOfType(typeof(TStore));

        if (AppUp == null)
            AppUp = (AppUp)FindObjectOfType(typeof(AppUp));
    }

    public ITracksHistory TracksHistory { get; private set; }
    public IPlaylist Playlist { get; private set; }
    public IAchievementsStorage AchievementsStorage { get; private set; }
    public IEnergyStorage EnergyStorage { get; private set; }
    public IAdsEngine Ads { get; private set; }
    public Settings Settings { get; private set; }

    /// <summary>
    /// Pass-through views of the child components' UI models; they need SoundProcessor, Track and
    /// Settings to be set.
    /// </summary>
    public Ui.SoundProcessor SoundProcessorUi { get { return SoundProcessor.Ui; } }
    public Ui.Track TrackUi { get { return Track.Ui; } }
    public Ui.Settings SettingsUi { get { return Settings.Ui; } }

    public void StartProcessing(string clipUrl)
    {
        SoundProcessor.StartProcessing(clipUrl);
    }

    public void StopProcessing()
    {
        SoundProcessor.StopProcessing();
    }

    public void UpdateSoundSnapshot(float time)
    {
        SoundProcessor.UpdateSoundSnapshot(time);
    }

    /// <summary>
    /// Unity calls this with true when the app is paused. The mute lasts only until the next
    /// Update, which reassigns MusicSource.volume from the settings every frame. On resume, Pause
    /// is called, so a running track comes back paused.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            if (MusicSource != null && MusicSource.isPlaying)
            {
                MusicSource.volume = 0;
            }
        }
        else
        {
            Pause();
        }
    }

    /// <summary>
    /// Does nothing for a terminated track. The view switches only when Track.Pause reports that it
    /// paused, which keeps the screen and the track state in step; Unpause mirrors this.
    /// </summary>
    public void Pause()
    {
        if (Track.Terminated)
            return;
        if (Track.Pause())
            ViewModel.GoToPause();
    }

    public void Unpause()
    {
        if (Track.Terminated)
            return;
        if (Track.Unpause())
            ViewModel.GoToTrack();
    }

    /// <summary>
    /// Charges energy for the selected difficulty. The bool from StartTrack tells the caller
    /// whether the track may begin.
    /// </summary>
    public bool PayForTrack()
    {
        return EnergyStorage.StartTrack(ViewModel.Difficulty);
    }

    /// <summary>
    /// The track is rebuilt with the selected ship and the view model's stats only when it was
    /// terminated or the difficulty changed; otherwise the existing track is just restarted. A
    /// garbage collection is forced after switching to the track view.
    /// </summary>
    public void ResetTrack()
    {
        Settings.Ui.TrackTried = true;
        if (Track.Terminated || Track.Ui.Difficulty != ViewModel.Difficulty)
        {
            Track.Reset(
                SoundProcessor,
                SpaceGenerator,
                ShipsProvider.FindShip(ViewModel.UnlockedShips.SelectedItem.Model),
                ShipFollower,
                ViewModel.Difficulty,
                ViewModel.Health,
                ViewModel.Regeneration,
                ViewModel.Evasion,
                ViewModel.Reaction
                );
        }
        Track.Restart();
        ViewModel.GoToTrack();
        GC.Collect();
    }

    /// <summary>
    /// Tears down the current song: it terminates the track if it is still running, drops the clip,
    /// stops the music source and clears the generated space.
    /// </summary>
    public void TerminateTrack()
    {
        Debug.Log("Terminating track");
        if (!Track.Terminated)
            Track.Terminate();
        // Clips found in EmbeddedClips are kept and only unreferenced. Any other clip is destroyed
        // immediately before the reference is cleared.
        if (SoundProcessor.Clip != null)
        {
            bool isEmbedded = false;
            foreach (var clip in SoundProcessor.EmbeddedClips)
                if (clip == SoundProcessor.Clip)
                {
                    isEmbedded = true;
                    break;
                }
            if (!isEmbedded)
            {
                Debug.Log("Destroying clip");
                DestroyImmediate(SoundProcessor.Clip);
            }
            SoundProcessor.Clip = null;
        }
        ClearMusicSource();
        SpaceGenerator.ClearSpace();
    }

    /// <summary>
    /// Also blanks the URL of an enabled streaming audio component on the music object, so streamed
    /// playback is cleared along with the clip.
    /// </summary>
    public void ClearMusicSource()
    {
        MusicSource.audio.Stop();
        MusicSource.clip = null;
        var bass = MusicSource.GetComponent<BassStreamingAudioSource>();
        if (bass != null && bass.enabled)
        {
            bass.Url = string.Empty;
        }
    }

    /// <summary>
    /// Forces the track to finish with the given outcome unless it is already terminated.
    /// </summary>
    public void TestFinish(bool win)
    {
        if (Track.Terminated)
            return;
        Track.Finish(win);
    }
    #endregion

    #region ISteeringForceProvider implementation
    /// <summary>
    /// Returns a signed steering value, positive toward the right side of the screen, scaled by the
    /// sensitivity setting. Each call also rebuilds ViewModel.DebugString.
    /// </summary>
    public float GetSteeringForce()
    {
        float rawControl = 0;

        ViewModel.DebugString = string.Empty;

        // On the Windows player, input comes from Windows8Utils, and the arrow keys are added on
        // top of whichever mode is active.
        if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            if (SettingsUi.ControlType == Ui.ControlType.Tilt &&
                SettingsUi.HasTiltControl)
            {
                string debugInfo = "Tilt control:\n";

                // With no accelerometer the vector stays zero, and Vector3.zero.normalized is
                // zero, so the tilt force is 0.
                Vector3 accelerometerData = Vector3.zero;
                int accelerometersCount = Windows8Utils.GetAccelerometersCount();
                debugInfo += "  AccelerometersCount = " + accelerometersCount + "\n";
                if (accelerometersCount > 0)
                {
                    if (Windows8Utils.GetAccelerometerData(
                        0,
                        ref accelerometerData.x,
                        ref accelerometerData.y,
                        ref accelerometerData.z))
                    {
                        debugInfo += "  Accelerometer[0] data = " + accelerometerData + "\n";
                    }
                    else
                    {
                        debugInfo += "  Accelerometer[0] N/A\n";
                    }
                }

                // Only the x share of the normalized reading is used, so the force ranges from -40
                // to 40 whatever the size of the raw acceleration.
                rawControl = accelerometerData.normalized.x;
                rawControl *= 40f;
                debugInfo += "  TiltForce = " + rawControl + "\n";
                ViewModel.DebugString = debugInfo;
            }
            else
            {
                string debugInfo = "Touch control:\n";
                int touchesCount = Windows8Utils.GetTouchesCount();
                debugInfo += "  TouchesCount = " + touchesCount + "\n";
                int touchId = 0;
                int screenX = 0;
                int screenY = 0;
                int touchX = 0;
                int touchY = 0;
                // Each touch adds its offset from the screen center. On a 1000-pixel-wide screen,
                // a touch at x 750 adds (0.75 - 0.5) * 20 = 5, and two such touches add 10.
                for (int i = 0; i < touchesCount; i++)
                {
                    if (Windows8Utils.GetTouchData(i, ref touchId, ref screenX, ref screenY, ref touchX, ref touchY))
                    {
                        debugInfo += string.Format(
                            "    Touch[{0}] id: {1},\n" +
                            "               sx: {2} / {3}, sy: {4} / {5}\n" +
                            "               x: {6} / {7}, y: {8} / {9}\n"
                            , i, touchId, screenX, Screen.width, screenY, Screen.height, touchX, Screen.width, touchY, Screen.height);

                        rawControl += ((float)touchX / Screen.width - 0.5f) * 20f;
                    }
                }

                int mx = (int)Input.mousePosition.x;
                int my = (int)Input.mousePosition.y;
                // Any touch cancels the mouse override and restarts a three-call cooldown. Without
                // touches, the cooldown counts down once per call. Once it reaches zero, a change
                // in mouse position hands control to the mouse, and the override stays on until
                // touches return.
                if (touchesCount > 0)
                {
                    _overrideTouchByMouse = false;
                    _touchScreenCooldown = 3;
                }
                else
                {
                    if (_touchScreenCooldown > 0)
                        _touchScreenCooldown--;
                    if (_touchScreenCooldown == 0)
                    {
                        if (mx != _lastMouseX ||
                            my != _lastMouseY)
                        {
                            _overrideTouchByMouse = true;
                        }
                    }
                }
                debugInfo += "  OverrideTouchByMouse = " + _overrideTouchByMouse + "\n";
                if (_overrideTouchByMouse)
                {
                    // Mouse steering replaces the touch total instead of adding to it. For
                    // example, x 1000 on a 1000-pixel-wide screen gives (1 - 0.5) * 30 = 15.
                    rawControl = ((float)mx / Screen.width - 0.5f) * 30f;
                }
                // The position is stored on every call, even during the cooldown, so only movement
                // after the cooldown ends can switch on the override.
                _lastMouseX = mx;
                _lastMouseY = my;

                debugInfo += "  TouchForce = " + rawControl + "\n";
                ViewModel.DebugString = debugInfo;
            }

            // Each held arrow key adds or subtracts 20, so holding both cancels out.
            if (Input.GetKey(KeyCode.RightArrow))
            {
                rawControl += 20f;
            }

            if (Input.GetKey(KeyCode.LeftArrow))
            {
                rawControl -= 20f;
            }
        }
        else
        if (SettingsUi.ControlType == Ui.ControlType.Tilt &&
            SettingsUi.HasTiltControl)
        {
            // On other platforms with tilt selected, every orientation uses the negated y of the
            // normalized acceleration times 40, giving -40 to 40, and the debug text is cleared.
            string debugString = string.Empty;
            switch (Input.deviceOrientation)
            {
                case DeviceOrientation.LandscapeLeft:
                    rawControl = -Input.acceleration.normalized.y;
                    break;
                case DeviceOrientation.LandscapeRight:
                    rawControl = -Input.acceleration.normalized.y;
                    break;
                case DeviceOrientation.Portrait:
                    rawControl = -Input.acceleration.normalized.y;
                    break;
                case DeviceOrientation.PortraitUpsideDown:
                    rawControl = -Input.acceleration.normalized.y;
                    break;
                default:
                    rawControl = -Input.acceleration.normalized.y;
                    break;
            }
            rawControl *= 40f;
            ViewModel.DebugString = debugString;
        }
        else
        {
            // Sums the center offset of touches in the Moved or Stationary phase, using the same
            // scale of 20 as the Windows touch path. Touches that have just begun, ended or been
            // canceled are ignored.
            for (int i = 0; i < Input.touchCount; i++)
            {
                var touch = Input.GetTouch(i);
                if (touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary)
                {
                    rawControl += (touch.position.x / Screen.width - 0.5f) * 20f;
                }
            }
        }

        // Sensitivity scales the whole total, so a value of 1 leaves it unchanged.
        return rawControl * SettingsUi.Sensitivity;
    }
    #endregion

    /// <summary>
    /// Starts an analytics session only when the plugin component exists on an active object. The
    /// event logging elsewhere in this class calls the agent instance directly, without this check.
    /// </summary>
    private void InitAnalytics()
    {
        if (Flurry != null && Flurry.gameObject.active)
        {
            FlurryAgent.Instance.onStartSession(Flurry.AndroidKey);
        }
    }

    /// <summary>
    /// Keeps the first active provider among the three ad plugin fields, in the order checked
    /// below, because each step runs only while Ads is still null. Ads stays null when none is
    /// active; ShowFullscreenAd and OnProductsChanged check for that.
    /// </summary>
    private void InitAds()
    {
        #region Selecting primary ads engine
        if (Ads == null && AdWhirl != null && AdWhirl.gameObject.active)
            Ads = AdWhirl;

        if (Ads == null &&
            Mocean != null && Mocean.gameObject.active)
            Ads = Mocean;

        if (Ads == null &&
            Tapjoy != null && Tapjoy.gameObject.active)
        {
            Debug.Log("[TapjoyAds] Selecting Tapjoy as ads provider");
            Ads = Tapjoy;
        }
        #endregion

        // Tells this store plugin whether any ads provider was chosen.
        if (PlayStore != null && PlayStore.gameObject.active)
            PlayStore.AdsEnabled = Ads != null;
    }

    /// <summary>
    /// Registers an engine in the list and gives it a false entry in all three flag dictionaries.
    /// Dictionary.Add throws on a duplicate key, so each engine can be registered only once.
    /// </summary>
    private void AddPurchaseEngine(IPurchasesEngine engine)
    {
        PurchaseEngines.Add(engine);
        _infiniteEnergyPurchased.Add(engine, false);
        _adsFreePurchased.Add(engine, false);
        _unlocksPurchased.Add(engine, false);
    }

    /// <summary>
    /// Connects every active store plugin to this class through a PurchasesActuator of callbacks.
    /// This runs in Start, after Awake has created EnergyStorage and the view model. The
    /// energy-pack callbacks are method groups bound to the current EnergyStorage object, so that
    /// object must already exist here.
    /// </summary>
    private void InitPurchases()
    {
        if (StoreKit != null && StoreKit.gameObject.active)
        {
            // Registering first puts the engine in PurchaseEngines, which is the list
            // OnProductsChanged rebuilds products from.
            AddPurchaseEngine(StoreKit);
            StoreKit.Init(new PurchasesActuator()
            {
                SetBillingSupported = (value) =>
                {
                    ViewModel.BillingSupported = value;
                },
                SetInfiniteEnergyPurchased = (value) =>
                {
                    _infiniteEnergyPurchased[StoreKit] = value;
                },
                SetAdsFreePurchased = (value) =>
                {
                    _adsFreePurchased[StoreKit] = value;
                },
                SetUnlocksPurchased = (value) =>
                {
                    _unlocksPurchased[StoreKit] = value;
                },
                ApplySmallEnergyPack = EnergyStorage.AddSmallEnergyPack,
                ApplyMediumEnergyPack = EnergyStorage.AddMediumEnergyPack,
                ApplyBigEnergyPack = EnergyStorage.AddBigEnergyPack,
                OnPurchaseOperationStarted = OnPurchaseOperationStarted,
                OnPurchaseOperationFinished = OnPurchaseOperationFinished,
                OnProductsChanged = OnProductsChanged,
                OnBalanceChanged = () =>
                {
                    //Do nothing
                },
                OnConnected = () =>
                {
                    //Do nothing
                },
                SetError = (error, service, code, subCode) =>
                {
                    // IapError.None clears the shown error; any other value shows the enum name.
                    ViewModel.MarketplaceError = (error == IapError.None) ? string.Empty : error.ToString();
                },
            });
        }

        if (OllehKT != null && OllehKT.gameObject.active)
        {
            AddPurchaseEngine(OllehKT);
            OllehKT.Init(new PurchasesActuator()
            {
                SetBillingSupported = (value) =>
                {
                    ViewModel.BillingSupported = value;
                },
                SetInfiniteEnergyPurchased = (value) =>
                {
                    _infiniteEnergyPurchased[OllehKT] = value;
                },
                SetAdsFreePurchased = (value) =>
                {
                    _adsFreePurchased[OllehKT] = value;
                },
                SetUnlocksPurchased = (value) =>
                {
                    _unlocksPurchased[OllehKT] = value;
                },
                ApplySmallEnergyPack = EnergyStorage.AddSmallEnergyPack,
                ApplyMediumEnergyPack = EnergyStorage.AddMediumEnergyPack,
                ApplyBigEnergyPack = EnergyStorage.AddBigEnergyPack,
                OnPurchaseOperationStarted = OnPurchaseOperationStarted,
                OnPurchaseOperationFinished = OnPurchaseOperationFinished,
                OnProductsChanged = OnProductsChanged,
                OnBalanceChanged = () =>
                {
                    //Do nothing
                },
                OnConnected = () =>
                {
                    //Do nothing
                },
                SetError = (error, service, code, subCode) =>
                {
                    ViewModel.MarketplaceError = (error == IapError.None) ? string.Empty : error.ToString();
                },
            });
        }

        if (TStore != null && TStore.gameObject.active)
        {
            AddPurchaseEngine(TStore);
            TStore.Init(new PurchasesActuator()
            {
                SetBillingSupported = (value) =>
                {
                    ViewModel.BillingSupported = value;
                },
                SetInfiniteEnergyPurchased = (value) =>
                {
                    _infiniteEnergyPurchased[TStore] = value;
                },
                SetAdsFreePurchased = (value) =>
                {
                    _adsFreePurchased[TStore] = value;
                },
                SetUnlocksPurchased = (value) =>
                {
                    _unlocksPurchased[TStore] = value;
                },
                ApplySmallEnergyPack = EnergyStorage.AddSmallEnergyPack,
                ApplyMediumEnergyPack = EnergyStorage.AddMediumEnergyPack,
                ApplyBigEnergyPack = EnergyStorage.AddBigEnergyPack,
                OnPurchaseOperationStarted = OnPurchaseOperationStarted,
                OnPurchaseOperationFinished = OnPurchaseOperationFinished,
                OnProductsChanged = OnProductsChanged,
                OnBalanceChanged = () =>
                {
                    //Do nothing
                },
                OnConnected = () =>
                {
                    //Do nothing
                },
                SetError = (error, service, code, subCode) =>
                {
                    // This store reports failures through ViewModel.FailPurchase with its service
                    // and codes, and leaves the marketplace error text empty in both branches.
                    if(error != IapError.None)
                    {
                        ViewModel.FailPurchase(service, code, subCode);
                        ViewModel.MarketplaceError = string.Empty;
                    }
                    else
                        ViewModel.MarketplaceError = string.Empty;
                },
            });
        }

        if (AppUp != null && AppUp.gameObject.active)
        {
            AddPurchaseEngine(AppUp);
            AppUp.Init(new PurchasesActuator()
            {
                SetBillingSupported = (value) =>
                {
                    ViewModel.BillingSupported = value;
                },
                SetInfiniteEnergyPurchased = (value) =>
                {
                    _infiniteEnergyPurchased[AppUp] = value;
                },
                SetAdsFreePurchased = (value) =>
                {
                    _adsFreePurchased[AppUp] = value;
                },
                SetUnlocksPurchased = (value) =>
                {
                    _unlocksPurchased[AppUp] = value;
                },
                ApplySmallEnergyPack = EnergyStorage.AddSmallEnergyPack,
                ApplyMediumEnergyPack = EnergyStorage.AddMediumEnergyPack,
                ApplyBigEnergyPack = EnergyStorage.AddBigEnergyPack,
                OnPurchaseOperationStarted = OnPurchaseOperationStarted,
                OnPurchaseOperationFinished = OnPurchaseOperationFinished,
                OnProductsChanged = OnProductsChanged,
                OnBalanceChanged = () =>
                {
                    //Do nothing
                },
                OnConnected = () =>
                {
                    //Do nothing
                },
                SetError = (error, service, code, subCode) =>
                {
                    ViewModel.MarketplaceError = (error == IapError.None) ? string.Empty : error.ToString();
                },
            });
        }

        if (PlayStore != null && PlayStore.gameObject.active)
        {
            AddPurchaseEngine(PlayStore);
            PlayStore.Init(new PurchasesActuator()
            {
                SetBillingSupported = (value) =>
                {
                    ViewModel.BillingSupported = value;
                },
                SetInfiniteEnergyPurchased = (value) =>
                {
                    _infiniteEnergyPurchased[PlayStore] = value;
                },
                SetAdsFreePurchased = (value) =>
                {
                    _adsFreePurchased[PlayStore] = value;
                },
                SetUnlocksPurchased = (value) =>
                {
                    _unlocksPurchased[PlayStore] = value;
                },
                ApplySmallEnergyPack = EnergyStorage.AddSmallEnergyPack,
                ApplyMediumEnergyPack = EnergyStorage.AddMediumEnergyPack,
                ApplyBigEnergyPack = EnergyStorage.AddBigEnergyPack,
                OnPurchaseOperationStarted = OnPurchaseOperationStarted,
                OnPurchaseOperationFinished = OnPurchaseOperationFinished,
                OnProductsChanged = OnProductsChanged,
                OnBalanceChanged = () =>
                {
                    //Do nothing
                },
                OnConnected = () =>
                {
                    //Do nothing
                },
                SetError = (error, service, code, subCode) =>
                {
                    ViewModel.MarketplaceError = error == IapError.None ? string.Empty : error.ToString();
                },
            });
        }

        if (Tapjoy != null && Tapjoy.gameObject.active)
        {
            AddPurchaseEngine(Tapjoy);

            // This engine does not report billing support or purchase start and finish. Instead,
            // it pushes its coin balance and connection state to the view model.
            Tapjoy.Init(new PurchasesActuator()
            {
                SetBillingSupported = (value) =>
                {
                    //Do nothing
                },
                SetInfiniteEnergyPurchased = (value) =>
                {
                    _infiniteEnergyPurchased[Tapjoy] = value;
                },
                SetAdsFreePurchased = (value) =>
                {
                    _adsFreePurchased[Tapjoy] = value;
                },
                SetUnlocksPurchased = (value) =>
                {
                    _unlocksPurchased[Tapjoy] = value;
                },
                ApplySmallEnergyPack = EnergyStorage.AddSmallEnergyPack,
                ApplyMediumEnergyPack = EnergyStorage.AddMediumEnergyPack,
                ApplyBigEnergyPack = EnergyStorage.AddBigEnergyPack,
                OnPurchaseOperationStarted = (id) =>
                {
                    //Do nothing
                },
                OnPurchaseOperationFinished = (id) =>
                {
                    //Do nothing
                },
                OnProductsChanged = OnProductsChanged,
                OnBalanceChanged = () =>
                {
                    // Coins is read when the callback fires, so the view model gets the balance at
                    // that moment.
                    ViewModel.TapjoyBalance = Tapjoy.Coins;
                },
                OnConnected = () =>
                {
                    ViewModel.TapjoyConnected = true;
                },
                SetError = (error, service, code, subCode) =>
                {
                    ViewModel.MarketplaceError = (error == IapError.None) ? string.Empty : error.ToString();
                },
            });
        }
    }

    /// <summary>
    /// A null or empty id skips the analytics event but still marks a purchase as in progress. That
    /// flag blocks RestorePurchases until OnPurchaseOperationFinished clears it.
    /// </summary>
    public void OnPurchaseOperationStarted(string id)
    {
        if (!String.IsNullOrEmpty(id))
        {
            FlurryAgent.Instance.logEvent("PurchaseStarted_" + id);
        }
        ViewModel.PurchaseInProgress = true;
    }

    /// <summary>
    /// Logs with the id appended even when it is empty, then clears the in-progress flag.
    /// </summary>
    public void OnPurchaseOperationFinished(string id)
    {
        FlurryAgent.Instance.logEvent("PurchaseFinished_" + id);
        ViewModel.PurchaseInProgress = false;
    }

    /// <summary>
    /// Rebuilds the shared product list from every registered engine, then applies the combined
    /// purchase flags to unlocks, ads and energy.
    /// </summary>
    public void OnProductsChanged()
    {
        // Handlers are detached from the old items before the list is cleared, so a product that
        // is added again below ends up with one subscription rather than one per rebuild.
        foreach (var product in ViewModel.Products.Items)
        {
            product.OnConfirmPurchase -= OnConfirmPurchase;
        }
        ViewModel.Products.Clear();
        if (PurchaseEngines != null)
        {
            foreach (var engine in PurchaseEngines)
            {
                if (engine.Products != null)
                {
                    foreach (var product in engine.Products)
                    {
                        // Purchased comes from the OR over all engines, so a feature bought
                        // through one store shows as owned in every store's listing. Products of
                        // any other type keep their own Purchased value.
                        switch (product.Type)
                        {
                            case GlobalProductType.AdsFree:
                                product.Purchased = AdsFreePurchased;
                                break;
                            case GlobalProductType.InfiniteEnergy:
                                product.Purchased = InfiniteEnergyPurchased;
                                break;
                            case GlobalProductType.Unlocks:
                                product.Purchased = UnlocksPurchased;
                                break;
                        }
                        product.OnConfirmPurchase += OnConfirmPurchase;
                        ViewModel.Products.Add(product);
                    }
                }
            }
        }
        ViewModel.ForceAllUnlocks = UnlocksPurchased;
        if (Ads != null)
        {
            Ads.Enabled = !AdsFreePurchased;
        }
        // Energy becomes infinite when it was bought from any store or when the marketplace is
        // disabled, matching InitEnergyStorage.
        EnergyStorage.SetInfiniteEnergy(InfiniteEnergyPurchased || !MarketplaceEnabled);
    }

    /// <summary>
    /// Subscribed to each product's OnConfirmPurchase in OnProductsChanged.
    /// </summary>
    private void OnConfirmPurchase(IProduct product)
    {
        if (!confirmPurchases)
        {
            product.Purchase();
        }
        else
        {
            ViewModel.StartPurchaseConfirmation(product);
        }
    }

    /// <summary>
    /// True when any registered engine has reported the feature; false when no engine is
    /// registered. The next two properties work the same way.
    /// </summary>
    public bool InfiniteEnergyPurchased
    { 
        get 
        {
            foreach (var kv in _infiniteEnergyPurchased)
                if (kv.Value)
                    return true;
            return false;
        }
    }
    public bool AdsFreePurchased
    {
        get
        {
            foreach (var kv in _adsFreePurchased)
                if (kv.Value)
                    return true;
            return false;
        }
    }
    public bool UnlocksPurchased
    {
        get
        {
            foreach (var kv in _unlocksPurchased)
                if (kv.Value)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Ignored while a purchase is in progress; otherwise every engine is asked to restore.
    /// </summary>
    public void RestorePurchases()
    {
        if (ViewModel.PurchaseInProgress)
            return;
        foreach (var engine in PurchaseEngines)
        {
            engine.RestorePurchases();
        }
    }

    /// <summary>
    /// Maps "None", the text of IapError.None, to no error, the same way the SetError callbacks do.
    /// </summary>
    public void SetMarketplaceError(string error)
    {
        ViewModel.MarketplaceError = error == "None" ? string.Empty : error;
    }

    public void OnMarketplaceEntered()
    {
        foreach (var engine in PurchaseEngines)
        {
            engine.OnMarketplaceEntered();
        }
    }

    /// <summary>
    /// Does nothing when no ads provider was selected or the provider has no fullscreen ad.
    /// </summary>
    public void ShowFullscreenAd()
    {
        if (Ads == null || !Ads.SupportsFullscreenAd)
            return;
        Ads.ShowFullscreenAd();
    }

    /// <summary>
    /// Only null is checked here, not whether the plugin's object is active.
    /// </summary>
    public void ShowTapjoyOfferwall()
    {
        if (Tapjoy == null)
            return;
        Tapjoy.ShowOfferwall();
    }

    public void ShowTapjoyVirtualGoods()
    {
        if (Tapjoy == null)
            return;
        Tapjoy.ShowVirtualGoods();
    }

    /// <summary>
    /// Creates the prefs-backed energy storage from EnergySettings. With the marketplace off,
    /// energy is made infinite right away.
    /// </summary>
    void InitEnergyStorage()
    {
        EnergyStorage = new PrefsEnergyStorage(EnergySettings);
        if (!MarketplaceEnabled)
        {
            EnergyStorage.SetInfiniteEnergy(true);
        }
    }

    /// <summary>
    /// Unity runs Awake before Start, so everything built here exists when Start wires the stores.
    /// ResolvePlugins has to come first because InitAds and InitUi read the plugin fields.
    /// </summary>
    void Awake()
    {
        ResolvePlugins();

        // The Windows player gets a frame-rate target of 120.
        if (Application.platform == RuntimePlatform.WindowsPlayer)
            Application.targetFrameRate = 120;

        InitAds();

        Track.Init(this, this);

        // -1 is Unity's SleepTimeout.NeverSleep, which keeps the screen on.
        Screen.sleepTimeout = -1;

        Settings = new Settings();

        AchievementsStorage = new PrefsAchievementsStorage();
        InitEnergyStorage();

        // Each embedded entry maps a path key to an artist/title pair and becomes one playlist
        // track. The history starts from an empty list.
        var playlistTracks = new List<ITrack>();
        foreach (var track in SoundProcessor.EmbeddedTracks)
        {
            playlistTracks.Add(new PrefsTrack()
            {
                FullPath = track.Key,
                Artist = track.Value.Key,
                Title = track.Value.Value,
            });
        }
        TracksHistory = new PrefsTracksHistory(new List<string>());
        Playlist = new PrefsPlaylist(playlistTracks);

        InitUi();
    }

    /// <summary>
    /// Creates the view model with this core and the embedded tracks, copies the song length
    /// limits, disables purchase restore while that store plugin is active, and gives the view
    /// model to every view.
    /// </summary>
    private void InitUi()
    {
        ViewModel = new Ui.Game(this,
            SoundProcessor.EmbeddedTracks);
        ViewModel.MinSongLength = MinSongLength;
        ViewModel.MaxSongLength = MaxSongLength;
        if (OllehKT != null && OllehKT.gameObject.active)
        {
            ViewModel.PurchasesRestoreDisabled = true;
        }
        foreach (var view in Views)
        {
            view.SetContext(ViewModel);
        }
    }

    /// <summary>
    /// Store wiring and the start-of-game analytics event run here, after all the Awake work, and
    /// read values from the storages built there.
    /// </summary>
    void Start()
    {
        InitPurchases();

        InitAnalytics();
        FlurryAgent.Instance.logEvent("GameStart",
            new Dictionary<string, string> {
                { "Energy", EnergyStorage.Energy.ToString() },
                { "PlaylistSize", Playlist.Tracks.Count.ToString() },
                { "TotalTracks", AchievementsStorage.TotalTracks.ToString() },
                { "TotalTime", AchievementsStorage.TotalTime.ToString() },
                { "TotalCrashes", AchievementsStorage.TotalCrashes.ToString() },
                { "TotalMisses", AchievementsStorage.TotalMisses.ToString() },
                { "TotalPickups", AchievementsStorage.TotalPickups.ToString() },
            });
    }

    /// <summary>
    /// Runs every frame. The steering result is discarded here; the call refreshes DebugString and,
    /// on the Windows player, the mouse and cooldown state.
    /// </summary>
    void Update()
    {
        MusicSource.volume = SettingsUi.MusicVolume;
        Track.EffectsSource.volume = SettingsUi.SoundVolume;
        GetSteeringForce();
        ViewModel.Update();

        // Auto-update on this plugin is on only while the marketplace screen is showing.
        if(Tapjoy != null && Tapjoy.gameObject.active)
        {
            Tapjoy.AutoUpdate = (ViewModel.GameState == Ui.GameState.Marketplace);
        }

        // Results are handled only while a track is running and the view model is in the Track
        // state. On completion it records achievements (counting Hardcore and above as hard) and
        // stores the result against the song and difficulty. It then keeps the previous result the
        // playlist returns, grants bonus energy and shows the win screen.
        if (!Track.Terminated)
        {
            if (ViewModel.GameState == Ui.GameState.Track)
            {
                if (Track.Completed)
                {
                    AchievementsStorage.AddTrack(
                        (int)TrackUi.TrackLength,
                        TrackUi.Score,
                        TrackUi.Pickups,
                        TrackUi.Misses,
                        TrackUi.Crashes,
                        TrackUi.Dodges,
                        TrackUi.Difficulty >= Ui.Difficulty.Hardcore
                    );
                    TrackUi.Result = Track.GetResult();
                    TrackUi.PrevResult = Playlist.SetTrackResult(TrackUi.FullPath, TrackUi.Difficulty, TrackUi.Result);
                    TrackUi.BonusEnergy = EnergyStorage.FinishTrack(TrackUi.Difficulty, TrackUi.Result);
                    ViewModel.GoToWin();

                    ViewModel.Songs.UpdateRecent(string.Empty);
                }

                // Failure is checked separately and only switches to the lose screen.
                if (Track.Failed)
                {
                    ViewModel.GoToLose();
                }
            }
        }
    }

    /// <summary>
    /// Maps any float to a fully saturated hue that repeats every 1.0. The fraction is scaled to
    /// 0..6, and each channel is a clamped triangle wave. s = 0 gives red, 1/6 yellow, 2/6 green,
    /// 3/6 cyan, 4/6 blue and 5/6 magenta. s = -0.25 wraps to 0.75, giving (0.5, 0, 1).
    /// </summary>
    public static Color RainbowColor(float s)
    {
        s = (s - Mathf.FloorToInt(s)) * 6;
        var red = Mathf.Clamp01(-1 + Mathf.Abs(3 - s));
        var green = Mathf.Clamp01(2 - Mathf.Abs(2 - s));
        var blue = Mathf.Clamp01(2 - Mathf.Abs(4 - s));
        return new Color(red, green, blue);
    }

    /// <summary>
    /// 0 maps to cyan, 0.5 to (0.5, 1, 0), and 1 to red.
    /// </summary>
    public static Color HeatColor(float s)
    {
        return RainbowColor((1 - s) / 2);
    }

    /// <summary>
    /// 0 gives red, 0.5 yellow and 1 green.
    /// </summary>
    public static Color HealthColor(float s)
    {
        return RainbowColor(s / 3);
    }

    /// <summary>
    /// Returns an index chosen with probability proportional to its weight, or -1 when no weight is
    /// positive. Zero or negative weights are skipped but still count toward the index. Weights 2,
    /// 0, 1 give running totals 2 and 3 for indices 0 and 2; a draw up to 2 picks 0, and a higher
    /// draw picks 2.
    /// </summary>
    public static int RandomWeightedMatch(IEnumerable<float> itemWeights)
    {
        List<float> totals = new List<float>();
        float runningTotal = 0;
        List<int> match = new List<int>();
        int index = -1;
        foreach (float f in itemWeights)
        {
            index++;
            if (f <= 0f) continue;

            match.Add(index);
            runningTotal += f;
            totals.Add(runningTotal);
        }

        if (match.Count == 0)
            return -1;

        float randomValue = UnityEngine.Random.value * runningTotal;

        for (int i = 0; i < totals.Count; i++)
        {
            // The last-entry test makes the final positive item catch any draw that no earlier
            // total covered.
            if (randomValue <= totals[i] || i >= totals.Count - 1)
                return match[i];
        }

        return match[0];
    }

    /// <summary>
    /// Linear peak around resonanceValue: peak minus distance times falloff, clamped to 0..1. Value
    /// 5, resonance 4, peak 1 and falloff 0.5 give 1 - 0.5 = 0.5; at a distance of 2 or more the
    /// result is 0.
    /// </summary>
    public static float Resonance(float value, float resonanceValue, float peak, float falloff)
    {
        var dif = Mathf.Abs(value - resonanceValue);
        return Mathf.Clamp01(peak - dif * falloff);
    }
}
