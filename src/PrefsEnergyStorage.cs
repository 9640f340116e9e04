/*
 * Energy kept in PlayerPrefs. Starting a track and adding a song spend it, a finished track gives a
 * bonus, the menus regenerate it up to the maximum, and packs add to it. Infinite energy makes every
 * cost free.
 */
using System;
using Ui;
using UnityEngine;

public class PrefsEnergyStorage : IEnergyStorage
{
    /// <summary>
    /// PlayerPrefs key under which energy is kept between runs.
    /// </summary>
    private const string EnergyPref = "Energy";

    private readonly EnergySettings _settings;
    private int _energy;
    /// <summary>
    /// Menu time not yet turned into energy; the remainder carries over to the next Update.
    /// </summary>
    private float _regenerationTime;

    public PrefsEnergyStorage(EnergySettings settings)
    {
        _settings = settings;
        // With no stored value, a first run starts at StartingEnergy.
        _energy = PlayerPrefs.GetInt(EnergyPref, settings.StartingEnergy);
    }

    public event Action OnEnergyChange;

    public int Energy { get { return _energy; } }
    public bool IsInfinite { get; private set; }

    /// <summary>
    /// True when any difficulty is affordable. With costs 1 to 4 that means energy of at least 1,
    /// or infinite energy.
    /// </summary>
    public bool CanStartTrack
    {
        get
        {
            foreach (var cost in _settings.TrackCost)
                if (CanSpend(cost))
                    return true;
            return false;
        }
    }

    public bool CanAddSong { get { return CanSpend(_settings.SongCost); } }

    public bool AddSong()
    {
        return Spend(_settings.SongCost);
    }

    public bool StartTrack(Difficulty difficulty)
    {
        return Spend(_settings.TrackCost[(int)difficulty]);
    }

    public int FinishTrack(Difficulty difficulty, float reward)
    {
        // The reward is clamped to 0..1 and the product floored: Hardcore's 4 × 0.8 = 3.2 gives 3.
        int bonus = Mathf.FloorToInt(_settings.FullResultBonus[(int)difficulty] * Mathf.Clamp01(reward));
        Add(bonus);
        return bonus;
    }

    public void Update(float time, bool inMenus)
    {
        if (!inMenus)
            return;
        // At or above the maximum the timer resets, so no time is banked. Energy raised past the
        // maximum by packs is left as it is.
        if (_energy >= _settings.MaxEnergy)
        {
            _regenerationTime = 0;
            return;
        }
        _regenerationTime += time;
        // Several periods can be paid at once: 400 s with a 180 s period adds 2 and keeps 40 s.
        while (_regenerationTime >= _settings.RegenerationPeriod && _energy < _settings.MaxEnergy)
        {
            _regenerationTime -= _settings.RegenerationPeriod;
            Add(1);
        }
    }

    public void AddSmallEnergyPack() { Add(_settings.SmallPack); }
    public void AddMediumEnergyPack() { Add(_settings.MediumPack); }
    public void AddBigEnergyPack() { Add(_settings.BigPack); }

    public void SetInfiniteEnergy(bool infinite)
    {
        if (IsInfinite == infinite)
            return;
        IsInfinite = infinite;
        Changed();
    }

    private bool CanSpend(int cost)
    {
        return IsInfinite || _energy >= cost;
    }

    private bool Spend(int cost)
    {
        if (!CanSpend(cost))
            return false;
        // With infinite energy the check passes and nothing is spent.
        if (!IsInfinite)
            Add(-cost);
        return true;
    }

    private void Add(int amount)
    {
        // A zero amount, such as a floored bonus of 0, skips both the save and the event.
        if (amount == 0)
            return;
        _energy += amount;
        Changed();
    }

    private void Changed()
    {
        // Every change is saved at once, including an infinite toggle, which saves the unchanged
        // count.
        PlayerPrefs.SetInt(EnergyPref, _energy);
        if (OnEnergyChange != null)
            OnEnergyChange();
    }
}
