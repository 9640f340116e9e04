/*
 * Drives song selection. It builds the Recent list from the playlist and lets a song be picked
 * from embedded tracks, from the device's file system or from an external asset URL. SelectSong
 * adds a song to the playlist when its path is new, then rebuilds Recent with that song selected.
 * Reordering or removing recent items marks the browser Dirty until SavePlaylist writes the recent
 * files back.
 */
using EZData;
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;


namespace Ui {
  public class SongsBrowser : Context {
    private IPlaylist _playlist;
    private IStarsSettings _starsSettings;
    private Settings _settings;
    /// <summary>
    /// Index of the last selected recent item of type File; RecentSelectionChange returns to it
    /// when an item of another kind gets selected.
    /// </summary>
    private int _prevRecentSelection;
    private readonly Collection<RecentSong> _privateRecent = new Collection<RecentSong> (false);
    public readonly VariableContext<File> SelectedFileEzVariableContext = new VariableContext<File>(null);

    public SongsBrowser(Settings settings, string lastDevicePath, IPlaylist playlist, IStarsSettings starsSettings, List<KeyValuePair<string, KeyValuePair<string, string>>> embeddedTracks) {
      _starsSettings = starsSettings;
      _playlist = playlist;
      _settings = settings;

      Recent.OnSelectionChange += RecentSelectionChange;
      Recent.OnItemsReorder += RecentItemsReorder;
      Recent.OnItemRemove += RecentItemRemove;

      // Embedded must exist and hold its files before UpdateRecent runs, because UpdateRecent
      // copies metadata from Embedded.Files.
      Embedded = new Storage (starsSettings) {
        Enabled = true, 
        CanMoveUp = false
      };

      foreach (var embeddedTrack in embeddedTracks) {
        Embedded.Files.Add(new File(embeddedTrack.Key, _starsSettings) {
          Artist = embeddedTrack.Value.Key,
          Title = embeddedTrack.Value.Value,
        });
      }

      UpdateRecent (string.Empty);

      // Root is set before RefreshFilesList, which reads Root.Length. An empty saved path falls
      // back to the root.
      Device = new Storage (starsSettings) {
        Enabled = true,
        CanMoveUp = false,
        Root = "/",
        CurrentPath = string.IsNullOrEmpty(lastDevicePath) ? "/" : lastDevicePath
      };
      Device.RefreshFilesList ();
    }

    public Collection<RecentSong> Recent {
      get {
        return _privateRecent;
      }
    }

    public File SelectedFile {
      get {
      return SelectedFileEzVariableContext.Value;
      }
      set {
      SelectedFileEzVariableContext.Value = value;
      }
    }

    public bool Dirty { get; private set; }

    public void SavePlaylist() {
      Dirty = false;
      // Recent items with no File are skipped, and the rest are written in Recent's current order.
      _playlist.Set(Recent.Items.Where(i => i.File != null).Select<RecentSong, ITrack>(i => i.File));
    }

    void RecentItemsReorder(int from, int to) {
      Dirty = true;
    }

    void RecentItemRemove(int position) {
      Dirty = true;
    }

    public void SelectRecentFile() {
      // With nothing selected, the empty path lets UpdateRecent keep whichever item is selected,
      // or pick the first.
      SelectedFile = Recent.SelectedItem == null ? null : Recent.SelectedItem.File;
      UpdateRecent (SelectedFile == null ? string.Empty : SelectedFile.FullPath);
    }

    void SelectSong(File newFile) {
      if (newFile == null) {
        return;
      }

      SelectedFile = newFile;

      // Paths are compared by FullPath, so the same song reached from two sources is added to the
      // playlist only once.
      if (_playlist.Tracks.All(t => t.FullPath != SelectedFile.FullPath)) {
        _playlist.Add(SelectedFile);
      }

      UpdateRecent (SelectedFile.FullPath);
    }

    public void SelectEmbeddedSong() {
      SelectSong (Embedded.NewFile);
    }

    public void SelectDeviceSong() {
      SelectSong (Device.NewFile);
    }

    public void SelectExternalSong(string assetURL, string title, string artist) {
      _settings.CustomSongTried = true;

      var newFile = new File (assetURL, _starsSettings) {
        Artist = artist,
        Title = title
      };
      SelectSong (newFile);
    }

    public void UpdateRecent (string fileToSelect) {
      string selectedFileFullPath = fileToSelect;
      if (Recent.SelectedItem != null && string.IsNullOrEmpty(selectedFileFullPath)) {
        selectedFileFullPath = Recent.SelectedItem.File.FullPath;
      }

      Recent.Clear ();
      foreach (var track in _playlist.Tracks) {
        var recentFile = new RecentSong (this, RecentSongType.File, new File (track, _starsSettings));
        // global::SoundProcessor is the class outside this namespace, not Ui.SoundProcessor. For
        // embedded tracks, metadata is copied from the Embedded entry that has the same full path.
        if (global::SoundProcessor.IsEmbedded (track.FullPath)) {
          var embeddedFile = Embedded.Files.Items.Where (lf => lf.FullPath == track.FullPath).FirstOrDefault ();
          if (embeddedFile != null) {
            recentFile.File.CopyMetaDataFrom (embeddedFile);
          }
        }

        Recent.Add (recentFile);
        // When several tracks share the path, each match selects again, so the last match wins.
        if (recentFile.File.FullPath == selectedFileFullPath) {
          Recent.SelectItem (Recent.Count - 1);
        }
      }

      // Example: no path matched and Recent holds 4 items, so item 0 is selected. An empty
      // playlist leaves nothing selected.
      if (Recent.SelectedItem == null && Recent.Count > 0) {
        Recent.SelectItem (0);
      }
    }

    public Storage Embedded { get; private set; }

    public Storage Device { get; private set; }

    void RecentSelectionChange() {
      if (Recent.SelectedItem == null) {
        return;
      }

      // Example: selecting a File item at index 2 stores 2; selecting an item of another kind at
      // index 5 then moves the selection back to 2.
      if (Recent.SelectedItem.Type == RecentSongType.File) {
        _prevRecentSelection = Recent.SelectedIndex;
      } else if (Recent.SelectedItem.Type != RecentSongType.File && Recent.SelectedIndex != _prevRecentSelection) {
        Recent.SelectItem (_prevRecentSelection);
      }
    }
  }
}
