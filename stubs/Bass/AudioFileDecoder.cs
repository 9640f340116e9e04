// Part of the BASS stand-in: decodes a whole audio file into interleaved float samples.
// WAV goes through the engine stand-in's reader (UnityEngine.Wav), MP3 through NLayer, Ogg Vorbis through NVorbis.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

/// <summary>
/// Picks a decoder by the file's first bytes: RIFF to the WAV reader, OggS to NVorbis, ID3 or an
/// MPEG frame sync to NLayer, the last two read through ReadAll in 4096-frame chunks; other files
/// give null.
/// </summary>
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
        if (tag == "RIFF")
        {
            var clip = UnityEngine.Wav.Decode(File.ReadAllBytes(path));
            if (clip == null)
            {
                return null;
            }
            channels = clip.channels;
            sampleRate = clip.frequency;
            return clip.Data;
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
}
