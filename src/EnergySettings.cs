/*
 * The tunables of PrefsEnergyStorage, set in the inspector on Core. The per-difficulty arrays are
 * indexed by (int)Ui.Difficulty: Beginner, Normal, Hardcore, Insane.
 */
using System;

[Serializable]
public class EnergySettings
{
    public int StartingEnergy = 20;
    public int MaxEnergy = 20;
    public float RegenerationPeriod = 180f;
    public int[] TrackCost = { 1, 2, 3, 4 };
    public int SongCost = 2;
    public int[] FullResultBonus = { 1, 2, 4, 6 };
    public int SmallPack = 20;
    public int MediumPack = 60;
    public int BigPack = 150;
}
