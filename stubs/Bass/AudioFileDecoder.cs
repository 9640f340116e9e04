// Part of the BASS stand-in: decodes a whole audio file into interleaved float samples.
// WAV (PCM 8/16/24/32 bit and 32-bit float) is read here; MP3 goes through NLayer, Ogg Vorbis through NVorbis.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

internal static class AudioFileDecoder
{
    /// <summary>The samples, or null when the format is not known.</summary>
    public static float[] Decode(string path, out int channels, out int sampleRate)
    {
        channels = sampleRate = 0;
        var head = new byte[12];
        int read;
        using (var f = File.OpenRead(path))
        {
            read = f.Read(head, 0, head.Length);
        }
        var tag = Encoding.ASCII.GetString(head, 0, Math.Min(4, read));
        if (read >= 12 && tag == "RIFF" && Encoding.ASCII.GetString(head, 8, 4) == "WAVE")
        {
            return DecodeWav(File.ReadAllBytes(path), out channels, out sampleRate);
        }
        if (tag == "OggS")
        {
            using (var vorbis = new VorbisReader(path))
            {
                channels = vorbis.Channels;
                sampleRate = vorbis.SampleRate;
                return ReadAll(vorbis.ReadSamples, channels);
            }
        }
        if (tag.StartsWith("ID3") || (read >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))
        {
            using (var mpeg = new MpegFile(path))
            {
                channels = mpeg.Channels;
                sampleRate = mpeg.SampleRate;
                var data = ReadAll(mpeg.ReadSamples, channels);
                return data.Length > 0 ? data : null;
            }
        }
        return null;
    }

    private static float[] ReadAll(Func<float[], int, int, int> readSamples, int channels)
    {
        var result = new List<float>();
        var buffer = new float[4096 * Math.Max(1, channels)];
        int n;
        while ((n = readSamples(buffer, 0, buffer.Length)) > 0)
        {
            result.AddRange(new ArraySegment<float>(buffer, 0, n));
        }
        return result.ToArray();
    }

    private static float[] DecodeWav(byte[] b, out int channels, out int sampleRate)
    {
        channels = sampleRate = 0;
        int format = 0, bits = 0, pos = 12;
        while (pos + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, pos, 4);
            var size = (int)Math.Min(BitConverter.ToUInt32(b, pos + 4), (uint)(b.Length - pos - 8));
            var body = pos + 8;
            if (id == "fmt " && size >= 16)
            {
                format = BitConverter.ToUInt16(b, body);
                channels = BitConverter.ToUInt16(b, body + 2);
                sampleRate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
                if (format == 0xFFFE && size >= 26)
                {
                    format = BitConverter.ToUInt16(b, body + 24); // the sub-format's leading tag
                }
            }
            else if (id == "data" && channels > 0)
            {
                return WavSamples(b, body, size, format, bits, channels);
            }
            pos = body + size + (size & 1);
        }
        return null;
    }

    private static float[] WavSamples(byte[] b, int start, int size, int format, int bits, int channels)
    {
        var bytes = bits / 8;
        var isFloat = format == 3 && bits == 32;
        if (!isFloat && (format != 1 || bytes < 1 || bytes > 4))
        {
            return null;
        }
        var count = size / bytes / channels * channels;
        var samples = new float[count];
        for (var i = 0; i < count; i++)
        {
            var p = start + i * bytes;
            switch (isFloat ? 0 : bytes)
            {
                case 0: samples[i] = BitConverter.ToSingle(b, p); break;
                case 1: samples[i] = (b[p] - 128) / 128f; break;
                case 2: samples[i] = BitConverter.ToInt16(b, p) / 32768f; break;
                case 3: samples[i] = ((b[p] << 8 | b[p + 1] << 16 | b[p + 2] << 24) >> 8) / 8388608f; break;
                default: samples[i] = BitConverter.ToInt32(b, p) / 2147483648f; break;
            }
        }
        return samples;
    }
}
