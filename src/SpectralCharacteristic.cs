/*
 * Holds a series of values sampled every _sampleLength seconds, with tools to build, filter, store
 * and analyse it. Values are added directly or produced by CalculateValues, which linearly
 * resamples (time, value) key frames onto the sample grid. In-place transforms reshape _values.
 * CalculateMacroValues must then be rerun to refresh the averaged series read by GetMacroValue and
 * GetMacroRange. Write and Read store the series as one byte per frame plus optional raw floats,
 * and DetectBeats and DetectShifts turn values into lists of times.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class SpectralCharacteristic
{
    protected float _sampleLength;
    private float _macroSampleLength;
    private List<KeyValuePair<float, float>> _keyFrames;
    protected List<float> _values;
    private List<float> _macroValues;
    /// <summary>
    /// Symmetric smoothing weights listed from the centre outward. Kernel 0 passes a value through,
    /// kernel 1 spans 2 samples on each side and kernel 2 spans 6. Each sums to about 1 once the
    /// off-centre weights are counted twice, so smoothing keeps the signal's level.
    /// </summary>
    private List<float[]> _gaussianKernels = new List<float[]>
    {
        new float[] { 1.0f },
        new float[] { 0.383170f, 0.242990f, 0.065420f },
        new float[] { 0.199471f, 0.176033f, 0.120985f, 0.064759f, 0.026995f, 0.008764f, 0.002216f },
    };

    /// <summary>
    /// Every list is new, so later transforms on one object leave the other untouched. Min and Max
    /// are not copied and read 0 until CalculateMacroValues runs on the copy.
    /// </summary>
    public SpectralCharacteristic(SpectralCharacteristic other)
    {
        _sampleLength = other._sampleLength;
        _macroSampleLength = other._macroSampleLength;

        _values = new List<float>();
        _values.AddRange(other._values);

        _macroValues = new List<float>();
        _macroValues.AddRange(other._macroValues);

        _keyFrames = new List<KeyValuePair<float, float>>();
        _keyFrames.AddRange(other._keyFrames);
    }

    public SpectralCharacteristic(float sampleLength)
    {
        _sampleLength = sampleLength;

        _keyFrames = new List<KeyValuePair<float, float>>();
        _values = new List<float>();
        _macroValues = new List<float>();
    }

    /// <summary>
    /// The cast truncates toward zero, so a time half a sample below 0 also maps to index 0.
    /// </summary>
    int GetFrameIndex(float time)
    {
        return (int)(time / _sampleLength);
    }

    int GetMacroFrameIndex(float time)
    {
        return (int)(time / _macroSampleLength);
    }

    public int Count
    {
        get { return _values.Count; }
    }

    public int KeyFramesCount
    {
        get { return _keyFrames.Count; }
    }

    public float Length
    {
        get { return Count * _sampleLength; }
    }

    /// <summary>
    /// Out-of-range indices are ignored, so the target must already hold enough values; DetectBeats
    /// writes its optional output series this way.
    /// </summary>
    public void SetValue(int i, float v)
    {
        if (i >= 0 && i < _values.Count)
        {
            _values[i] = v;
        }
    }

    public float Min
    {
        get;
        private set;
    }

    public float Max
    {
        get;
        private set;
    }

    /// <summary>
    /// Resamples to fps frames per second and writes a header, one byte per frame, then the full
    /// flag and optionally every raw float; Read consumes the same order. Example: 100 values of
    /// 0.01 s at fps 30 give length 1.0, 30 frames and a frame length of about 0.0333 s.
    /// </summary>
    public void Write(BinaryWriter writer, int fps, bool full, bool signed)
    {
        float length = _values.Count * _sampleLength;
        int frames = Mathf.CeilToInt(fps * length);
        float fpsedSampleLength = length / frames;

        writer.Write(_sampleLength);
        writer.Write(fpsedSampleLength);
        writer.Write(frames);
        writer.Write(signed);
        for (var i = 0; i < frames; i++)
        {
            // Each frame averages the kernel-2 smoothed values whose indices fall within half a
            // frame on either side of its time; indices outside the series are skipped.
            int leftFrame = GetFrameIndex(fpsedSampleLength * i - fpsedSampleLength / 2.0f);
            int rightFrame = GetFrameIndex(fpsedSampleLength * i + fpsedSampleLength / 2.0f);

            int count = 0;
            float value = 0.0f;
            for (int f = leftFrame; f <= rightFrame; f++)
            {
                if (f >= 0 && f < _values.Count)
                {
                    count++;
                    value += GetValue(f, 2);
                }
            }

            if (count > 0)
            {
                value /= count;
            }

            if (signed)
            {
                // Signed values are clamped to -1..1 and shifted to 0..254; unsigned values are
                // clamped to 0..1 and scaled to 0..255. Example: a signed 0.5 becomes 190, which
                // Read turns back into about 0.496.
                writer.Write((byte)(Mathf.Clamp(value + 1.0f, 0.0f, 2.0f) * 127.0f));
            }
            else
            {
                writer.Write((byte)(Mathf.Clamp01(value) * byte.MaxValue));
            }
        }

        writer.Write(full);
        if (full)
        {
            writer.Write(_values.Count);
            foreach (var v in _values)
            {
                writer.Write(v);
            }
        }
    }



    /// <summary>
    /// Rebuilds key frames from the bytes at multiples of the stored frame length and resamples
    /// them with CalculateValues. When raw floats follow, they replace those approximate values,
    /// and macro values are recomputed so they match the final series.
    /// </summary>
    public void Read(BinaryReader reader, int macroFrameSize)
    {
        Clear();

        _sampleLength = reader.ReadSingle();
        var fpsedSampleLength = reader.ReadSingle();
        var frames = reader.ReadInt32();
        var signed = reader.ReadBoolean();

        for (int i = 0; i < frames; i++)
        {
            var b = reader.ReadByte();
            float v = 0;
            if (signed)
            {
                v = (b / 127.0f - 1.0f);
            }
            else
            {
                v = (b / 255.0f);
            }
            _keyFrames.Add(new KeyValuePair<float, float>(i * fpsedSampleLength, v));
        }

        CalculateValues();
        CalculateMacroValues(macroFrameSize);

        var full = reader.ReadBoolean();
        if (full)
        {
            int count = reader.ReadInt32();
            _values.Clear();

            for (int i = 0; i < count; i++)
            {
                _values.Add(reader.ReadSingle());
            }
            CalculateMacroValues(macroFrameSize);
        }
    }

    public void Clear()
    {
        _values.Clear();
        _macroValues.Clear();
        _keyFrames.Clear();
    }

    public void Add(float time, float value)
    {
        _keyFrames.Add(new KeyValuePair<float, float>(time, value));
    }

    public void Add(float value)
    {
        _values.Add(value);
    }

    public void RemoveFramesAfter(float time)
    {
        _keyFrames.RemoveAll(f => f.Key > time);
    }

    public void ScaleKeyFramesTime(float scale)
    {
        for (int i = 0; i < _keyFrames.Count; ++i)
        {
            _keyFrames[i] = new KeyValuePair<float, float>(_keyFrames[i].Key * scale, _keyFrames[i].Value);
        }
    }

    /// <summary>
    /// Key frames are sorted by time. If the first one comes after 0, a copy of its value is pinned
    /// at time 0. Samples run from 0 up to, but not including, the last key time, interpolated
    /// between the surrounding pair. Example: frames (0, 0) and (1, 1) with 0.25 s samples give 0,
    /// 0.25, 0.5 and 0.75.
    /// </summary>
    public void CalculateValues()
    {
        if (_keyFrames.Count == 0)
        {
            return;
        }

        _keyFrames.Sort((x, y) => x.Key.CompareTo(y.Key));
        if (_keyFrames[0].Key > 0.0f)
        {
            _keyFrames.Insert(0, new KeyValuePair<float, float>(0.0f, _keyFrames[0].Value));
        }

        float timeMax = _keyFrames[_keyFrames.Count - 1].Key;
        _values.Clear();
        int currentFrame = 0;
        for (float t = 0; t < timeMax; t += _sampleLength)
        {
            while (currentFrame < _keyFrames.Count - 1
                && !(t >= _keyFrames[currentFrame].Key && t < _keyFrames[currentFrame + 1].Key))
            {
                ++currentFrame;
            }

            if (currentFrame < _keyFrames.Count - 1)
            {
                float lerpFactor = (t - _keyFrames[currentFrame].Key) / (_keyFrames[currentFrame + 1].Key - _keyFrames[currentFrame].Key);
                _values.Add(_keyFrames[currentFrame].Value + (_keyFrames[currentFrame + 1].Value - _keyFrames[currentFrame].Value) * lerpFactor);
            }
            else
            {
                _values.Add(_keyFrames[currentFrame].Value);
            }
        }
    }

    public void Sqrt()
    {
        for (int i = 0; i < _values.Count; i++)
        {
            _values[i] = Mathf.Sqrt(_values[i]);
        }
    }

    /// <summary>
    /// Maps -1..1 onto -1..1 along a sine curve that lifts small magnitudes: 0.5 becomes about
    /// 0.707.
    /// </summary>
    public void SignedSin()
    {
        for (int i = 0; i < _values.Count; i++)
        {
            _values[i] = Mathf.Sin(_values[i] * Mathf.PI / 2.0f);
        }
    }

    /// <summary>
    /// Squares the magnitude but keeps the sign: -0.5 becomes -0.25.
    /// </summary>
    public void SignedSqr()
    {
        for (int i = 0; i < _values.Count; i++)
        {
            _values[i] = Mathf.Sign(_values[i]) * _values[i] * _values[i];
        }
    }

    public void Sqr()
    {
        for (int i = 0; i < _values.Count; i++)
        {
            _values[i] = _values[i] * _values[i];
        }
    }

    public void Mul(float m)
    {
        for (int i = 0; i < _values.Count; i++)
        {
            _values[i] = _values[i] * m;
        }
    }

    /// <summary>
    /// Stretches the values to 0..1, so 2, 4, 6 becomes 0, 0.5, 1, and a flat series is left alone.
    /// The LINQ Min and Max throw on an empty list.
    /// </summary>
    public void Normalize()
    {
        float minValue = _values.Min();
        float maxValue = _values.Max();
        if (maxValue < minValue + float.Epsilon)
        {
            return;
        }

        for (int i = 0; i < _values.Count; i++)
        {
            _values[i] = (_values[i] - minValue) / (maxValue - minValue);
        }
    }

    /// <summary>
    /// Divides by the largest magnitude, so the result lies in -1..1 and zero stays zero: -2 and 1
    /// become -1 and 0.5.
    /// </summary>
    public void SignedNormalize()
    {
        float maxValue = Mathf.Max(Mathf.Abs(_values.Max()), Mathf.Abs(_values.Min()));
        if (maxValue < float.Epsilon)
        {
            return;
        }

        for (int i = 0; i < _values.Count; i++)
        {
            _values[i] = _values[i] / maxValue;
        }
    }

    public void DeadZone(float size)
    {
        for (int i = 0; i < _values.Count; i++)
        {
            if (Mathf.Abs(_values[i]) <= size)
            {
                _values[i] = 0;
            }
        }
    }

    /// <summary>
    /// Each value becomes the median of up to 2*range+1 neighbours, with the window clipped at the
    /// ends. Results go to a new list, so every window reads the original values. An even window,
    /// as at index 0 with range 1, takes the mean of its middle pair.
    /// </summary>
    public void MedianSmooth(int range)
    {
        if (_values.Count < 2 || range < 1)
        {
            return;
        }

        var values = new List<float>();

        var sortedRange = new List<float>();
        for (int i = 0; i < _values.Count; i++)
        {
            sortedRange.Clear();

            for (int j = i - range; j <= i + range; ++j)
            {
                if (j < 0 || j >= _values.Count)
                {
                    continue;
                }

                sortedRange.Add(_values[j]);
            }

            sortedRange.Sort();
            int medianIndex = (sortedRange.Count - 1) / 2;
            if (sortedRange.Count % 2 == 1)
            {
                values.Add(sortedRange[medianIndex]);
            }
            else
            {
                values.Add((sortedRange[medianIndex] + sortedRange[medianIndex + 1]) * 0.5f);
            }
        }

        _values = values;
    }

    /// <summary>
    /// Averages each full group of macroFrameSize values into one macro value and drops a shorter
    /// tail, so 10 values in groups of 4 give 2 macro values. Min and Max start at 2 and -1 and
    /// keep those values when the series is empty.
    /// </summary>
    public void CalculateMacroValues(int macroFrameSize)
    {
        _macroSampleLength = _sampleLength * macroFrameSize;
        _macroValues.Clear();

        var buf = new List<float>(macroFrameSize);

        Min = 2.0f;
        Max = -1.0f;

        foreach (var v in _values)
        {
            if (Min > v)
            {
                Min = v;
            }

            if (Max < v)
            {
                Max = v;
            }

            buf.Add(v);
            if (buf.Count < macroFrameSize)
            {
                continue;
            }

            var avg = buf.Average();
            _macroValues.Add(avg);

            buf.Clear();
        }
    }

    public void CreateFadeIn(float duration)
    {
    }

    public void CreateFadeOut(float duration)
    {
    }

    /// <summary>
    /// Indices past either end return the nearest edge value, or 0 when the series is empty.
    /// Kernels beyond the table read the macro value at that sample's time. Other kernels form a
    /// weighted sum whose neighbour reads are clamped at the edges in the same way.
    /// </summary>
    float GetValue(int index, int kernel)
    {
        if (index < 0 || index >= _values.Count)
        {
            if (index < 0 && _values.Count > 0)
            {
                return _values[0];
            }
            if (index >= _values.Count && _values.Count > 0)
            {
                return _values[_values.Count - 1];
            }

            return 0.0f;
        }

        if (kernel <= 0)
        {
            return _values[index];
        }

        if (kernel >= _gaussianKernels.Count)
        {
            return GetMacroValue(index * _sampleLength);
        }

        float value = 0.0f;
        for (int i = -(_gaussianKernels[kernel].Length - 1); i <= _gaussianKernels[kernel].Length - 1; ++i)
        {
            value += GetValue(index + i, 0) * _gaussianKernels[kernel][Mathf.Abs(i)];
        }

        return value;
    }

    public float GetValue(float time, int kernel)
    {
        int index = GetFrameIndex(time);
        return GetValue(index, kernel);
    }

    public void Blur(int kernel, int iterations)
    {
        for (int i = 0; i < iterations; ++i)
        {
            var newValues = new List<float>();
            for (int j = 0; j < _values.Count; j++)
            {
                newValues.Add(GetValue(j, kernel));
            }

            _values = newValues;
        }
    }

    public float GetLerpedValue(float time)
    {
        int frame = GetFrameIndex(time);
        float frameStart = frame * _sampleLength;
        float factor = (time - frameStart) / _sampleLength;
        return GetValue(frame, 0) + (GetValue(frame + 1, 0) - GetValue(frame, 0)) * factor;
    }

    /// <summary>
    /// Interpolates between adjacent macro values. A time before the first frame, or at or past the
    /// last-but-one frame, returns the nearest end value, and 0 is returned when there are no macro
    /// values.
    /// </summary>
    public float GetMacroValue(float time)
    {
        int macroFrame = GetMacroFrameIndex(time);
        if (macroFrame < 0 || macroFrame >= _macroValues.Count - 1)
        {
            if (macroFrame < 0 && _macroValues.Count > 0)
            {
                return _macroValues[0];
            }
            if (macroFrame >= _macroValues.Count - 1 && _macroValues.Count > 0)
            {
                return _macroValues[_macroValues.Count - 1];
            }
            return 0.0f;
        }

        float lerpFactor = (time - _macroSampleLength * macroFrame) / _macroSampleLength;
        return _macroValues[macroFrame] + (_macroValues[macroFrame + 1] - _macroValues[macroFrame]) * lerpFactor;
    }

    /// <summary>
    /// Collects the min, max and mean of the macro values between the two clamped frames, then
    /// makes the range symmetric around the mean using the smaller deviation. Example: 0.2, 0.3 and
    /// 0.7 give mean 0.4 and deviations 0.3 and 0.2, so the result is 0.2..0.6.
    /// </summary>
    public Range GetMacroRange(float from, float to)
    {
        var fromFrame = Mathf.Clamp(GetMacroFrameIndex(from), 0, _macroValues.Count - 1);
        var toFrame = Mathf.Clamp(GetMacroFrameIndex(to), 0, _macroValues.Count - 1);

        var r = new Range() { Max = -10000, Min = 10000 };

        float sum = 0.0f;
        for (int i = fromFrame; i <= toFrame; ++i)
        {
            if (r.Min > _macroValues[i])
            {
                r.Min = _macroValues[i];
            }

            if (r.Max < _macroValues[i])
            {
                r.Max = _macroValues[i];
            }

            sum += _macroValues[i];
        }

        r.Average = sum / (toFrame - fromFrame + 1);

        float v = Mathf.Min(r.Max - r.Average, r.Average - r.Min);
        r.Min = r.Average - v;
        r.Max = r.Average + v;

        return r;
    }

    /// <summary>
    /// Each value becomes (max - min) * max over range samples on either side. The result is
    /// positive when the maximum lies after the minimum and negative when it lies before. Example:
    /// the window 1, 2, 3 gives 6, the window 3, 2, 1 gives -6, and a flat window gives 0.
    /// </summary>
    public void MakeShifts(int range)
    {
        if (_values.Count < 2 || range < 1)
        {
            return;
        }

        var values = new List<float>();
        for (int i = 0; i < _values.Count; i++)
        {
            float maxValue = _values[i];
            float minValue = maxValue;

            int maxIndex = i, minIndex = i;

            for (int j = i - range; j <= i + range; ++j)
            {
                if (j < 0 || j >= _values.Count)
                {
                    continue;
                }

                if (maxValue < _values[j])
                {
                    maxValue = _values[j];
                    maxIndex = j;
                }

                if (minValue > _values[j])
                {
                    minValue = _values[j];
                    minIndex = j;
                }
            }

            values.Add((maxValue - minValue) * maxValue * Mathf.Sign(maxIndex - minIndex));
        }

        _values = values;
    }

    /// <summary>
    /// A run of positive values is an up shift and a run of negative values is a down shift. The
    /// recorded time is the midpoint between the run's start and the first sample that ends it.
    /// Example: positive samples 2 to 4 at 0.1 s, ended at sample 5, give 0.35. A run still open at
    /// the end is not recorded.
    /// </summary>
    public void DetectShifts(List<float> upShifts, List<float> downShifts)
    {
        bool up = false;
        bool down = false;
        float start = 0.0f;
        float dSum = 0.0f;
        float height = 0.0f;

        for (int i = 0; i < _values.Count; i++)
        {
            float v = _values[i];
            float vAbs = Mathf.Abs(v);

            if (up && v <= 0.0f)
            {
                upShifts.Add((start + i * _sampleLength) * 0.5f);
                up = false;

                dSum = 0.0f;
            }

            if (down && v >= 0.0f)
            {
                downShifts.Add((start + i * _sampleLength) * 0.5f);
                down = false;

                height = 0.0f;
            }

            if (v > 0)
            {
                if (!up)
                {
                    up = true;
                    start = i * _sampleLength;
                }

                if (height < vAbs)
                {
                    height = vAbs;
                }

                dSum += vAbs;
            }

            if (v < 0)
            {
                if (!down)
                {
                    down = true;
                    start = i * _sampleLength;
                }

                if (height < vAbs)
                {
                    height = vAbs;
                }

                dSum += vAbs;
            }
        }
    }

    /// <summary>
    /// Compares raw and kernel-2 smoothed values across frame ± beatSpread, scaled by
    /// fullBeatSampleExtent, and sums signed squares so that dips cancel peaks. Example: 0.3, 0.4
    /// and -0.1 give 0.24, so the result is about 0.49; a negative sum gives 0.
    /// </summary>
    float DetectBeat(int frame, float fullBeatSampleExtent, int beatSpread)
    {
        int negativeSum = 0;
        float powerSum = 0.0f;
        for (int offset = -beatSpread; offset <= beatSpread; ++offset)
        {
            float value = GetValue(frame + offset, 0);
            float macroValue = GetValue(frame + offset, 2);

            float power = (value - macroValue) / fullBeatSampleExtent;
            powerSum += Mathf.Sign(power) * power * power;

            if (offset < 0 && value < macroValue)
            {
                negativeSum++;
            }
        }

        return Mathf.Sqrt(Mathf.Max(powerSum, 0.0f));
    }

    /// <summary>
    /// Sums local strengths into power; a frame below 0.0001 closes the segment begun at
    /// durationStart. A segment longer than beatDurationThreshold frames with power above
    /// beatPowerThreshold becomes a peak timed at its start. Within the cooldown of the last kept
    /// peak, it replaces that peak only if stronger. Output gets 0, the series length and the peak
    /// times, ascending.
    /// </summary>
    public void DetectBeats(List<float> beats, int beatMargin, int beatCooldown, int beatSpread, float beatPowerThreshold, int beatDurationThreshold, float fullBeatSampleExtent, SpectralCharacteristic output)
    {
        Debug.Log("Detecting Beats");

        beats.Clear();
        int durationStart = 0;
        float power = 0;

        // Example: beatCooldown 5 with 0.02 s samples gives a 0.1 s window for merging peaks.
        float beatTimeout = (beatCooldown) * _sampleLength;
        float lastPeakTime = -beatTimeout * 2;
        float lastPeakValue = -1.0f;

        var peaks = new List<KeyValuePair<float, float>>();
        for (int currentFrame = beatMargin; currentFrame < _values.Count - beatMargin; ++currentFrame)
        {
            float localBeat = DetectBeat(currentFrame, fullBeatSampleExtent, beatSpread);
            power += localBeat;

            if (localBeat < 0.0001f)
            {
                if (currentFrame > durationStart + beatDurationThreshold && power > beatPowerThreshold)
                {
                    float peakTime = durationStart * _sampleLength;
                    if (peaks.Count > 0 && peakTime - lastPeakTime < beatTimeout)
                    {
                        if (power > lastPeakValue)
                        {
                            peaks[peaks.Count - 1] = new KeyValuePair<float, float>(power, peakTime);

                            lastPeakTime = peakTime;
                            lastPeakValue = power;
                        }
                    }
                    else
                    {
                        peaks.Add(new KeyValuePair<float, float>(power, peakTime));

                        lastPeakTime = peakTime;
                        lastPeakValue = power;
                    }
                }

                durationStart = currentFrame;
                power = 0;
            }

            if (output != null)
            {
                output.SetValue(currentFrame, localBeat);
            }
        }

        // Pairs hold power as the key and time as the value, so only times are copied into beats.
        peaks.Sort((a, b) => a.Key.CompareTo(b.Key));
        foreach (var pair in peaks)
        {
            beats.Add(pair.Value);
        }

        beats.Add(0);
        beats.Add(_values.Count * _sampleLength);
        beats.Sort();
    }
}
