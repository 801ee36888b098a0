// Stand-in for Unity's engine: Time, following the one clock that EngineLoop advances.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get { return EngineLoop.time; } }
        public static float deltaTime { get { return EngineLoop.deltaTime; } }
        public static float unscaledTime { get { return EngineLoop.unscaledTime; } }
        public static float unscaledDeltaTime { get { return EngineLoop.unscaledDeltaTime; } }
        public static float realtimeSinceStartup { get { return EngineLoop.unscaledTime; } }
        public static int frameCount { get { return EngineLoop.frameCount; } }
    }
}
