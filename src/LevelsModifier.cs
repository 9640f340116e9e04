/*
 * Remaps a value linearly from the source interval to the target interval, optionally clamped to
 * the target's bounds, and remaps both ends of a Range the same way.
 */
using System;
using System.Linq;
using Random = UnityEngine.Random;
using UnityEngine;

public struct LevelsModifier
{
    public float MinSource;

    public float MaxSource;

    public float MinTarget;

    public float MaxTarget;

    public bool Clamp;
    
    public float Apply(float v)
    {
        // A near-zero source width turns the mapping into a step: values below MinSource give the
        // smaller target, all others the larger.
        if (Mathf.Abs(MinSource - MaxSource) < 0.0001f)
        {
            if (v < MinSource)
            {
                return Mathf.Min(MinTarget, MaxTarget);
            }
            return Mathf.Max(MinTarget, MaxTarget);
        }
        
        // Source 0 to 10 and target 100 to 200 map 5 to 150 and 20 to 300, or to 200 with Clamp.
        float x = (v - MinSource) / (MaxSource - MinSource);

        v = MinTarget + (MaxTarget - MinTarget) * x;

        if (Clamp)
        {
            v = Mathf.Clamp(v, Mathf.Min(MinTarget, MaxTarget), Mathf.Max(MinTarget, MaxTarget));
        }

        return v;
    }

    public Range Apply(Range r)
    {
        r = new Range
        {
            Min = Apply(r.Min),
            Max = Apply(r.Max)
        };
        // Average is recomputed as the midpoint; a reversed target can leave Min above Max.
        r.Average = (r.Min + r.Max) / 2f;

        return r;
    }
}
