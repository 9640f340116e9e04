/*
 * Energy balance that gates starting tracks and adding songs, is charged and rewarded per track by
 * difficulty, and can be topped up or made infinite.
 */
using System;
using Ui;

public interface IEnergyStorage
{
    event Action OnEnergyChange;
    
    int Energy { get; }
    bool IsInfinite { get; }

    bool CanStartTrack { get; }
    bool CanAddSong { get; }
    
    bool AddSong();
    bool StartTrack(Difficulty difficulty);
    int FinishTrack(Difficulty difficulty, float reward);
    void Update(float time, bool inMenus);

    void AddSmallEnergyPack();
    void AddMediumEnergyPack();
    void AddBigEnergyPack();
    void SetInfiniteEnergy(bool infinite);
}
