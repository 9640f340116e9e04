/*
 * The root view model. Core builds it, hands it to every view and calls it every frame. It holds the
 * screen state (changed in one place, raising OnTransition and an analytics event), the songs, track
 * generation, difficulty, ships and characters with their boosts, awards and unlocks, energy and the
 * marketplace, and turns the player's commands into calls on ICore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EZData;
using UnityEngine;

namespace Ui
{
    public class Game : Context, IBoosts
    {
        private readonly ICore _core;
        private readonly List<Ship> _ships = new List<Ship>();
        private readonly List<Character> _characters = new List<Character>();
        private readonly Dictionary<GameState, EventParamsGetter> _eventParams = new Dictionary<GameState, EventParamsGetter>();
        private GameState _state;
        private GameState _songScreen = GameState.SongSourceSelection;
        private bool _trackReady;
        private bool _filling;

        public event TransitionHandler OnTransition;

        #region Properties
        private readonly Property<int> _privateGameStateProperty = new Property<int>();
        public Property<int> GameStateProperty { get { return _privateGameStateProperty; } }
        public GameState GameState
        {
            get { return (GameState)GameStateProperty.GetValue(); }
            private set { GameStateProperty.SetValue((int)value); }
        }

        private readonly Property<int> _privateDifficultyProperty = new Property<int>();
        public Property<int> DifficultyProperty { get { return _privateDifficultyProperty; } }
        public Difficulty Difficulty
        {
            get { return (Difficulty)DifficultyProperty.GetValue(); }
            set { DifficultyProperty.SetValue((int)value); }
        }

        private readonly Property<string> _privateMessageProperty = new Property<string>();
        public Property<string> MessageProperty { get { return _privateMessageProperty; } }
        public string Message
        {
            get { return MessageProperty.GetValue(); }
            set { MessageProperty.SetValue(value); }
        }

        private readonly Property<string> _privateDebugStringProperty = new Property<string>();
        public Property<string> DebugStringProperty { get { return _privateDebugStringProperty; } }
        public string DebugString
        {
            get { return DebugStringProperty.GetValue(); }
            set { DebugStringProperty.SetValue(value); }
        }

        private readonly Property<bool> _privateAdsVisibleProperty = new Property<bool>();
        public Property<bool> AdsVisibleProperty { get { return _privateAdsVisibleProperty; } }
        public bool AdsVisible
        {
            get { return AdsVisibleProperty.GetValue(); }
            set { AdsVisibleProperty.SetValue(value); }
        }

        private readonly Property<int> _privateMinSongLengthProperty = new Property<int>();
        public Property<int> MinSongLengthProperty { get { return _privateMinSongLengthProperty; } }
        public int MinSongLength
        {
            get { return MinSongLengthProperty.GetValue(); }
            set { MinSongLengthProperty.SetValue(value); }
        }

        private readonly Property<int> _privateMaxSongLengthProperty = new Property<int>();
        public Property<int> MaxSongLengthProperty { get { return _privateMaxSongLengthProperty; } }
        public int MaxSongLength
        {
            get { return MaxSongLengthProperty.GetValue(); }
            set { MaxSongLengthProperty.SetValue(value); }
        }

        private readonly Property<int> _privateEnergyProperty = new Property<int>();
        public Property<int> EnergyProperty { get { return _privateEnergyProperty; } }
        public int Energy
        {
            get { return EnergyProperty.GetValue(); }
            set { EnergyProperty.SetValue(value); }
        }

        private readonly Property<bool> _privateInfiniteEnergyProperty = new Property<bool>();
        public Property<bool> InfiniteEnergyProperty { get { return _privateInfiniteEnergyProperty; } }
        public bool InfiniteEnergy
        {
            get { return InfiniteEnergyProperty.GetValue(); }
            set { InfiniteEnergyProperty.SetValue(value); }
        }

        private readonly Property<bool> _privateForceAllUnlocksProperty = new Property<bool>();
        public Property<bool> ForceAllUnlocksProperty { get { return _privateForceAllUnlocksProperty; } }
        public bool ForceAllUnlocks
        {
            get { return ForceAllUnlocksProperty.GetValue(); }
            set { ForceAllUnlocksProperty.SetValue(value); }
        }

        private readonly Property<float> _privateHealthProperty = new Property<float>();
        public Property<float> HealthProperty { get { return _privateHealthProperty; } }
        public float Health
        {
            get { return HealthProperty.GetValue(); }
            set { HealthProperty.SetValue(value); }
        }

        private readonly Property<float> _privateRegenerationProperty = new Property<float>();
        public Property<float> RegenerationProperty { get { return _privateRegenerationProperty; } }
        public float Regeneration
        {
            get { return RegenerationProperty.GetValue(); }
            set { RegenerationProperty.SetValue(value); }
        }

        private readonly Property<float> _privateEvasionProperty = new Property<float>();
        public Property<float> EvasionProperty { get { return _privateEvasionProperty; } }
        public float Evasion
        {
            get { return EvasionProperty.GetValue(); }
            set { EvasionProperty.SetValue(value); }
        }

        private readonly Property<float> _privateReactionProperty = new Property<float>();
        public Property<float> ReactionProperty { get { return _privateReactionProperty; } }
        public float Reaction
        {
            get { return ReactionProperty.GetValue(); }
            set { ReactionProperty.SetValue(value); }
        }

        private readonly Property<bool> _privateBillingSupportedProperty = new Property<bool>();
        public Property<bool> BillingSupportedProperty { get { return _privateBillingSupportedProperty; } }
        public bool BillingSupported
        {
            get { return BillingSupportedProperty.GetValue(); }
            set { BillingSupportedProperty.SetValue(value); }
        }

        private readonly Property<bool> _privatePurchaseInProgressProperty = new Property<bool>();
        public Property<bool> PurchaseInProgressProperty { get { return _privatePurchaseInProgressProperty; } }
        public bool PurchaseInProgress
        {
            get { return PurchaseInProgressProperty.GetValue(); }
            set { PurchaseInProgressProperty.SetValue(value); }
        }

        private readonly Property<bool> _privatePurchasesRestoreDisabledProperty = new Property<bool>();
        public Property<bool> PurchasesRestoreDisabledProperty { get { return _privatePurchasesRestoreDisabledProperty; } }
        public bool PurchasesRestoreDisabled
        {
            get { return PurchasesRestoreDisabledProperty.GetValue(); }
            set { PurchasesRestoreDisabledProperty.SetValue(value); }
        }

        private readonly Property<string> _privateMarketplaceErrorProperty = new Property<string>();
        public Property<string> MarketplaceErrorProperty { get { return _privateMarketplaceErrorProperty; } }
        public string MarketplaceError
        {
            get { return MarketplaceErrorProperty.GetValue(); }
            set { MarketplaceErrorProperty.SetValue(value); }
        }

        private readonly Property<string> _privatePurchaseFailureProperty = new Property<string>();
        public Property<string> PurchaseFailureProperty { get { return _privatePurchaseFailureProperty; } }
        public string PurchaseFailure
        {
            get { return PurchaseFailureProperty.GetValue(); }
            set { PurchaseFailureProperty.SetValue(value); }
        }

        public readonly VariableContext<IProduct> PurchaseToConfirmEzVariableContext = new VariableContext<IProduct>(null);
        public IProduct PurchaseToConfirm
        {
            get { return PurchaseToConfirmEzVariableContext.Value; }
            set { PurchaseToConfirmEzVariableContext.Value = value; }
        }

        private readonly Property<int> _privateTapjoyBalanceProperty = new Property<int>();
        public Property<int> TapjoyBalanceProperty { get { return _privateTapjoyBalanceProperty; } }
        public int TapjoyBalance
        {
            get { return TapjoyBalanceProperty.GetValue(); }
            set { TapjoyBalanceProperty.SetValue(value); }
        }

        private readonly Property<bool> _privateTapjoyConnectedProperty = new Property<bool>();
        public Property<bool> TapjoyConnectedProperty { get { return _privateTapjoyConnectedProperty; } }
        public bool TapjoyConnected
        {
            get { return TapjoyConnectedProperty.GetValue(); }
            set { TapjoyConnectedProperty.SetValue(value); }
        }

        public Settings Settings { get; private set; }
        public SongsBrowser Songs { get; private set; }
        public SoundProcessor SoundProcessor { get; private set; }
        public Track Track { get; private set; }
        public Help Help { get; private set; }

        private readonly Collection<Award> _privateAwards = new Collection<Award>(false);
        public Collection<Award> Awards { get { return _privateAwards; } }

        private readonly Collection<Unlock> _privateUnlocks = new Collection<Unlock>(false);
        public Collection<Unlock> Unlocks { get { return _privateUnlocks; } }

        private readonly Collection<Ship> _privateUnlockedShips = new Collection<Ship>(false);
        public Collection<Ship> UnlockedShips { get { return _privateUnlockedShips; } }

        private readonly Collection<Character> _privateUnlockedCharacters = new Collection<Character>(false);
        public Collection<Character> UnlockedCharacters { get { return _privateUnlockedCharacters; } }

        private readonly Collection<IProduct> _privateProducts = new Collection<IProduct>(false);
        public Collection<IProduct> Products { get { return _privateProducts; } }
        #endregion

        public Game(ICore core, List<KeyValuePair<string, KeyValuePair<string, string>>> embeddedTracks)
        {
            _core = core;
            Settings = core.SettingsUi;
            SoundProcessor = core.SoundProcessorUi;
            Track = core.TrackUi;
            Songs = new SongsBrowser(Settings, Settings.LastDevicePath, core.Playlist, core.StarsSettings, embeddedTracks);
            Songs.Device.CurrentPathProperty.OnChange += () => Settings.LastDevicePath = Songs.Device.CurrentPath;
            Songs.SelectedFileEzVariableContext.OnChange += () =>
                Settings.LastSelectedFile = Songs.SelectedFile == null ? string.Empty : Songs.SelectedFile.FullPath;
            Songs.UpdateRecent(Settings.LastSelectedFile ?? string.Empty);
            Songs.SelectRecentFile();

            Help = new Help();
            AddHint("Steering", "Tilt the device or touch either side of the screen to change lanes.");
            AddHint("Pickups", "Collect pickups in a row to raise the score multiplier.");
            AddHint("Crashes", "Every crash costs health; it regenerates slowly while you fly.");
            AddHint("Energy", "Starting a track and adding a new song cost energy. It refills in the menus.");
            AddHint("Awards", "Awards unlock new ships and characters.");

            CreateAwards(core.AchievementsStorage);
            CreateShipsAndCharacters();
            UnlockedShips.OnSelectionChange += OnShipSelected;
            UnlockedCharacters.OnSelectionChange += OnCharacterSelected;
            ForceAllUnlocksProperty.OnChange += RefreshUnlocks;
            RefreshUnlocks();

            core.EnergyStorage.OnEnergyChange += UpdateEnergy;
            UpdateEnergy();

            _eventParams[GameState.Track] = TrackParams;
            _eventParams[GameState.Win] = TrackParams;
            _eventParams[GameState.Lose] = TrackParams;

            Difficulty = Difficulty.Normal;
            _state = GameState.Menu;
            GameState = GameState.Menu;
            GameStateProperty.OnChange += OnGameStateChange;
        }

        #region Screens
        private void OnGameStateChange()
        {
            var from = _state;
            var to = GameState;
            if (from == to)
            {
                return;
            }
            _state = to;
            Message = string.Empty;
            if (IsSongScreen(from) && !IsSongScreen(to) && Songs.Dirty)
            {
                Songs.SavePlaylist();
            }
            if (to == GameState.Marketplace)
            {
                _core.OnMarketplaceEntered();
            }
            if (to == GameState.Help)
            {
                Help.PickRandomHint();
                Help.Hints.SelectItem(Help.Hints.Items.ToList().IndexOf(Help.RandomHint));
            }

            EventParamsGetter getter;
            if (!_eventParams.TryGetValue(to, out getter))
            {
                getter = ScreenParams;
            }
            FlurryAgent.Instance.logEvent("Screen_" + to, getter(from, to));
            if (OnTransition != null)
            {
                OnTransition(from, to);
            }
        }

        private Dictionary<string, string> ScreenParams(GameState from, GameState to)
        {
            return new Dictionary<string, string> { { "From", from.ToString() }, { "To", to.ToString() } };
        }

        private Dictionary<string, string> TrackParams(GameState from, GameState to)
        {
            var result = ScreenParams(from, to);
            result["Song"] = Track.FullPath ?? string.Empty;
            result["Difficulty"] = Difficulty.ToString();
            return result;
        }

        private static bool IsSongScreen(GameState state)
        {
            return state == GameState.SongSourceSelection || state == GameState.EmbeddedSongSelection ||
                   state == GameState.FileSongSelection;
        }

        public void GoTo(string state)
        {
            var to = (GameState)Enum.Parse(typeof(GameState), state, true);
            if (to == GameState.Track || to == GameState.Pause || to == GameState.Win || to == GameState.Lose)
            {
                Debug.LogWarning("Use the track commands to go to " + to);
                return;
            }
            GameState = to;
        }

        public void GoToPause() { GameState = GameState.Pause; }

        public void GoToTrack() { GameState = GameState.Track; }

        public void GoToWin() { FinishTrack(GameState.Win); }

        public void GoToLose() { FinishTrack(GameState.Lose); }

        public void Update()
        {
            _core.EnergyStorage.Update(Time.deltaTime, GameState != GameState.Track);
            if (GameState != GameState.TrackGeneration || SoundProcessor.OperationInProgress)
            {
                return;
            }
            if (SoundProcessor.DataIsReady)
            {
                var length = SoundProcessor.TrackLength;
                if (length < MinSongLength || length > MaxSongLength)
                {
                    GameState = _songScreen;
                    Message = string.Format("The song must last from {0} to {1} seconds, this one lasts {2:0}.",
                        MinSongLength, MaxSongLength, length);
                    return;
                }
                _trackReady = true;
                GameState = GameState.DifficultySelection;
            }
            else if (!string.IsNullOrEmpty(SoundProcessor.ErrorMessage))
            {
                GameState = _songScreen;
                Message = SoundProcessor.ErrorMessage;
            }
        }
        #endregion

        #region Songs
        public void SelectEmbeddedSong()
        {
            var file = Songs.Embedded.NewFile;
            TakeSong(file == null ? null : file.FullPath, Songs.SelectEmbeddedSong);
        }

        public void SelectDeviceSong()
        {
            var file = Songs.Device.NewFile;
            if (CustomSongsAllowed())
            {
                TakeSong(file == null ? null : file.FullPath, Songs.SelectDeviceSong);
            }
        }

        public void SelectExternalSong(string url, string title, string artist)
        {
            if (CustomSongsAllowed())
            {
                TakeSong(url, () => Songs.SelectExternalSong(url, title, artist));
            }
        }

        public void SelectRecentSong(int index)
        {
            Songs.Recent.SelectItem(index);
            Songs.SelectRecentFile();
        }

        private bool CustomSongsAllowed()
        {
            if (!_core.CustomSongsEnabled)
            {
                Message = "Custom songs are not available.";
            }
            return _core.CustomSongsEnabled;
        }

        private void TakeSong(string fullPath, Action select)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return;
            }
            if (_core.Playlist.Tracks.All(t => t.FullPath != fullPath) && !_core.EnergyStorage.AddSong())
            {
                NoEnergy("Not enough energy to add a song.");
                return;
            }
            Message = string.Empty;
            select();
        }

        private void NoEnergy(string message)
        {
            if (_core.MarketplaceEnabled)
            {
                GameState = GameState.Marketplace;
            }
            Message = message;
        }
        #endregion

        #region Track generation and playing
        public void GenerateTrack()
        {
            if (Songs.SelectedFile == null)
            {
                Message = "Choose a song first.";
                return;
            }
            if (IsSongScreen(GameState))
            {
                _songScreen = GameState;
            }
            _trackReady = false;
            _core.TerminateTrack();
            _core.StartProcessing(Songs.SelectedFile.FullPath);
            GameState = GameState.TrackGeneration;
        }

        public void CancelGeneration()
        {
            _core.StopProcessing();
            GameState = _songScreen;
        }

        public void ShowSoundSnapshot(float time) { _core.UpdateSoundSnapshot(time); }

        public void StartTrack()
        {
            if (!_trackReady)
            {
                Message = "Generate a track first.";
                return;
            }
            if (!_core.PayForTrack())
            {
                NoEnergy("Not enough energy to start a track.");
                return;
            }
            _core.ResetTrack();
        }

        public void Restart()
        {
            if (_core.PayForTrack())
            {
                _core.ResetTrack();
                return;
            }
            Quit();
            NoEnergy("Not enough energy to start a track.");
        }

        public void Pause() { _core.Pause(); }

        public void Resume() { _core.Unpause(); }

        public void Quit()
        {
            _core.TerminateTrack();
            _trackReady = false;
            GameState = GameState.Menu;
        }

#if UNITY_EDITOR
        public void TestFinish(bool win) { _core.TestFinish(win); }
#endif

        private void FinishTrack(GameState state)
        {
            var anyNew = false;
            foreach (var award in Awards.Items)
            {
                anyNew |= award.CheckCompletion(_core.AchievementsStorage, Track);
            }
            Track.NewAchievements = anyNew;
            RefreshUnlocks();
            GameState = state;
            _core.ShowFullscreenAd();
        }
        #endregion

        #region Awards, ships, characters, unlocks
        private void CreateAwards(IAchievementsStorage s)
        {
            const Difficulty b = Difficulty.Beginner;
            AddAward(new TotalTracksAward(s, 1, true, b, 1, false), "First Flight", "Finish a track.");
            AddAward(new ScoreAward(s, 2, true, Difficulty.Normal, 50000), "High Flyer", "Score 50000 points in one track on Normal or harder.");
            AddAward(new NearlyDeadAward(s, 3, true, b, 0.25f), "Close Call", "Finish a track after falling to a quarter of your health.");
            AddAward(new BestStreakAward(s, 4, false, b, 50), "Collector", "Collect 50 pickups in a row.");
            AddAward(new NoDamageAward(s, 5, true, Difficulty.Normal, 1f), "Untouched", "Finish a track on Normal or harder without damage.");
            AddAward(new TotalTracksAward(s, 6, true, b, 10, false), "Regular", "Finish 10 tracks.");
            AddAward(new TrackLengthAward(s, 7, true, b, 300f), "Long Haul", "Finish a track of 5 minutes or longer.");
            AddAward(new BestDodgeStreakAward(s, 8, false, b, 30), "Daredevil", "Dodge 30 obstacles in a row.");
            AddAward(new TotalTimeAward(s, 9, false, b, 3600, false), "Frequent Flyer", "Fly tracks for an hour in total.");
            AddAward(new TotalTracksAward(s, 10, true, Difficulty.Hardcore, 25, true), "Veteran", "Finish 25 tracks on Hardcore or harder.");
            AddAward(new TotalPickupsAward(s, 11, false, b, 1000, false), "Hoarder", "Collect 1000 pickups in total.");
            AddAward(new TotalCrashesAward(s, 12, false, b, 250, false), "Crash Test", "Crash 250 times in total.");
            AddAward(new TotalDodgesAward(s, 13, false, b, 1000, false), "Quicksilver", "Dodge 1000 obstacles in total.");
            AddAward(new TotalScoreAward(s, 14, false, b, 1000000, false), "Legend", "Score 1000000 points in total.");
            AddAward(new TotalMissesAward(s, 15, false, b, 500, false), "Butterfingers", "Miss 500 pickups in total.");
            AddAward(new NoDamageAward(s, 16, true, Difficulty.Insane, 1f), "Flawless", "Finish an Insane track without damage.");
        }

        private void AddAward(Award award, string name, string description)
        {
            award.Icon = "Award" + (Awards.Count + 1);
            award.Name = name;
            award.Description = description;
            Awards.Add(award);
        }

        private void CreateShipsAndCharacters()
        {
            var scout = AddShip("Scout", "Ship1", 100f, 0.5f, 0f, 0f);
            var striker = AddShip("Striker", "Ship2", 120f, 1f, 0.1f, 0.1f);
            var guardian = AddShip("Guardian", "Ship3", 150f, 2f, 0.2f, 0.2f);
            var pilot = AddCharacter("Pilot", "A steady hand.", 0f, 0f, 0f, 0f);
            var ace = AddCharacter("Ace", "Quick to catch pickups.", 0f, 0f, 0f, 0.15f);
            var medic = AddCharacter("Medic", "Keeps the ship patched up.", 20f, 1f, 0f, 0f);
            scout.Unlocked = true;
            pilot.Unlocked = true;
            AddUnlock(new Unlock(striker), 6);
            AddUnlock(new Unlock(ace), 4);
            AddUnlock(new Unlock(medic, guardian), 10);
        }

        private Ship AddShip(string name, string model, float health, float regeneration, float evasion, float reaction)
        {
            var ship = new Ship { Name = name, Icon = model, Model = model, Health = health, Regeneration = regeneration,
                                  Evasion = evasion, Reaction = reaction };
            _ships.Add(ship);
            return ship;
        }

        private Character AddCharacter(string name, string description, float health, float regeneration, float evasion, float reaction)
        {
            var character = new Character { Name = name, Icon = name, Description = description, Health = health,
                                            Regeneration = regeneration, Evasion = evasion, Reaction = reaction };
            _characters.Add(character);
            return character;
        }

        private void AddUnlock(Unlock unlock, params int[] awardIndices)
        {
            foreach (var index in awardIndices)
            {
                unlock.Awards.Add(Awards.GetItem(index - 1));
            }
            Unlocks.Add(unlock);
        }

        private void RefreshUnlocks()
        {
            foreach (var unlock in Unlocks.Items)
            {
                var unlocked = ForceAllUnlocks || unlock.Awards.Items.All(a => a.Collected);
                unlock.Unlocked = unlocked;
                if (unlock.Ship != null)
                {
                    unlock.Ship.Unlocked = unlocked;
                }
                if (unlock.Character != null)
                {
                    unlock.Character.Unlocked = unlocked;
                }
            }
            Fill(UnlockedShips, _ships.Where(s => s.Unlocked), s => s.Model == Settings.LastSelectedShip);
            Fill(UnlockedCharacters, _characters.Where(c => c.Unlocked), c => c.Name == Settings.LastSelectedCharacter);
            OnShipSelected();
            OnCharacterSelected();
        }

        private void Fill<T>(Collection<T> target, IEnumerable<T> items, Func<T, bool> isLast) where T : Context
        {
            _filling = true;
            target.Clear();
            var selected = 0;
            foreach (var item in items)
            {
                if (isLast(item))
                {
                    selected = target.Count;
                }
                target.Add(item);
            }
            _filling = false;
            target.SelectItem(selected);
        }

        private void OnShipSelected()
        {
            if (_filling || UnlockedShips.SelectedItem == null)
            {
                return;
            }
            Settings.LastSelectedShip = UnlockedShips.SelectedItem.Model;
            UpdateBoosts();
        }

        private void OnCharacterSelected()
        {
            if (_filling || UnlockedCharacters.SelectedItem == null)
            {
                return;
            }
            Settings.LastSelectedCharacter = UnlockedCharacters.SelectedItem.Name;
            UpdateBoosts();
        }

        private void UpdateBoosts()
        {
            var ship = UnlockedShips.SelectedItem;
            var character = UnlockedCharacters.SelectedItem;
            if (ship == null || character == null)
            {
                return;
            }
            Health = ship.Health + character.Health;
            Regeneration = ship.Regeneration + character.Regeneration;
            Evasion = ship.Evasion + character.Evasion;
            Reaction = ship.Reaction + character.Reaction;
        }
        #endregion

        #region Help
        private void AddHint(string title, string text)
        {
            Help.Hints.Add(new Hint { Title = title, Text = text, Icon = "Hint" + title });
        }
        #endregion

        #region Energy and marketplace
        private void UpdateEnergy()
        {
            Energy = _core.EnergyStorage.Energy;
            InfiniteEnergy = _core.EnergyStorage.IsInfinite;
        }

        public void Buy(int index)
        {
            Products.GetItem(index).ConfirmPurchase();
        }

        public void StartPurchaseConfirmation(IProduct product)
        {
            PurchaseToConfirm = product;
        }

        public void ConfirmPurchase()
        {
            var product = PurchaseToConfirm;
            PurchaseToConfirm = null;
            if (product != null)
            {
                product.Purchase();
            }
        }

        public void CancelPurchase() { PurchaseToConfirm = null; }

        public void FailPurchase(string service, int code, int subCode)
        {
            PurchaseFailure = string.Format("{0} purchase failed: code {1}, subcode {2}", service, code, subCode);
        }

        public void RestorePurchases()
        {
            if (!PurchasesRestoreDisabled)
            {
                _core.RestorePurchases();
            }
        }

        public void ShowOfferwall() { _core.ShowTapjoyOfferwall(); }

        public void ShowVirtualGoods() { _core.ShowTapjoyVirtualGoods(); }
        #endregion
    }
}
