// Stand-in for Unity's engine: Application (data folders from UNITY_PERSISTENT_DATA_PATH, log event).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static int targetFrameRate = -1;

        /// <summary>The folder named by UNITY_PERSISTENT_DATA_PATH, else a folder under the temp dir.</summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity fixes this path per platform; this stub reads an environment variable,
                // else a temp folder, and creates it.
                string p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Path.GetTempPath(), "HunterUnityData");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string dataPath { get { return persistentDataPath; } }

        internal static void ResetStatics()
        {
            logMessageReceived = null;
            targetFrameRate = -1;
        }

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            try { logMessageReceived?.Invoke(condition, stack, type); }
            catch (Exception e) { Console.WriteLine("[Exception] log handler: " + e.Message); }
        }
    }
}
