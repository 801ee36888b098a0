// Stand-in for Unity's engine: PlayerPrefs, kept in PlayerPrefs.json under Application.persistentDataPath (reloaded when that path changes).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        static readonly object _lock = new object();
        static Store _store;
        static string _path;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Store Data
        {
            get
            {
                string p = FilePath;
                if (_store == null || p != _path)
                {
                    _path = p;
                    _store = null;
                    try { if (File.Exists(p)) _store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(p)); }
                    catch (JsonException) { }
                    if (_store == null) _store = new Store();
                }
                return _store;
            }
        }

        internal static void ResetMemory() { lock (_lock) { _store = null; _path = null; } }

        static void Remove(Store s, string key) { s.ints.Remove(key); s.strings.Remove(key); }

        public static void SetInt(string key, int value) { lock (_lock) { var s = Data; Remove(s, key); s.ints[key] = value; } }
        public static void SetString(string key, string value) { lock (_lock) { var s = Data; Remove(s, key); s.strings[key] = value ?? ""; } }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { lock (_lock) return Data.ints.TryGetValue(key, out int v) ? v : defaultValue; }
        public static string GetString(string key, string defaultValue) { lock (_lock) return Data.strings.TryGetValue(key, out string v) ? v : defaultValue; }

        public static bool HasKey(string key)
        {
            lock (_lock) { var s = Data; return s.ints.ContainsKey(key) || s.strings.ContainsKey(key); }
        }

        public static void DeleteKey(string key) { lock (_lock) Remove(Data, key); }

        /// <summary>
        /// Values reach the file only through this call in this stub; Unity also writes pending
        /// changes to disk when the application quits, so values set without Save are gone once the
        /// store is read again from the file.
        /// </summary>
        public static void Save()
        {
            lock (_lock)
            {
                var s = Data;
                File.WriteAllText(_path, JsonConvert.SerializeObject(s, Formatting.Indented));
            }
        }
    }
}
