// Stand-in for Unity's engine: Resources.Load (TextAsset from a file under the output's Resources/ folder, art as placeholders).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>();

        internal static void ClearCache() { lock (_cache) _cache.Clear(); }

        public static T Load<T>(string path) where T : Object
        {
            if (path == null) return null;
            string key = typeof(T).FullName + ":" + path;
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out Object hit) && hit) return (T)hit;
                Object o = Find(path, typeof(T));
                if (o != null) _cache[key] = o;
                return (T)o;
            }
        }

        static Object Find(string path, Type type)
        {
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                string file = FindFile(path);
                if (file != null) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
            }
            string name = Path.GetFileName(path);
            // A Sprite, AudioClip or font asset is made for any path, with only its name set, even
            // where no file exists; Unity gives null when nothing is found at the path.
            if (type == typeof(Sprite)) return new Sprite { name = name };
            if (type == typeof(AudioClip)) return new AudioClip { name = name };
            if (type == typeof(TMPro.TMP_FontAsset)) return new TMPro.TMP_FontAsset { name = name };
            return null;
        }

        // Resources/<path>.<any extension> next to the program.
        static string FindFile(string path)
        {
            string full = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            string stem = Path.GetFileName(full);
            foreach (string f in Directory.GetFiles(dir))
                if (Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta")) return f;
            return null;
        }
    }
}
