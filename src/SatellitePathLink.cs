/*
 * A SpacePath carrying satellite spawn settings. GetWeight scores it for a difficulty, base color
 * and density, and UpdateDifficulties fills the difficulty list from the parent object's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SatellitePathLink : SpacePath
{

    public float BaseWeight = 1f;
    
    public GameObject SatellitePrefab;

    public float Cooldown;

    public Ui.Difficulty[] Difficulties;

    public bool UpShift;
    
    public bool DownShift;

    public float BaseColorResonanceValue;

    public float BaseColorBoost;

    public float DensityResonanceValue;

    public float DensityBoost;

    public bool ForceFirstSpawn;

    public bool ForceAllSpawns;

    /// <summary>
    /// Returns -1 when the difficulty is not listed; otherwise returns BaseWeight plus two
    /// resonance terms, each scaled by its boost.
    /// </summary>
    public float GetWeight(Ui.Difficulty difficulty, float baseColor, float density)
    {
        if (!Difficulties.Contains(difficulty))
        {
            return -1f;
        }

        float weight = BaseWeight;
        
        weight += Core.Resonance(baseColor, BaseColorResonanceValue, 1f, 1f) * BaseColorBoost;

        weight += Core.Resonance(density, DensityResonanceValue, 1f, 1f) * DensityBoost;

        return weight;
    }

    /// <summary>
    /// Matches by substring, so a parent name with several difficulty words enables each of them;
    /// the object must have a parent.
    /// </summary>
    public void UpdateDifficulties() {
        List<Ui.Difficulty> difficulties = new List<Ui.Difficulty>();
        if (transform.parent.name.Contains("Beginner")) {
            difficulties.Add(Ui.Difficulty.Beginner);
        }
        if (transform.parent.name.Contains("Normal")) {
            difficulties.Add(Ui.Difficulty.Normal);
        }
        if (transform.parent.name.Contains("Hardcore")) {
            difficulties.Add(Ui.Difficulty.Hardcore);
        }
        if (transform.parent.name.Contains("Insane")) {
            difficulties.Add(Ui.Difficulty.Insane);
        }
        Difficulties = difficulties.ToArray();
    }
}
