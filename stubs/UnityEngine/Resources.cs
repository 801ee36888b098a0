// Stand-in for Unity's engine: Resources.Load (TextAsset from a file under the output's Resources/ folder, art as placeholders, prefabs registered through EngineLoop).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>();

        internal static void ClearCache() { lock (_cache) _cache.Clear(); }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            string key = systemTypeInstance.FullName + ":" + path;
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out Object hit) && hit) return hit;
                Object o = Find(path, systemTypeInstance);
                if (o != null) _cache[key] = o;
                return o;
            }
        }

        static Object Find(string path, Type type)
        {
            if (EngineLoop.Registered.TryGetValue(path, out Object reg) && reg && type.IsInstanceOfType(reg)) return reg;
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                string file = FindFile(path);
                if (file != null) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
            }
            string name = Path.GetFileName(path);
            if (type == typeof(Sprite)) return new Sprite { name = name };
            if (type == typeof(AudioClip)) return new AudioClip { name = name };
            if (type == typeof(Font)) return new Font { name = name };
            if (type == typeof(Material)) return new Material((Shader)null) { name = name };
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(100, 100) { name = name };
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

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir))
                {
                    T o = Load<T>((path.TrimEnd('/') + "/" + Path.GetFileNameWithoutExtension(f)).TrimStart('/'));
                    if (o != null && !list.Contains(o)) list.Add(o);
                }
            return list.ToArray();
        }

        public static void UnloadAsset(Object assetToUnload) { }
    }
}
