/*
 * The player's settings: holds the Ui.Settings view model, loads each of its values from PlayerPrefs
 * at construction and writes each one back whenever it changes. Tilt control is offered only when
 * the device has an accelerometer.
 */
using System;
using EZData;
using UnityEngine;

/// <summary>
/// Persists every Ui.Settings value under a PlayerPrefs key made of Prefix and the value's name, so
/// ControlType lives under "SettingsControlType". Each property is loaded once at construction,
/// falling back to the default given with it, and saved again on each of its changes; booleans are
/// stored as the ints 0 and 1.
/// </summary>
public class Settings
{
    private const string Prefix = "Settings";

    public Settings()
    {
        Ui = new global::Ui.Settings();
        Keep(Ui.TrackTriedProperty, "TrackTried");
        Keep(Ui.CustomSongTriedProperty, "CustomSongTried");
        Keep(Ui.ControlsSelectedProperty, "ControlsSelected");
        Keep(Ui.ControlTypeProperty, "ControlType", PlayerPrefs.GetInt, PlayerPrefs.SetInt, (int)global::Ui.ControlType.Touch);
        Keep(Ui.SensitivityProperty, "Sensitivity", PlayerPrefs.GetFloat, PlayerPrefs.SetFloat, 1f);
        Keep(Ui.SoundVolumeProperty, "SoundVolume", PlayerPrefs.GetFloat, PlayerPrefs.SetFloat, 1f);
        Keep(Ui.MusicVolumeProperty, "MusicVolume", PlayerPrefs.GetFloat, PlayerPrefs.SetFloat, 1f);
        Keep(Ui.LastDevicePathProperty, "LastDevicePath", PlayerPrefs.GetString, PlayerPrefs.SetString, string.Empty);
        Keep(Ui.LastSelectedFileProperty, "LastSelectedFile", PlayerPrefs.GetString, PlayerPrefs.SetString, string.Empty);
        Keep(Ui.LastSelectedShipProperty, "LastSelectedShip", PlayerPrefs.GetString, PlayerPrefs.SetString, string.Empty);
        Keep(Ui.LastSelectedCharacterProperty, "LastSelectedCharacter", PlayerPrefs.GetString, PlayerPrefs.SetString, string.Empty);
        // On the Windows player, tilt needs at least one accelerometer counted by Windows8Utils;
        // elsewhere it is offered when the current acceleration reading is not exactly zero.
        Ui.HasTiltControl = Application.platform == RuntimePlatform.WindowsPlayer
            ? Windows8Utils.GetAccelerometersCount() > 0
            : Input.acceleration != Vector3.zero;
    }

    public global::Ui.Settings Ui { get; private set; }

    private static void Keep(Property<bool> property, string key)
    {
        // Any nonzero stored int reads as true; a missing key yields the default false through the
        // 0 passed to GetInt.
        Keep(property, key, (k, d) => PlayerPrefs.GetInt(k, d ? 1 : 0) != 0, (k, v) => PlayerPrefs.SetInt(k, v ? 1 : 0), false);
    }

    private static void Keep<T>(Property<T> property, string key, Func<string, T, T> load, Action<string, T> save, T defaultValue)
    {
        // The stored value is set before the change handler is attached, so loading does not write
        // it straight back.
        property.SetValue(load(Prefix + key, defaultValue));
        property.OnChange += () => save(Prefix + key, property.GetValue());
    }
}
