// Stands in for the Unity engine's PlayerPrefs: values kept in a JSON file under Application.persistentDataPath.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values = new Dictionary<string, string>();
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void Load()
        {
            _values = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(_values));

        // Each value is stored with a type letter first: i, f or s.
        static void Set(string key, char type, string value) { _values[key] = type + value; Save(); }
        static string Get(string key, char type) => _values.TryGetValue(key, out var v) && v[0] == type ? v.Substring(1) : null;

        public static bool HasKey(string key) => _values.ContainsKey(key);
        /// <summary>
        /// Here each Set and each successful DeleteKey writes the file at once through Save, while
        /// Unity keeps changes in memory until Save is called or the application quits.
        /// </summary>
        public static void DeleteKey(string key) { if (_values.Remove(key)) Save(); }
        public static void SetInt(string key, int value) => Set(key, 'i', value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, 'f', value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, 's', value ?? "");
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, 'i') is string v ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, 'f') is string v ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, 's') ?? defaultValue;
    }
}
