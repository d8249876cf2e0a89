// Stand-in for Unity's Time, Application and Debug: values the host and the tests set, and the engine's log.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static string unityVersion => "2022.3.62f2";

        public static event Action quitting;
        public static event Action<string, string, LogType> logMessageReceived;

        /// <summary>
        /// This only raises quitting, and everything keeps running, whereas a Unity player build
        /// exits.
        /// </summary>
        public static void Quit() => quitting?.Invoke();

        internal static void Log(string message, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(message, stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), "", LogType.Error);
        public static void LogException(Exception exception) =>
            Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
    }
}
