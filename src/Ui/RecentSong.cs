/*
 * One row of the recent-songs list: a kind marker, kept bindable, and the File it refers to.
 */
using System;
using EZData;

namespace Ui {
  public class RecentSong : Context {
    private readonly Property<int> _privateTypeProperty = new Property<int> ();
    public RecentSong(SongsBrowser container, RecentSongType type, File file) {
      Type = type;
      File = file;
    }

    public Property<int> TypeProperty {
      get {
        return _privateTypeProperty;
      }
    }

    /// <summary>
    /// The property stores an int, so the enum is cast on every read and write.
    /// </summary>
    public RecentSongType Type {
      get {
        return (RecentSongType) TypeProperty.GetValue ();
      }
      set {
        TypeProperty.SetValue ((int)value);
      }
    }

    public File File {
      get;
      set;
    }
  }
}
