// Stand-in for the Unity engine: UnityEngine.Debug and UnityEngine.Application (logging to the console, log event).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Messages go to standard output with a bracketed type prefix (none for plain Log) and raise
    /// Application.logMessageReceived; the stack trace argument is always empty here, unlike Unity.
    /// </summary>
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, string text)
        {
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            Console.WriteLine(prefix + text);
            Application.RaiseLog(text, type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }
}
