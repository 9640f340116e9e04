// Stands in for the Unity engine's audio: AudioClip, AudioSource (clock, filter callbacks, spectrum), AudioSettings, and WWW for file:// URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 44100;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            // Fixed values in this stub; Unity reports the buffer length and count the audio
            // system is configured with.
            bufferLength = 1024;
            numBuffers = 4;
        }
    }

    public class AudioClip : Object
    {
        internal float[] Data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        /// <summary>
        /// Always true here, unlike Unity, where a streamed clip reads false until its data is
        /// ready.
        /// </summary>
        public bool isReadyToPlay => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };

        // The sample of a channel at a time in seconds (linear interpolation), 0 outside the clip.
        internal float Sample(double t, int channel)
        {
            var pos = t * frequency;
            var i = (long)Math.Floor(pos);
            if (i < 0 || i >= samples || channels == 0) return 0;
            channel = Math.Min(channel, channels - 1);
            var a = Data[i * channels + channel];
            var b = i + 1 < samples ? Data[(i + 1) * channels + channel] : 0;
            return a + (b - a) * (float)(pos - i);
        }
    }

    public class AudioSource : Behaviour
    {
        const int Channels = 2, HistoryFrames = 16384;
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        [NonSerialized] bool _playing, _paused;
        [NonSerialized] double _time, _pendingFrames;
        [NonSerialized] readonly List<(AudioClip clip, float volume, double time)> _oneShots = new List<(AudioClip, float, double)>();
        [NonSerialized] readonly float[] _history = new float[HistoryFrames * Channels];
        [NonSerialized] int _historyPos;

        public bool isPlaying => (_playing && !_paused) || _oneShots.Count > 0;
        public float time
        {
            get => (float)_time;
            set => _time = Math.Max(0, value);
        }
        public void Play()
        {
            if (_playing && !_paused) _time = 0;
            _playing = true;
            _paused = false;
        }

        public void Stop()
        {
            _playing = _paused = false;
            _time = 0;
            _oneShots.Clear();
        }

        public void Pause() { if (_playing) _paused = true; }

        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c != null) _oneShots.Add((c, volumeScale, 0));
        }

        internal override void OnEngineEnable() { if (playOnAwake && clip != null) Play(); }
        internal override void OnEngineDisable() => Stop();

        internal static void AdvanceAll(float dt)
        {
            foreach (var s in GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<AudioSource>()).ToArray())
                if (s.isActiveAndEnabled && s.isPlaying) s.Advance(dt);
        }

        void Advance(float dt)
        {
            int rate = AudioSettings.outputSampleRate;
            _pendingFrames += dt * rate;
            int frames = (int)_pendingFrames;
            _pendingFrames -= frames;
            bool main = _playing && !_paused;
            double step = (double)pitch / rate;
            if (main && clip != null && !loop && clip.length > 0)
                frames = (int)Math.Min(frames, Math.Max(0, Math.Ceiling((clip.length - _time) / step)));
            var data = new float[frames * Channels];
            for (int k = 0; k < frames && main && clip != null; k++)
                for (int ch = 0; ch < Channels; ch++)
                {
                    var t = _time + k * step;
                    if (loop && clip.length > 0) t %= clip.length;
                    data[k * Channels + ch] = clip.Sample(t, ch);
                }
            for (int n = 0; n < _oneShots.Count; n++)
            {
                var (c, v, start) = _oneShots[n];
                for (int k = 0; k < frames; k++)
                    for (int ch = 0; ch < Channels; ch++)
                        data[k * Channels + ch] += v * c.Sample(start + k * step, ch);
                _oneShots[n] = (c, v, start + dt * pitch);
            }
            _oneShots.RemoveAll(o => o.time >= o.clip.length);

            // The buffer holds the frames one tick covers, e.g. 735 frames for a 1/60 s tick at
            // 44100, so its length varies, whereas Unity passes blocks of the DSP buffer size from
            // the audio thread.
            foreach (var b in GetComponents<MonoBehaviour>())
                if (b.isActiveAndEnabled && b.Has("OnAudioFilterRead", 2)) b.Send("OnAudioFilterRead", data, Channels);

            for (int i = 0; i < data.Length; i++)
            {
                _history[_historyPos] = data[i];
                _historyPos = (_historyPos + 1) % _history.Length;
            }

            if (!main) return;
            _time += dt * pitch;
            if (clip != null && clip.length > 0 && _time >= clip.length)
            {
                if (loop) _time %= clip.length;
                else { _playing = false; _time = 0; }
            }
        }

        // The magnitude spectrum of the last 2 * samples.Length output frames of a channel under the window (rectangular or Blackman-Harris).
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            // Unity rejects arrays whose length is not a power of two from 64 to 8192; no length
            // is checked here.
            int n = samples.Length * 2;
            var re = new double[n];
            var im = new double[n];
            double windowSum = 0;
            for (int i = 0; i < n; i++)
            {
                int frame = ((_historyPos / Channels - n + i) % HistoryFrames + HistoryFrames) % HistoryFrames;
                double x = 2 * Math.PI * i / (n - 1);
                // Every window but BlackmanHarris is rectangular here, whereas Unity applies
                // Triangle, Hamming, Hanning and Blackman as named.
                var w = window == FFTWindow.BlackmanHarris ? 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x) : 1;
                windowSum += w;
                re[i] = _history[frame * Channels + Math.Min(channel, Channels - 1)] * w;
            }
            Fft(re, im);
            for (int k = 0; k < samples.Length; k++)
                samples[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * 2 / windowSum);
        }

        // In-place radix-2 FFT; n is a power of two.
        static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double a = -2 * Math.PI / len, wr = Math.Cos(a), wi = Math.Sin(a);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int p = i + k, q = p + len / 2;
                        double tr = re[q] * cr - im[q] * ci, ti = re[q] * ci + im[q] * cr;
                        re[q] = re[p] - tr; im[q] = im[p] - ti;
                        re[p] += tr; im[p] += ti;
                        (cr, ci) = (cr * wr - ci * wi, cr * wi + ci * wr);
                    }
                }
            }
        }
    }

    // Loads file:// URLs at once; other schemes give an error (no network).
    public class WWW : IDisposable
    {
        const string Scheme = "file://";
        public string url { get; }
        public byte[] bytes { get; private set; }
        public string error { get; private set; }
        /// <summary>
        /// Always true, as the constructor reads the file synchronously; Unity's WWW completes over
        /// later frames.
        /// </summary>
        public bool isDone => true;
        public float progress => 1f;

        public WWW(string url)
        {
            this.url = url;
            if (url == null || !url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) { error = "Unsupported URL: " + url; return; }
            var path = url.Substring(Scheme.Length);
            if (!File.Exists(path) && File.Exists(Uri.UnescapeDataString(path))) path = Uri.UnescapeDataString(path);
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { error = "Couldn't open file " + path + ": " + e.Message; }
        }

        public AudioClip GetAudioClip(bool threeD, bool stream)
        {
            // Only WAV decodes; other data, or null bytes after a failed load, gives a 0-sample
            // clip, whereas Unity also decodes formats such as Ogg Vorbis.
            var clip = Wav.Decode(bytes) ?? AudioClip.Create("", 0, 0, 0, false);
            clip.name = Path.GetFileNameWithoutExtension(url ?? "");
            return clip;
        }

        public void Dispose() { bytes = null; }
    }

    static class Wav
    {
        // PCM 8/16/24/32-bit and 32/64-bit float RIFF WAVE; null for anything else. Also used by the BASS stand-in.
        internal static AudioClip Decode(byte[] b)
        {
            if (b == null || b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                var id = Tag(b, p);
                int body = p + 8, size = (int)Math.Min(BitConverter.ToUInt32(b, p + 4), (uint)(b.Length - body));
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    int bytesPer = bits / 8;
                    bool pcm = format == 1 && bytesPer >= 1 && bytesPer <= 4, flt = format == 3 && (bits == 32 || bits == 64);
                    if (channels == 0 || rate == 0 || !(pcm || flt)) return null;
                    int frames = size / (bytesPer * channels);
                    var clip = AudioClip.Create("", frames, channels, rate, false);
                    for (int i = 0; i < frames * channels; i++)
                        clip.Data[i] = Read(b, body + i * bytesPer, bytesPer, flt);
                    return clip;
                }
                p = body + size + (size & 1);
            }
            return null;
        }

        static float Read(byte[] b, int o, int n, bool flt)
        {
            if (flt) return n == 4 ? BitConverter.ToSingle(b, o) : (float)BitConverter.ToDouble(b, o);
            switch (n)
            {
                case 1: return (b[o] - 128) / 128f;
                case 2: return BitConverter.ToInt16(b, o) / 32768f;
                case 3: return ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f;
                default: return BitConverter.ToInt32(b, o) / 2147483648f;
            }
        }

        static string Tag(byte[] b, int o) => System.Text.Encoding.ASCII.GetString(b, o, 4);
    }
}
