// Test harness: a scene from the host example in a temporary data folder, frames at 60 a second, and songs
// written at run time (WAV files with a clear beat).
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Harness : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
    public SceneOptions Options;
    public Scene Scene;

    public Harness(Action<SceneOptions> configure = null, int songSeconds = 40)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "songs"));
        Directory.CreateDirectory(Path.Combine(Dir, "library"));
        if (songSeconds > 0)
            WriteSong(Path.Combine(Dir, "songs", "Tester - Beats.wav"), songSeconds);
        Options = new SceneOptions
        {
            DataPath = Path.Combine(Dir, "data"),
            SongsPath = Path.Combine(Dir, "songs"),
            LibraryPath = Path.Combine(Dir, "library"),
        };
        configure?.Invoke(Options);
        Restart();
    }

    public Core Core { get { return Scene.Core; } }
    public Ui.Game Game { get { return Scene.Core.ViewModel; } }

    // Builds the scene again on the same data folder, as a new run of the game.
    public void Restart()
    {
        Scene = Scene.Build(Options);
        EngineHost.Frame(1f / 60f);
    }

    public void Wait(float seconds)
    {
        for (var i = 0; i < (int)Math.Round(seconds * 60); i++)
            EngineHost.Frame(1f / 60f);
    }

    // Waits until the condition holds, at most the given simulated seconds.
    public bool WaitFor(Func<bool> condition, float seconds)
    {
        for (var i = 0; i < seconds * 60 && !condition(); i++)
            EngineHost.Frame(1f / 60f);
        return condition();
    }

    // A mono 16-bit WAV: a decaying kick every half second (120 BPM) over a soft hum.
    public static void WriteSong(string path, int seconds, int rate = 22050)
    {
        using (var w = new BinaryWriter(File.Create(path)))
        {
            int n = rate * seconds;
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(n * 2);
            for (int i = 0; i < n; i++)
            {
                int k = i % (rate / 2);
                double v = 0.7 * Math.Sin(k * 0.02 * 44100 / rate) * Math.Exp(-k / (rate / 10.0)) + 0.1 * Math.Sin(i * 0.05 * 44100 / rate);
                w.Write((short)(v * short.MaxValue));
            }
        }
    }

    // Chooses the embedded song, generates its track and waits for the difficulty screen.
    public void GenerateEmbeddedTrack()
    {
        Game.Songs.Embedded.Files.SelectItem(0);
        Game.SelectEmbeddedSong();
        Game.GenerateTrack();
        Assert.True(WaitFor(() => Game.SoundProcessor.DataIsReady, 30), "track generation");
        Wait(0.1f);
    }

    public void Dispose()
    {
        EngineHost.Reset(Path.Combine(Dir, "data"));
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
