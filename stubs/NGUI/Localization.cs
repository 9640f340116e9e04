// Stands in for NGUI's Localization: looks keys up in a language file of "key = value" lines.
using System.Collections.Generic;
using UnityEngine;

public class Localization : MonoBehaviour
{
    private static Localization _instance;

    // The language files (their names are the languages) and the language in use; without a match the first file serves.
    public TextAsset[] languages;
    public string currentLanguage = "English";

    private TextAsset _loaded;
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

    static Localization()
    {
        EngineHost.OnReset += () => _instance = null;
    }

    public static Localization instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = (Localization)FindObjectOfType(typeof(Localization));
            }
            return _instance;
        }
    }

    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
        }
    }

    // The value for the key in the current language, or the key itself when the file has none.
    public string Get(string key)
    {
        Load();
        return _values.TryGetValue(key, out var value) ? value : key;
    }

    private void Load()
    {
        TextAsset asset = null;
        foreach (var language in languages ?? new TextAsset[0])
        {
            if (language != null && (asset == null || language.name == currentLanguage))
            {
                asset = language;
            }
        }
        if (asset == _loaded)
        {
            return;
        }
        _loaded = asset;
        _values.Clear();
        foreach (var line in asset.text.Split('\n'))
        {
            int equals = line.IndexOf('=');
            if (equals > 0)
            {
                _values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim().Replace("\\n", "\n");
            }
        }
    }
}
