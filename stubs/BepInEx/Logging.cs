// Stand-in for BepInEx 5's logging: named log sources whose lines go to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx marks this enum [Flags] and adds All, the union of Fatal through Debug; this stub
    /// has neither.
    /// </summary>
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public static class Logger
    {
        static readonly object Lock = new object();
        static string _file;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        // The Chainloader sends every line to this file from its start on.
        internal static void WriteToFile(string path)
        {
            lock (Lock)
            {
                _file = path;
                File.WriteAllText(path, "");
            }
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (Lock)
            {
                Console.WriteLine(line);
                if (_file != null) File.AppendAllText(_file, line + Environment.NewLine);
            }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
