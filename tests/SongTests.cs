// Song choice (job 4): embedded songs, the device browser, the recent playlist and media-library songs, kept
// across restarts with their best results and stars; the playlist's and the history's rules.
using System.IO;
using System.Linq;
using Ui;
using Xunit;

public class SongTests
{
    static string[] Paths(SongsBrowser songs)
    {
        // Paths lists the full paths of the recent entries in list order.
        return songs.Recent.Items.Select(r => r.File.FullPath).ToArray();
    }

    [Fact]
    public void SongsAreChosenFromEveryPlaceAndKeptAcrossRestartsWithTheirResults()
    {
        using (var h = new Harness(null, 6))
        {
            var songs = h.Game.Songs;
            var device = songs.Device;
            var folder = Path.Combine(h.Dir, "device");
            Directory.CreateDirectory(Path.Combine(folder, "album"));
            Harness.WriteSong(Path.Combine(folder, "album", "Two.wav"), 1);
            h.Game.GoTo("SongSourceSelection");

            songs.Embedded.Files.SelectItem(0);
            h.Game.SelectEmbeddedSong();
            Assert.Equal("embedded://0", songs.SelectedFile.FullPath);

            device.MoveTo(folder);
            Assert.True(device.CanMoveUp);
            Assert.True(device.Files.GetItem(0).IsDirectory);
            // Selecting a directory entry enters that folder instead of choosing a song.
            device.Files.SelectItem(0); // into the folder
            Assert.Equal(Path.Combine(folder, "album"), device.CurrentPath);
            Assert.Equal("Two.wav", device.Files.GetItem(0).FileName);
            device.MoveUp();
            Assert.Equal(folder, device.CurrentPath);
            var one = Path.Combine(folder, "One.wav");
            Harness.WriteSong(one, 1);
            // One.wav is written after the folder was listed, so the list has to be refreshed
            // before the file can be found.
            device.RefreshFilesList();
            device.Select(SoundProcessor.MakeFile(one));
            Assert.True(device.HasNewFile);
            h.Game.SelectDeviceSong();

            h.Game.SelectExternalSong("ipod-library://Three.mp3", "Three", "Artist");
            // The recent list grows in the order the songs were chosen: embedded, then device,
            // then media library.
            Assert.Equal(new[] { "embedded://0", "file://" + one, "ipod-library://Three.mp3" }, Paths(songs));
            Assert.Equal(2, songs.Recent.SelectedIndex);
            Assert.Equal(16, h.Game.Energy); // two new songs at 2 each
            Assert.True(h.Game.Settings.CustomSongTried);

            // Recent becomes [Three, embedded, One] after the move and [Three, embedded] after
            // Remove(2). The selected embedded song is therefore at index 1 after the restart.
            h.Game.SelectRecentSong(0);
            songs.Recent.MoveItem(2, 0);
            songs.Recent.Remove(2);
            h.Game.GoTo("Menu"); // leaving the song screens saves the list
            // After the restart these give the stars checked below: 0.75 lies in 0.7–0.899, so
            // Normal gets 2 stars; 0.4 gives Hardcore 1 star; Insane has no result and gets 0.
            // BestDifficulty is Hardcore, the hardest level with a result.
            h.Core.Playlist.SetTrackResult("embedded://0", Difficulty.Normal, 0.75f);
            h.Core.Playlist.SetTrackResult("embedded://0", Difficulty.Hardcore, 0.4f);

            h.Restart();
            songs = h.Game.Songs;
            Assert.Equal(new[] { "ipod-library://Three.mp3", "embedded://0" }, Paths(songs));
            Assert.Equal("embedded://0", songs.SelectedFile.FullPath);
            Assert.Equal(1, songs.Recent.SelectedIndex);
            // The device browser's folder is also remembered across the restart.
            Assert.Equal(folder, songs.Device.CurrentPath);
            var three = songs.Recent.GetItem(0).File;
            // The library song keeps its title and artist, and with no results it has 0 stars.
            Assert.Equal(("Three", "Artist", 0), (three.Title, three.Artist, three.NormalStarsCount));
            var beats = songs.SelectedFile;
            Assert.Equal("Beats", beats.Title);
            Assert.Equal((0.75f, 2, 1, 0), (beats.BestNormalResult, beats.NormalStarsCount, beats.HardcoreStarsCount, beats.InsaneStarsCount));
            Assert.Equal(Difficulty.Hardcore, beats.BestDifficulty);
        }
    }

    [Fact]
    public void RecentListKeepsAFileSelectedAndForgetsRemovedSongs()
    {
        using (var h = new Harness(null, 6))
        {
            var songs = h.Game.Songs;
            h.Game.GoTo("FileSongSelection");
            h.Game.SelectExternalSong("ipod-library://A.mp3", "A", "");
            h.Game.SelectExternalSong("ipod-library://B.mp3", "B", "");
            h.Game.SelectExternalSong("ipod-library://A.mp3", "A", ""); // already listed: free
            // Only the two new songs changed the energy; choosing A a second time left it at 16.
            Assert.Equal(16, h.Game.Energy);
            Assert.Equal("ipod-library://A.mp3", songs.SelectedFile.FullPath);

            // A slot that is no song can't be selected: the selection goes back to the last file.
            songs.Recent.Add(new RecentSong(songs, RecentSongType.Add, null));
            h.Game.SelectRecentSong(3);
            Assert.Equal(1, songs.Recent.SelectedIndex);
            Assert.Equal("ipod-library://A.mp3", songs.SelectedFile.FullPath);
            songs.UpdateRecent(string.Empty); // keeps the selected song
            Assert.Equal(1, songs.Recent.SelectedIndex);
            songs.UpdateRecent("ipod-library://Unknown.mp3"); // falls back to the first song
            Assert.Equal(0, songs.Recent.SelectedIndex);

            // The selected song and another removed, then a restart: the list is saved and the first song selected.
            h.Game.SelectRecentSong(2);
            songs.Recent.Remove(2);
            songs.Recent.Remove(1);
            h.Game.GoTo("Menu");
            h.Restart();
            Assert.Equal(new[] { "embedded://0" }, Paths(h.Game.Songs));
            Assert.Equal(0, h.Game.Songs.Recent.SelectedIndex);
            Assert.Equal("embedded://0", h.Game.Songs.SelectedFile.FullPath);
        }
    }

    [Fact]
    public void DeviceBrowserStopsAtTheRootAndFallsBackToIt()
    {
        using (var h = new Harness(o => o.CustomSongsEnabled = false, 0))
        {
            var device = h.Game.Songs.Device;
            // The browser starts at the root "/". There it cannot move up, and MoveUp leaves it
            // unchanged.
            Assert.Equal("/", device.CurrentPath);
            Assert.False(device.CanMoveUp);
            device.MoveUp();
            Assert.Equal("/", device.CurrentPath);

            var folder = Path.Combine(h.Dir, "gone");
            Directory.CreateDirectory(folder);
            Harness.WriteSong(Path.Combine(folder, "Song.wav"), 1);
            device.MoveTo(folder);
            device.Files.SelectItem(0);
            // Selecting a file entry marks it as a new file that has not been chosen yet.
            Assert.True(device.HasNewFile);
            h.Game.SelectDeviceSong(); // custom songs are off in this build
            Assert.Equal("Custom songs are not available.", h.Game.Message);
            Assert.Null(h.Game.Songs.SelectedFile);
            device.MoveUp();
            // Moving up clears the pending new file.
            Assert.False(device.HasNewFile);

            // A folder that does not exist sends the browser back to the root.
            device.MoveTo(Path.Combine(h.Dir, "missing"));
            Assert.Equal("/", device.CurrentPath);
            device.MoveTo(folder);
            Directory.Delete(folder, true);
            h.Restart(); // the last folder is gone
            Assert.Equal("/", h.Game.Songs.Device.CurrentPath);
            // For an absolute directory path, Split('/')[1] is its first folder under the root.
            // The root listing must show that folder as a directory.
            Assert.Contains(h.Game.Songs.Device.Files.Items, f => f.FullPath == "/" + h.Dir.Split('/')[1] && f.IsDirectory);
        }
    }

    [Fact]
    public void PlaylistReturnsThePreviousResultStarsFollowThresholdsAndHistoryKeepsTen()
    {
        using (var h = new Harness(null, 0))
        {
            var playlist = h.Core.Playlist;
            playlist.Add(new PrefsTrack { FullPath = "a", Title = "A" });
            // A second entry with the same path is ignored, and the first title is kept.
            playlist.Add(new PrefsTrack { FullPath = "a", Title = "Again" });
            Assert.Equal(new[] { "A" }, playlist.Tracks.Select(t => t.Title));
            // SetTrackResult returns the previous best: 0 the first time, then 0.5. It returns -1
            // for Beginner and for a path that is not in the list. Normal keeps the higher result,
            // 0.8.
            Assert.Equal(0f, playlist.SetTrackResult("a", Difficulty.Normal, 0.5f));
            Assert.Equal(0.5f, playlist.SetTrackResult("a", Difficulty.Normal, 0.8f));
            Assert.Equal(0f, playlist.SetTrackResult("a", Difficulty.Insane, 0.95f));
            Assert.Equal(-1f, playlist.SetTrackResult("a", Difficulty.Beginner, 1f)); // no best kept for Beginner
            Assert.Equal(-1f, playlist.SetTrackResult("b", Difficulty.Normal, 1f));   // not in the list
            var a = playlist.Tracks.Single();
            Assert.Equal((0.8f, 0f, 0.95f), (a.BestNormalResult, a.BestHardcoreResult, a.BestInsaneResult));

            // Stars follow these bands: below 0.4 gives 0, 0.4–0.699 gives 1, 0.7–0.899 gives 2,
            // and 0.9 or more gives 3; -1 gives 0.
            Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 3, 3 },
                new[] { -1f, 0.399f, 0.4f, 0.699f, 0.7f, 0.899f, 0.9f, 1f }.Select(h.Core.GetStarsCount));

            var history = h.Core.TracksHistory;
            // Twelve pops leave the newest ten, t11 down to t2. Popping t5 again moves it to the
            // front without a duplicate, and removing t11 leaves the nine listed below.
            for (int i = 0; i < 12; i++)
                history.Pop("t" + i);
            history.Pop("t5");
            history.Remove("t11");
            Assert.Equal(new[] { "t5", "t10", "t9", "t8", "t7", "t6", "t4", "t3", "t2" }, history.RecentTracks);
            history.Pop("t1");
            history.Pop("t0");
            // After two more pops the list is capped at 10 entries.
            Assert.Equal(10, history.RecentTracks.Count);
            Assert.Equal("t0", new PrefsTracksHistory(new System.Collections.Generic.List<string> { "x" }).RecentTracks[0]);
        }
    }
}
