/*
 * Describes a block of items as rows of characters and scores it for weighted random selection.
 * GetWeight returns -1 to exclude the pattern, or else a base weight plus boosts for streak,
 * circularity and four resonance terms. CreatePlaceholders walks the rows from the last string to
 * the first, asks ItemTemplatesProvider for a template for each character and reports each
 * template with a column offset centred on its row. Flip and UpdateDifficulties are editing
 * helpers: one mirrors the rows, the other derives Difficulties from the parent object's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Pattern : MonoBehaviour
{
    public bool Enabled = true;
    
    public float BaseWeight = 1f;

    public int MaxRepeats = 10;

    public Ui.Difficulty[] Difficulties;

    public int Winding;

    public bool Circular;
    
    public float CircularBoost;

    public float GainResonanceValue;

    public float GainBoost;

    public float PowerResonanceValue;

    public float PowerBoost;

    public float DensityResonanceValue;

    public float DensityBoost;

    public float IsolationResonanceValue;

    public float IsolationBoost;

    public float ConsistencyWeightBoost = 0f;

    /// <summary>
    /// Length of the longest row, since rows may differ in length; zero when there are no rows.
    /// </summary>
    public int Width
    {
        get
        {
            if (Data.Length == 0)
            {
                return 0;
            }

            int max = Data[0].Length;
            for (int i = 1; i < Data.Length; i++) {
                if (max < Data[i].Length) {
                    max = Data[i].Length;
                }
            }
            return max;
        }
    }

    public int Length
    {
        get
        {
            return Data.Length;
        }
    }

    public string[] Data;

    /// <summary>
    /// A result of -1 means the pattern must not be picked: either its difficulty list lacks the
    /// requested one, or it has already been repeated MaxRepeats times in a row.
    /// </summary>
    public float GetWeight(Ui.Difficulty difficulty, Pattern prevPattern, int prevPatternStreak, bool circular, float gain, float density, float power, float isolation)
    {
        if (!Difficulties.Contains(difficulty))
        {
            return -1f;
        }

        float weight = BaseWeight;
        if (prevPattern == this)
        {
            if (prevPatternStreak >= MaxRepeats)
            {
                return -1f;
            }
            weight += ConsistencyWeightBoost;
        }
        // The boost applies only when the caller asks for circular patterns and this pattern is
        // circular.
        if (circular && Circular)
        {
            weight += CircularBoost;
        }

        weight += Core.Resonance(gain, GainResonanceValue, 1.4f, 2f) * GainBoost;

        weight += Core.Resonance(power, PowerResonanceValue, 1.4f, 2f) * PowerBoost;

        weight += Core.Resonance(density, DensityResonanceValue, 1.4f, 2f) * DensityBoost;

        weight += Core.Resonance(isolation, IsolationResonanceValue, 1.4f, 2f) * IsolationBoost;

        return weight;
    }

    public IItemTemplatesProvider ItemTemplatesProvider;

    /// <summary>
    /// The last string of Data is emitted first. getColor is called once per row, so all items in a
    /// row share one base color, and advance is called after every row, even a row with no items.
    /// </summary>
    public void CreatePlaceholders(Action advance, Func<float> getColor, Action<int, GameObject> callback)
    {
        for (int i = 0; i < Data.Length; i++)
        {
            var baseColor = getColor();
            for (int iCoin = (Data.Length - i - 1), jCoin = 0;  jCoin < Data[iCoin].Length;  jCoin++)
            {
                var prefab = ItemTemplatesProvider.GetItemTemplate(Data[iCoin][jCoin], baseColor);
                
                if (prefab == null)
                {
                    continue;
                }

                // Offsets are centred on the row's own length using integer division: a row of 5
                // gives -2 to 2, a row of 4 gives -2 to 1. Characters with no template still
                // occupy their column.
                int x = jCoin - Data[iCoin].Length / 2;

                callback(x, prefab);
            }

            advance();
        }
    }

    /// <summary>
    /// Matches by substring, so a parent name containing several difficulty words enables all of
    /// them; the object must have a parent.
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

    /// <summary>
    /// Reverses each row in place, mirroring the pattern left to right.
    /// </summary>
    [ContextMenu("Flip")]
    public void Flip() {
        for (int i = 0; i < Data.Length; i++) {
            char[] data = Data[i].ToCharArray();
            Array.Reverse(data);
            Data[i] = new string(data);
        }
    }

    private bool IsToken(char c)
    {
        return (c == 'X' || c == 'x');
    }

    private bool IsAsteroid(char c)
    {
        return (c == '1' || c == '2');
    }

    /// <summary>
    /// Starts from the last row, which is the first emitted, and remembers the column of the first
    /// token found. The next token in a different column decides the sign: +1 if it is further
    /// right, -1 if further left. A token at column 0 followed by one at column 2 gives +1; no
    /// tokens, or all tokens in one column, give 0.
    /// </summary>
    private int CalculateWinding()
    {
        int iniPos = -1;
        for (int i = Data.Length - 1; i >= 0; i--) {
            for (int j = 0; j < Data[i].Length; j++)
            {
                if (IsToken(Data[i][j]) && j != iniPos)
                {
                    if (iniPos < 0)
                        iniPos = j;
                    else
                        return (int)Mathf.Sign(j - iniPos);
                }
            }
        }

        return 0;
    }
}
