/*
 * Serializable bundle of difficulty tuning values: speed range, item spacing, a weight, and score
 * and damage tables.
 */
using System;
[Serializable]
public class DifficultyDesc
{
    public float MinSpeed;
    public float MaxSpeed;
    public float MinItemsDistance;
    public float ComboBreakersWeight;
    public int[] Scores;
    public int[] Damages;
}
