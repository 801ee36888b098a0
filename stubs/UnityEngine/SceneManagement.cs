// Stand-in for Unity's engine: SceneManagement (a list of named scenes; a scene's root objects go with it when it is unloaded).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal string _name;
        public string name { get { return _name; } }
        public bool isLoaded { get { return _name != null && SceneManager.IndexOf(_name) >= 0; } }
        public bool IsValid() { return _name != null; }
        public int buildIndex { get { return SceneManager.IndexOf(_name); } }

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (GameObject go in EngineLoop.AllObjects())
                if (!go._destroyed && go.transform.parent == null && go._scene == _name) list.Add(go);
            return list.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a._name == b._name; }
        public static bool operator !=(Scene a, Scene b) { return a._name != b._name; }
        public override bool Equals(object o) { return o is Scene s && s._name == _name; }
        public override int GetHashCode() { return _name == null ? 0 : _name.GetHashCode(); }
    }

    public static class SceneManager
    {
        /// <summary>The scene the player starts in.</summary>
        public const string FirstSceneName = "Main";

        static readonly List<string> _scenes = new List<string>();
        static string _active;

        internal static void ResetScenes()
        {
            lock (_scenes)
            {
                _scenes.Clear();
                _scenes.Add(FirstSceneName);
                _active = FirstSceneName;
            }
        }

        internal static int IndexOf(string name) { lock (_scenes) return _scenes.IndexOf(name); }

        public static int sceneCount { get { lock (_scenes) return _scenes.Count; } }

        public static Scene GetSceneAt(int index) { lock (_scenes) return new Scene { _name = _scenes[index] }; }
        public static Scene GetActiveScene() { return new Scene { _name = _active ?? FirstSceneName }; }
        public static Scene GetSceneByName(string name) { return IndexOf(name) >= 0 ? new Scene { _name = name } : new Scene(); }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            _active = scene.name;
            return true;
        }

        // Single drops every other scene and its root objects (DontDestroyOnLoad ones stay).
        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                string[] old;
                lock (_scenes) old = _scenes.ToArray();
                foreach (string s in old) DropScene(s);
            }
            lock (_scenes) if (!_scenes.Contains(sceneName)) _scenes.Add(sceneName);
            if (mode == LoadSceneMode.Single) _active = sceneName;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadScene(sceneName, mode);
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            if (IndexOf(sceneName) < 0) return null;
            DropScene(sceneName);
            if (_active == sceneName) lock (_scenes) _active = _scenes.Count > 0 ? _scenes[0] : null;
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex)
        {
            string name;
            lock (_scenes)
            {
                if (sceneBuildIndex < 0 || sceneBuildIndex >= _scenes.Count) return null;
                name = _scenes[sceneBuildIndex];
            }
            return UnloadSceneAsync(name);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) { return UnloadSceneAsync(scene.name); }

        static void DropScene(string name)
        {
            foreach (GameObject go in new Scene { _name = name }.GetRootGameObjects()) Object.Destroy(go);
            lock (_scenes) _scenes.Remove(name);
        }
    }
}
