// Stand-in for Unity's engine: SceneManagement (a list of named scenes; a scene's root objects go with it when it is unloaded).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Additive = 1 }

    public struct Scene
    {
        internal string _name;
        public string name { get { return _name; } }
        public bool isLoaded { get { return _name != null && SceneManager.IndexOf(_name) >= 0; } }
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

        // The game loads scenes additively only: the scene joins the loaded ones.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            lock (_scenes) if (!_scenes.Contains(sceneName)) _scenes.Add(sceneName);
            var op = new AsyncOperation();
            // The operation is finished before it is returned and the mode is never read; in Unity
            // an asynchronous load completes on a later frame.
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

        static void DropScene(string name)
        {
            foreach (GameObject go in EngineLoop.AllObjects())
                if (!go._destroyed && go.transform.parent == null && go._scene == name) Object.Destroy(go);
            lock (_scenes) _scenes.Remove(name);
        }
    }
}
