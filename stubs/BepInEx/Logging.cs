// Stand-in for the loader's logging: named log sources written to stdout and LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        private static readonly object Gate = new object();
        private static string _file;

        public static void StartLogFile(string path)
        {
            lock (Gate) { _file = path; File.WriteAllText(path, ""); }
        }

        // One line per entry: "[Info   :Bellero] text".
        public static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source}] {data}";
            lock (Gate)
            {
                System.Console.WriteLine(line);
                if (_file != null) File.AppendAllText(_file, line + Environment.NewLine);
            }
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console and the file. BepInEx's log source only raises an event,
        /// which reaches output through listeners registered with Logger.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
