namespace Ui
{
    public interface ICore
    {
        SoundProcessor SoundProcessorUi { get; }
        Track TrackUi { get; }
        Settings SettingsUi { get; }
        ITracksHistory TracksHistory { get; }
        IPlaylist Playlist { get; }
        IAchievementsStorage AchievementsStorage { get; }

        IEnergyStorage EnergyStorage { get; }
        IStarsSettings StarsSettings { get; }
        bool MarketplaceEnabled { get; }
        bool CustomSongsEnabled { get; }

        void StartProcessing(string clipUrl);
        void StopProcessing();
        void UpdateSoundSnapshot(float time);

        void Pause();
        void Unpause();

        bool PayForTrack();

        void ResetTrack();
        void TerminateTrack();
        
        void ShowFullscreenAd();
        void ShowTapjoyOfferwall();
        void ShowTapjoyVirtualGoods();

        void OnMarketplaceEntered();
        void RestorePurchases();

#if UNITY_EDITOR
        void TestFinish(bool win);
#endif
    }
}
