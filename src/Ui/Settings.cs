/*
 * Holds user settings and first-use flags as bindable properties, so UI can bind to each one
 * directly. Every value lives in its own EZData Property, and each public accessor only reads or
 * writes that property; this class does no persistence and no range checks. The control scheme is
 * stored as an int and exposed as the ControlType enum. The two switch methods are how the UI
 * changes it.
 */
using UnityEngine;
using EZData;


namespace Ui {
  public class Settings : Context {

    /// <summary>
    /// Flags that record whether the player has tried something. CustomSongTried is set to true by
    /// SongsBrowser.SelectExternalSong.
    /// </summary>
    private readonly Property<bool> _privateTrackTriedProperty = new Property<bool> ();
    private readonly Property<bool> _privateCustomSongTriedProperty = new Property<bool> ();
    private readonly Property<bool> _privateControlsSelectedProperty = new Property<bool> ();
    /// <summary>
    /// Backing int for ControlType. The enum is cast in both directions, so the stored numbers
    /// follow the enum's numeric values.
    /// </summary>
    private readonly Property<int> _privateControlTypeProperty = new Property<int> ();
    /// <summary>
    /// Whether tilt control is available is kept apart from the chosen ControlType;
    /// SwitchToTiltControl does not check it.
    /// </summary>
    private readonly Property<bool> _privateHasTiltControlProperty = new Property<bool> ();
    /// <summary>
    /// These floats are stored exactly as given; this class applies no clamping.
    /// </summary>
    private readonly Property<float> _privateSensitivityProperty = new Property<float> ();
    private readonly Property<float> _privateSoundVolumeProperty = new Property<float> ();
    private readonly Property<float> _privateMusicVolumeProperty = new Property<float> ();
    /// <summary>
    /// Remembered paths and names, stored as strings. SongsBrowser does not read LastDevicePath
    /// here; it receives the device path as a separate constructor argument.
    /// </summary>
    private readonly Property<string> _privateLastDevicePathProperty = new Property<string> ();
    private readonly Property<string> _privateLastSelectedFileProperty = new Property<string> ();
    private readonly Property<string> _privateLastSelectedShipProperty = new Property<string> ();
    private readonly Property<string> _privateLastSelectedCharacterProperty = new Property<string> ();
    public Settings() { }

    public Property<bool> TrackTriedProperty {
      get {
        return _privateTrackTriedProperty;
      }
    }

    public bool TrackTried {
      get {
        return TrackTriedProperty.GetValue ();
      }
      set {
        TrackTriedProperty.SetValue (value);
      }
    }

    public Property<bool> CustomSongTriedProperty {
      get {
        return _privateCustomSongTriedProperty;
      }
    }

    public bool CustomSongTried {
      get {
        return CustomSongTriedProperty.GetValue ();
      }
      set {
        CustomSongTriedProperty.SetValue (value);
      }
    }

    public Property<bool> ControlsSelectedProperty {
      get {
        return _privateControlsSelectedProperty;
      }
    }

    public bool ControlsSelected {
      get {
        return ControlsSelectedProperty.GetValue ();
      }
      set {
        ControlsSelectedProperty.SetValue (value);
      }
    }

    /// <summary>
    /// Exposes the raw int so bindings can attach to it; use ControlType for typed access.
    /// </summary>
    public Property<int> ControlTypeProperty {
      get {
        return _privateControlTypeProperty;
      }
    }

    /// <summary>
    /// The cast accepts any stored int without error, including one that matches no named enum
    /// member.
    /// </summary>
    public ControlType ControlType {
      get {
        return (ControlType) ControlTypeProperty.GetValue ();
      }
      set {
        ControlTypeProperty.SetValue ((int)value);
      }
    }

    public Property<bool> HasTiltControlProperty {
      get {
        return _privateHasTiltControlProperty;
      }
    }

    public bool HasTiltControl {
      get {
        return HasTiltControlProperty.GetValue ();
      }
      set {
        HasTiltControlProperty.SetValue (value);
      }
    }

    public Property<float> SensitivityProperty {
      get {
        return _privateSensitivityProperty;
      }
    }

    public float Sensitivity {
      get {
        return SensitivityProperty.GetValue ();
      }
      set {
        SensitivityProperty.SetValue (value);
      }
    }

    public Property<float> SoundVolumeProperty {
      get {
        return _privateSoundVolumeProperty;
      }
    }

    public float SoundVolume {
      get {
        return SoundVolumeProperty.GetValue ();
      }
      set {
        SoundVolumeProperty.SetValue (value);
      }
    }

    public Property<float> MusicVolumeProperty {
      get {
        return _privateMusicVolumeProperty;
      }
    }

    public float MusicVolume {
      get {
        return MusicVolumeProperty.GetValue ();
      }
      set {
        MusicVolumeProperty.SetValue (value);
      }
    }

    public Property<string> LastDevicePathProperty {
      get {
        return _privateLastDevicePathProperty;
      }
    }

    public string LastDevicePath {
      get {
        return LastDevicePathProperty.GetValue ();
      }
      set {
        LastDevicePathProperty.SetValue (value);
      }
    }

    public Property<string> LastSelectedFileProperty {
      get {
        return _privateLastSelectedFileProperty;
      }
    }

    public string LastSelectedFile {
      get {
        return LastSelectedFileProperty.GetValue ();
      }
      set {
        LastSelectedFileProperty.SetValue (value);
      }
    }

    public Property<string> LastSelectedShipProperty {
      get {
        return _privateLastSelectedShipProperty;
      }
    }

    public string LastSelectedShip {
      get {
        return LastSelectedShipProperty.GetValue ();
      }
      set {
        LastSelectedShipProperty.SetValue (value);
      }
    }

    public Property<string> LastSelectedCharacterProperty {
      get {
        return _privateLastSelectedCharacterProperty;
      }
    }

    public string LastSelectedCharacter {
      get {
        return LastSelectedCharacterProperty.GetValue ();
      }
      set {
        LastSelectedCharacterProperty.SetValue (value);
      }
    }

    /// <summary>
    /// Logs the switch and sets ControlType; bound UI sees the change through ControlTypeProperty.
    /// </summary>
    public void SwitchToTiltControl () {
      Debug.Log("Switching to Tilt");
      ControlType = ControlType.Tilt;
    }

    /// <summary>
    /// Works like the tilt switch. Neither method checks the current value, so calling one twice
    /// just stores the same value again.
    /// </summary>
    public void SwitchToTouchControl () {
      Debug.Log("Switching to Touch");
      ControlType = ControlType.Touch;
    }
  }
}
