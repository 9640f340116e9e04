/*
 * Treats each value as a speed held for one sample and converts between elapsed time and distance
 * travelled, adding speed × sample length per sample. GetTime and GetDistance walk every sample on
 * each call. CacheIntegratedData builds evenly spaced tables that GetCachedTime and
 * GetCachedDistance interpolate; until it runs, those return 0. CreateTimeWarp maps sample
 * distances onto given key times.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class VariableSpeed : SpectralCharacteristic
{
    private float _timeStep;
    private float _distanceStep;
    private float[] _distances;
    private float[] _times;

    public VariableSpeed(float sampleLength) : base(sampleLength)
    {
    }

    /// <summary>
    /// Example: duration 1 with 0.25 s samples gives 4 samples of averageSpeed.
    /// </summary>
    public VariableSpeed(float sampleLength, float averageSpeed, float duration) : base(sampleLength)
    {
        for (float p = 0; p < duration; p += sampleLength)
        {
            Add(averageSpeed);
        }
    }

    public float GetStartTimeBasedTime(float startTime, float distance)
    {
        float d = GetDistance(startTime);
        return GetTime(d + distance) - startTime;
    }

    /// <summary>
    /// Fills _distances[k] with the distance at time k * _timeStep and _times[k] with the time at
    /// distance k * _distanceStep, interpolating inside each sample. Example: a total time of 2
    /// with stepsCount 4 gives table times 0, 0.5, 1 and 1.5, one step short of the end.
    /// </summary>
    public void CacheIntegratedData(int stepsCount)
    {
        _distances = new float[stepsCount];
        _times = new float[stepsCount];
        float time = 0.0f;
        float distance = 0.0f;
        foreach (var s in _values)
        {
            distance += _sampleLength * s;
            time += _sampleLength;
        }
        _distanceStep = distance / stepsCount;
        _timeStep = time / stepsCount;

        float prevTime = 0.0f;
        float prevDist = 0.0f;

        int curDistance = 0;
        float reqDistance = 0;

        int curTime = 0;
        float reqTime = 0.0f;

        foreach (var v in _values)
        {
            float dist = prevDist + _sampleLength * v;
            float nextTime = prevTime + _sampleLength;

            // reqDistance grows by _timeStep and is compared with time, so this loop samples
            // distance at regular times.
            while (reqDistance <= (nextTime) && curDistance < _distances.Length)
            {
                float factor = (reqDistance - prevTime) / (nextTime - prevTime);
                _distances[curDistance] = prevDist + factor * (dist - prevDist);
                curDistance++;
                reqDistance += _timeStep;
            }

            while (reqTime <= (dist) && curTime < _times.Length)
            {
                float factor = (reqTime - prevDist) / (dist - prevDist);
                _times[curTime] = prevTime + factor * (nextTime - prevTime);
                curTime++;
                reqTime += _distanceStep;
            }

            prevDist = dist;
            prevTime = nextTime;
        }
    }

    public float GetCachedTime(float distance)
    {
        if (_times == null || _times.Length == 0)
        {
            return 0.0f;
        }

        // Example: _distanceStep 0.5 and distance 0.75 give i = 1 and factor 0.5, halfway between
        // _times[1] and _times[2].
        int i = (int)(distance / _distanceStep);
        if (i < 0)
        {
            return _times[0];
        }
        if (i >= _times.Length - 1)
        {
            return _times[_times.Length - 1];
        }

        float factor = (distance - i * _distanceStep) / _distanceStep;
        return _times[i] + (_times[i + 1] - _times[i]) * factor;
    }

    public float GetCachedDistance(float time)
    {
        if (_distances == null || _distances.Length == 0)
        {
            return 0.0f;
        }

        int i = (int)(time / _timeStep);
        if (i < 0)
        {
            return _distances[0];
        }
        if (i >= _distances.Length - 1)
        {
            return _distances[_distances.Length - 1];
        }

        float factor = (time - i * _timeStep) / _timeStep;
        return _distances[i] + (_distances[i + 1] - _distances[i]) * factor;
    }

    /// <summary>
    /// Slow
    /// </summary>
    public float GetTime(float distance)
    {
        // Accumulates distance until it passes the target, then backs off the overshoot at the
        // last speed. Example: speeds 2, 2 with 0.5 s samples and distance 1.5 give 1 - 0.5 / 2 =
        // 0.75. Targets past the end return the total time.
        float time = 0.0f;
        float d = 0.0f;
        foreach (var s in _values)
        {
            d += _sampleLength * s;
            time += _sampleLength;

            if (d > distance)
            {
                if (s > 0.0001f)
                {
                    time -= (d - distance) / s;
                }
                break;
            }
        }
        return time;
    }

    /// <summary>
    /// Slow
    /// </summary>
    public float GetDistance(float time)
    {
        // Adds whole samples until the remaining time fits in one. Example: time 0.75 with speeds
        // 2, 2 at 0.5 s gives 1 + 0.25 × 2 = 1.5.
        float timeSum = 0.0f;
        float sum = 0.0f;
        foreach (var s in _values)
        {
            if (time - timeSum <= _sampleLength)
            {
                sum += (time - timeSum) * s;
                break;
            }

            sum += _sampleLength * s;
            timeSum += _sampleLength;
        }

        return sum;
    }

    /// <summary>
    /// For each non-negative key, walks samples up to it, buffering the distance at each sample
    /// start, and interpolates the distance reached at the key. Each buffered distance maps
    /// linearly between the previous key's (time, distance) and this key's, giving that sample's
    /// time. Example: speeds 2, 2 at 0.5 s with key 1 give 0 and 0.5.
    /// </summary>
    public SpectralCharacteristic CreateTimeWarp(IEnumerable<float> keyFrames)
    {
        var newChar = new SpectralCharacteristic(_sampleLength);

        float lastMyKey = 0.0f;
        float currentMyKey = 0.0f;
        float lastDist = 0.0f;
        float currentDist = 0.0f;
        float lastKeyTime = 0;
        float lastKeyDist = 0;
        var buf = new List<float>();
        var valueEnum = _values.GetEnumerator();

        foreach (var key in keyFrames)
        {
            if (key < 0)
            {
                continue;
            }

            while (currentMyKey < key)
            {
                lastMyKey = currentMyKey;
                currentMyKey += _sampleLength;

                buf.Add(currentDist);
                lastDist = currentDist;

                valueEnum.MoveNext();
                currentDist += _sampleLength * valueEnum.Current;
            }

            float targetDist = lastDist + (currentDist - lastDist) * (key - lastMyKey) / (currentMyKey - lastMyKey);

            foreach (var f in buf)
            {
                newChar.Add(lastKeyTime + (key - lastKeyTime) * (f - lastKeyDist) / (targetDist - lastKeyDist));
            }


            buf.Clear();

            lastKeyDist = targetDist;
            lastKeyTime = key;
        }

        return newChar;
    }
}
