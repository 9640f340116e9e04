// Track generation (job 5), the sound snapshot (job 6) and music streamed through BASS (job 18): songs from every
// source analysed, their errors and length limits, and the analysis cache read back on the next run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ui;
using UnityEngine;
using Xunit;

public class SoundTests
{
    // An MPEG-1 Layer I mono stream (48 kHz, 192 kbps, 125 frames a second): a 100 Hz kick every half second
    // in subband 0 over a soft hum in subband 2, each sample quantized to 4 bits.
    static void WriteMp3(string path, int seconds)
    {
        using (var f = System.IO.File.Create(path))
        {
            for (int frame = 0; frame < seconds * 125; frame++)
            {
                var bits = new List<int>();
                Action<int, int> put = (v, n) => { for (int i = n - 1; i >= 0; i--) bits.Add((v >> i) & 1); };
                bool kick = frame % 62 < 8;
                for (int sb = 0; sb < 32; sb++)
                    put(sb == 2 || (sb == 0 && kick) ? 3 : 0, 4);
                if (kick)
                    put(6, 6);
                put(18, 6);
                for (int s = 0; s < 12; s++)
                {
                    int n = frame * 12 + s;
                    if (kick)
                        put(7 + (int)Math.Round(7 * Math.Sin(n * 2 * Math.PI / 15)), 4);
                    put(7 + (int)Math.Round(7 * Math.Sin(n * 0.6 * Math.PI)), 4);
                }
                var data = new byte[192];
                data[0] = 0xFF; data[1] = 0xFF; data[2] = 0x64; data[3] = 0xC0;
                for (int i = 0; i < bits.Count; i++)
                    data[4 + i / 8] |= (byte)(bits[i] << (7 - i % 8));
                f.Write(data, 0, data.Length);
            }
        }
    }

    // Chooses the song by its URL, generates its track and waits until generation ends.
    static void Generate(Harness h, string url)
    {
        h.Game.SelectExternalSong(url, Path.GetFileName(url), "Tester");
        h.Game.GenerateTrack();
        Assert.True(h.WaitFor(() => h.Game.GameState != GameState.TrackGeneration, 60), "generation of " + url);
    }

    static bool Near(IList<float> a, IList<float> b, float tolerance)
    {
        return a.Count == b.Count && a.Zip(b, (x, y) => Math.Abs(x - y) <= tolerance).All(x => x);
    }

    [Fact]
    public void EmbeddedSongIsAnalysedIntoBandsBeatsShiftsAndIntensity()
    {
        using (var h = new Harness(o => o.MinSongLength = 5, 0))
        {
            // 12 s of the beat at a tenth of its loudness, then 12 s at full loudness.
            var path = Path.Combine(h.Options.SongsPath, "Tester - Shift.wav");
            Harness.WriteSong(path, 24);
            var bytes = System.IO.File.ReadAllBytes(path);
            for (int i = 44; i < 44 + 22050 * 2 * 12; i += 2)
                BitConverter.GetBytes((short)(BitConverter.ToInt16(bytes, i) / 10)).CopyTo(bytes, i);
            System.IO.File.WriteAllBytes(path, bytes);
            h.Restart();

            var ui = h.Game.SoundProcessor;
            var progress = new List<float>();
            h.Game.Songs.Embedded.Files.SelectItem(0);
            h.Game.SelectEmbeddedSong();
            h.Game.GenerateTrack();
            Assert.Equal(GameState.TrackGeneration, h.Game.GameState);
            while (h.Game.GameState == GameState.TrackGeneration && progress.Count < 600)
            {
                EngineHost.Frame(1f / 60f);
                progress.Add(ui.Progress);
            }
            Assert.Equal(GameState.DifficultySelection, h.Game.GameState);
            Assert.True(progress.Zip(progress.Skip(1), (a, b) => a <= b || b == 0).All(x => x) && progress.Max() > 0.9f);
            Assert.InRange(ui.ProcessingTime, 2.5f, 4f); // 24 s read at 8 times the speed
            Assert.Equal(24f, ui.TrackLength, 2);

            var sp = h.Core.SoundProcessor;
            Assert.Equal(64, sp.Bands.Count);
            Assert.All(new[] { sp.Gain, sp.Power, sp.Density, sp.Isolation }, c => Assert.InRange(c.Length, 23f, 25f));
            Assert.True(sp.Power.GetMacroValue(18) > 5 * sp.Power.GetMacroValue(6));
            Assert.True(sp.Density.GetMacroValue(18) > 5 * sp.Density.GetMacroValue(6));
            Assert.True(sp.GlobalIntensity.GetValue(18, 0) > 0.5f && sp.GlobalIntensity.GetValue(6, 0) < 0.1f);
            // The loud kicks every half second are the beats; the loudness step at 12 s the one shift.
            var loud = sp.Beats.Where(b => b > 12.1f && b < 23.9f).ToList();
            Assert.InRange(loud.Count, 21, 24);
            Assert.All(loud.Zip(loud.Skip(1), (a, b) => b - a), d => Assert.InRange(d, 0.4f, 0.6f));
            Assert.Equal(sp.Beats.Count, sp.BeatPowers.Count);
            Assert.Equal(60 * sp.Beats.Count / 24, ui.Bpm);
            Assert.Equal(new[] { 12f }, sp.UpShifts);
            Assert.Empty(sp.DownShifts);
            Assert.True(System.IO.File.Exists(sp.GetLocalCacheFileName(sp.FullPath)));
        }
    }

    [Fact]
    public void SoundSnapshotShowsBandPowersAndIsolatedBandsAtATime()
    {
        using (var h = new Harness(o => o.MinSongLength = 1, 6))
        {
            h.GenerateEmbeddedTrack();
            var bands = h.Game.SoundProcessor.SoundSnapshot.Bands;
            h.Game.ShowSoundSnapshot(3f);
            Assert.Equal(64, bands.Count);
            // The hum (351 Hz read 8 times faster: 2.8 kHz) is the strongest band; nothing sounds far above it.
            var powers = bands.Items.Select(b => b.Power).ToList();
            Assert.Equal(8, powers.IndexOf(powers.Max()));
            Assert.True(powers[8] > 0.5f && powers[40] < 0.01f);
            Assert.DoesNotContain(bands.Items, b => b.Color == Color.green);

            // A lone peak in band 20 around 4 s is an isolated band there, and only there.
            var sp = h.Core.SoundProcessor;
            for (int i = 0; i < 64; i++)
                for (int f = 120; f <= 146; f++)
                    sp.Bands[i].SetValue(f, i == 20 ? 1f : 0f);
            h.Game.ShowSoundSnapshot(4f);
            Assert.Equal(new[] { 20 }, Enumerable.Range(0, 64).Where(i => bands.GetItem(i).Color == Color.green));
            Assert.True(bands.GetItem(20).Power > 0.9f && bands.GetItem(8).Power < 0.01f);
            h.Game.ShowSoundSnapshot(3f);
            Assert.DoesNotContain(bands.Items, b => b.Color == Color.green);
        }
    }

    [Fact]
    public void SongsFromTheDeviceBassAndTheMediaLibraryAreAnalysedAlike()
    {
        using (var h = new Harness(o => o.MinSongLength = 1, 0))
        {
            var wav = Path.Combine(h.Dir, "beat.wav");
            var mp3 = Path.Combine(h.Dir, "beat.mp3");
            Harness.WriteSong(wav, 6);
            WriteMp3(mp3, 6);
            Harness.WriteSong(Path.Combine(h.Options.LibraryPath, "beat.wav"), 6);
            var sp = h.Core.SoundProcessor;
            foreach (var url in new[] { SoundProcessor.MakeFile(wav), SoundProcessor.MakeFile(mp3), "ipod-library://beat.wav" })
            {
                Generate(h, url);
                Assert.Equal(GameState.DifficultySelection, h.Game.GameState);
                Assert.Equal(6f, h.Game.SoundProcessor.TrackLength, 1);
                Assert.InRange(h.Game.SoundProcessor.Bpm, 120, 140); // 12 kicks and both ends in 6 s
                Assert.Equal(url, sp.FullPath);
                if (url.EndsWith(".mp3")) // the music will stream the MP3 through BASS
                    Assert.Equal(mp3, sp.GetComponent<BassStreamingAudioSource>().Url);
            }
            var data = h.Options.DataPath;
            Assert.Single(Directory.GetFiles(data, "*_bass.wav"));   // the MP3 decoded by BASS
            Assert.Single(Directory.GetFiles(data, "*_export.wav")); // the library item exported

            // Asked for 8 bits, BASS decodes to unsigned samples around 128.
            var eight = Path.Combine(h.Dir, "eight.wav");
            var decoder = new BassAudioDecoder(wav, eight, 4096, 8);
            while (!decoder.IsFinished)
                decoder.Update();
            var source = System.IO.File.ReadAllBytes(wav);
            var decoded = System.IO.File.ReadAllBytes(eight);
            Assert.Equal(44 + (source.Length - 44) / 2, decoded.Length);
            for (int i = 0; i < 22050; i += 7)
                Assert.InRange(BitConverter.ToInt16(source, 44 + 2 * i) / 32768f * 127 - (decoded[44 + i] - 128), -1f, 1f);
        }
    }

    [Fact]
    public void ErrorsAndLengthLimitsReturnToTheSongScreenWithTheirMessage()
    {
        using (var h = new Harness(null, 6))
        {
            var bad = Path.Combine(h.Dir, "bad.wav");
            System.IO.File.WriteAllText(bad, "not a sound");
            System.IO.File.Copy(bad, Path.Combine(h.Dir, "bad.ogg"));
            // A missing file, a WAV that is none, a non-WAV file BASS can't decode, a failed media-library export,
            // and a song shorter than MinSongLength (each error must not stick to the next song).
            var cases = new[]
            {
                (SoundProcessor.MakeFile(Path.Combine(h.Dir, "missing.wav")), "FileLoadError"),
                (SoundProcessor.MakeFile(bad), "UnsupportedFormat"),
                (SoundProcessor.MakeFile(Path.Combine(h.Dir, "bad.ogg")), "TrackExportError"),
                ("ipod-library://missing.wav", "TrackExportError"),
                ("embedded://0", "The song must last from 30 to 1000 seconds, this one lasts 6."),
            };
            foreach (var (url, message) in cases)
            {
                Generate(h, url);
                Assert.Equal(GameState.SongSourceSelection, h.Game.GameState);
                Assert.Equal(message, h.Game.Message);
                Assert.False(h.Game.SoundProcessor.OperationInProgress);
            }
            // A decode cancelled one frame before its end leaves nothing behind for the next song.
            var mp3 = Path.Combine(h.Dir, "long.mp3");
            WriteMp3(mp3, 12);
            h.Game.SelectExternalSong(SoundProcessor.MakeFile(mp3), "Long", "Tester");
            h.Game.GenerateTrack();
            h.Wait(3f / 60f);
            h.Game.CancelGeneration();
            Generate(h, "embedded://0");
            Assert.Equal(cases[4].Item2, h.Game.Message);
            h.Core.SoundProcessor.EmbeddedClips[0] = null;
            Generate(h, "embedded://0");
            Assert.Equal("EmbeddedClipNotFound", h.Game.Message);
        }
    }

    [Fact]
    public void AnalysisIsCachedAndReadBackOnTheNextRunWithBeatsPast655s()
    {
        using (var h = new Harness(o => o.MaxSongLength = 600, 0))
        {
            Harness.WriteSong(Path.Combine(h.Options.SongsPath, "Tester - Long.wav"), 700, 2000);
            h.Restart();
            h.Game.Songs.Embedded.Files.SelectItem(0);
            h.Game.SelectEmbeddedSong();
            h.Game.GenerateTrack();
            for (int i = 0; i < 1000 && h.Game.GameState == GameState.TrackGeneration; i++)
                EngineHost.Frame(0.1f); // 87.5 s of listening at 10 frames a second
            Assert.Equal("The song must last from 30 to 600 seconds, this one lasts 700.", h.Game.Message);
            var sp = h.Core.SoundProcessor;
            var beats = sp.Beats.ToList();
            var powers = sp.BeatPowers.Select(p => Math.Min(p, 1f)).ToList(); // kept in a byte: 0 to 1
            var shifts = sp.UpShifts.Concat(sp.DownShifts).ToList();
            var intensity = Enumerable.Range(0, 700).Select(t => sp.GlobalIntensity.GetValue(t, 0)).ToList();
            var bpm = h.Game.SoundProcessor.Bpm;
            Assert.True(beats.Count(b => b > 655.36f) > 50);

            h.Options.MaxSongLength = 1000;
            h.Restart();
            h.Game.Songs.Embedded.Files.SelectItem(0);
            h.Game.SelectEmbeddedSong();
            h.Game.GenerateTrack();
            h.Wait(2f / 60f); // read from the cache: no 90 s of listening
            Assert.Equal(GameState.DifficultySelection, h.Game.GameState);
            sp = h.Core.SoundProcessor;
            Assert.True(Near(beats, sp.Beats, 0.0101f));
            Assert.True(Near(powers, sp.BeatPowers, 1.01f / 255));
            Assert.Equal(shifts, sp.UpShifts.Concat(sp.DownShifts));
            Assert.True(Near(intensity, Enumerable.Range(0, 700).Select(t => sp.GlobalIntensity.GetValue(t, 0)).ToList(), 0.03f)); // smoothed
            Assert.Equal(bpm, h.Game.SoundProcessor.Bpm);
        }

        // A characteristic under a second long is written and read back whole.
        var ramp = new SpectralCharacteristic(0.1f);
        for (int i = 0; i < 5; i++)
            ramp.Add(i / 4f);
        var stream = new MemoryStream();
        ramp.Write(new BinaryWriter(stream), 25, false, false);
        stream.Position = 0;
        var read = new SpectralCharacteristic(0.1f);
        read.Read(new BinaryReader(stream), 1);
        Assert.Equal(5, read.Count);
        Assert.True(read.GetValue(0f, 0) < 0.3f && read.GetValue(0.4f, 0) > 0.7f); // smoothed at its ends
    }

    [Fact]
    public void MusicStreamsThroughBassFollowingThePitchAndStopsOrLoopsAtTheEnd()
    {
        using (var h = new Harness(null, 0))
        {
            var mp3 = Path.Combine(h.Dir, "music.mp3");
            WriteMp3(mp3, 2);
            var music = h.Core.Track.MusicSource;
            var bass = music.GetComponent<BassStreamingAudioSource>();
            var spectrum = new float[64];
            music.pitch = 2;
            bass.Url = mp3;
            music.Play();
            h.Wait(0.5f);
            music.GetSpectrumData(spectrum, 0, FFTWindow.Rectangular);
            Assert.True(music.isPlaying && spectrum.Sum() > 0.05f);
            Assert.Equal(0.5f, bass.time, 1);
            music.Pause(); // a paused stream goes on where it was
            h.Wait(0.5f);
            music.Play();
            h.Wait(0.1f);
            Assert.Equal(0.6f, bass.time, 1);
            h.Wait(0.5f); // 2 s of music at twice the speed
            Assert.False(music.isPlaying);

            music.pitch = 1;
            music.loop = true;
            music.Play();
            h.Wait(1.5f);
            Assert.True(music.isPlaying && bass.time > 1.4f);
            h.Wait(1f);
            Assert.True(music.isPlaying && bass.time < 1f);
        }
    }
}
