// Stand-in for Unity's engine: Debug (to the console and Application.logMessageReceived).
using System;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        static readonly object _lock = new object();

        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace); }

        static void Write(LogType type, object message, string stack)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (_lock)
            {
                Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
                if (!string.IsNullOrEmpty(stack)) Console.WriteLine(stack);
                Application.RaiseLog(text, stack ?? "", type);
            }
        }
    }
}
