// Stands in for the BASS audio library and its BASS_FX tempo add-on: a managed replacement.
// Every stream is a decoding stream of float samples held in memory (see AudioFileDecoder).
// BASS_ATTRIB_FREQ sets the rate a stream delivers its samples at (resampled from the file's);
// a tempo stream reads its source faster or slower by BASS_ATTRIB_TEMPO_FREQ / source rate.
using System;
using System.Collections.Generic;
using System.IO;

public static class Bass
{
    [Flags]
    public enum BASSFlag
    {
        BASS_SAMPLE_FLOAT = 1,
        BASS_STREAM_PRESCAN = 2,
        BASS_STREAM_DECODE = 4
    }

    public enum BASSMode
    {
        BASS_POS_BYTES
    }

    public enum BASSAttribute
    {
        BASS_ATTRIB_FREQ,
        BASS_ATTRIB_TEMPO_FREQ
    }

    public enum BASSError
    {
        BASS_OK,
        BASS_ERROR_FILEOPEN,
        BASS_ERROR_HANDLE,
        BASS_ERROR_ILLTYPE,
        BASS_ERROR_FILEFORM,
        BASS_ERROR_ENDED
    }

    public struct ChannelInfo
    {
        public int sampleRate;
        public int channels;
    }

    public delegate void DOWNLOADPROC(IntPtr buffer, int length, IntPtr user);

    private class Stream
    {
        public float[] Data;     // interleaved samples at FileRate (decoding stream only)
        public int Channels;
        public int FileRate;
        public int Freq;         // rate the samples are delivered at
        public double Position;  // in frames of Data
        public Stream Source;    // set on a tempo stream
        public float TempoFreq;  // 0: the source's rate
    }

    private static readonly Dictionary<int, Stream> Streams = new Dictionary<int, Stream>();
    private static int _lastHandle;

    /// <summary>The error of the last call (BASS_OK when it succeeded).</summary>
    public static BASSError BassError { get; private set; }

    private static int Add(Stream s)
    {
        Streams[++_lastHandle] = s;
        BassError = BASSError.BASS_OK;
        return _lastHandle;
    }

    private static Stream Get(int handle)
    {
        Stream s;
        BassError = Streams.TryGetValue(handle, out s) ? BASSError.BASS_OK : BASSError.BASS_ERROR_HANDLE;
        return s;
    }

    // Source frames advanced per delivered frame.
    private static double Step(Stream s)
    {
        if (s.Source == null)
        {
            return (double)s.FileRate / s.Freq;
        }
        var speed = s.TempoFreq > 0 ? s.TempoFreq / s.Source.Freq : 1.0;
        return Step(s.Source) * speed;
    }

    /// <summary>Network streams are not available: no stream is made (callers fall back to a file).</summary>
    public static int BASS_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user)
    {
        BassError = BASSError.BASS_ERROR_FILEOPEN;
        return 0;
    }

    public static int BASS_StreamCreateFile(bool mem, string file, long offset, long length, BASSFlag flags)
    {
        if (!File.Exists(file))
        {
            BassError = BASSError.BASS_ERROR_FILEOPEN;
            return 0;
        }
        var s = new Stream();
        try
        {
            s.Data = AudioFileDecoder.Decode(file, out s.Channels, out s.FileRate);
        }
        catch (IOException)
        {
            BassError = BASSError.BASS_ERROR_FILEOPEN;
            return 0;
        }
        catch (Exception)
        {
            s.Data = null;
        }
        if (s.Data == null || s.Channels <= 0 || s.FileRate <= 0)
        {
            BassError = BASSError.BASS_ERROR_FILEFORM;
            return 0;
        }
        s.Freq = s.FileRate;
        return Add(s);
    }

    public static int BASS_FX_TempoCreate(int channel, BASSFlag flags)
    {
        var source = Get(channel);
        if (source == null)
        {
            return 0;
        }
        if (source.Source != null)
        {
            BassError = BASSError.BASS_ERROR_ILLTYPE;
            return 0;
        }
        return Add(new Stream { Source = source, Channels = source.Channels });
    }

    public static bool BASS_StreamFree(int handle)
    {
        return Get(handle) != null && Streams.Remove(handle);
    }

    /// <summary>Decoding streams need no playing; flush restarts from the beginning.</summary>
    public static bool BASS_ChannelPlay(int handle, bool flush)
    {
        var s = Get(handle);
        if (s != null && flush)
        {
            (s.Source ?? s).Position = 0;
        }
        return s != null;
    }

    public static bool BASS_ChannelStop(int handle)
    {
        return Get(handle) != null;
    }

    public static bool BASS_ChannelGetInfo(int handle, ref ChannelInfo info)
    {
        var s = Get(handle);
        if (s == null)
        {
            return false;
        }
        info.sampleRate = (s.Source ?? s).Freq;
        info.channels = s.Channels;
        return true;
    }

    public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
    {
        var s = Get(handle);
        if (s == null)
        {
            return false;
        }
        if (attrib == BASSAttribute.BASS_ATTRIB_FREQ && s.Source == null)
        {
            s.Freq = value > 0 ? (int)value : s.FileRate;
            return true;
        }
        if (attrib == BASSAttribute.BASS_ATTRIB_TEMPO_FREQ && s.Source != null)
        {
            s.TempoFreq = Math.Max(0, value);
            return true;
        }
        BassError = BASSError.BASS_ERROR_ILLTYPE;
        return false;
    }

    /// <summary>Length in bytes of the float samples the stream delivers.</summary>
    public static long BASS_ChannelGetLength(int handle, BASSMode mode)
    {
        var s = Get(handle);
        if (s == null)
        {
            return -1;
        }
        var data = (s.Source ?? s).Data;
        var frames = (long)Math.Ceiling(data.Length / s.Channels / Step(s));
        return frames * s.Channels * sizeof(float);
    }

    public static double BASS_ChannelBytes2Seconds(int handle, long pos)
    {
        var s = Get(handle);
        if (s == null)
        {
            return -1;
        }
        return (double)pos / (sizeof(float) * s.Channels * (s.Source ?? s).Freq);
    }

    /// <summary>Reads up to length bytes of float samples; the bytes read, or -1 (BASS_ERROR_ENDED at the end).</summary>
    public static int BASS_ChannelGetData(int handle, float[] buffer, int length)
    {
        var s = Get(handle);
        if (s == null)
        {
            return -1;
        }
        var d = s.Source ?? s;
        if (s.Source != null && !Streams.ContainsValue(d))
        {
            BassError = BASSError.BASS_ERROR_HANDLE;
            return -1;
        }
        var chans = d.Channels;
        var total = d.Data.Length / chans;
        var frames = Math.Min(length / sizeof(float), buffer.Length) / chans;
        var step = Step(s);
        var n = 0;
        for (; n < frames && d.Position < total; n++, d.Position += step)
        {
            var i = (int)d.Position;
            var frac = (float)(d.Position - i);
            var next = i + 1 < total ? i + 1 : i;
            for (var c = 0; c < chans; c++)
            {
                var a = d.Data[i * chans + c];
                buffer[n * chans + c] = a + (d.Data[next * chans + c] - a) * frac;
            }
        }
        if (n == 0 && frames > 0)
        {
            BassError = BASSError.BASS_ERROR_ENDED;
            return -1;
        }
        return n * chans * sizeof(float);
    }
}
