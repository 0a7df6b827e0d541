// Stand-in for BepInEx 5 logging (BepInEx.Logging): log levels, log sources, listeners and the console output
// format "[Level  :Source] message".
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString()
        {
            return string.Format("[{0,-7}:{1,10}] {2}", Level, Source.SourceName, Data);
        }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>A named log source; every line goes to all of Logger.Listeners.</summary>
    public class ManualLogSource : IDisposable
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            // Every line reaches Logger.Listeners, even from a source that was never added to
            // Logger.Sources or has been disposed, whereas in BepInEx 5 listeners hear only the
            // sources in that collection.
            Logger.Dispatch(this, args);
        }

        /// <summary>
        /// BepInEx 5's ManualLogSource also has LogFatal and LogDebug, which this stub lacks.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose()
        {
            lock (Logger.Sources) Logger.Sources.Remove(this);
        }
    }

    /// <summary>Global registry of log sources and listeners.</summary>
    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();
        public static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Sources) Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            foreach (var listener in listeners)
                listener.LogEvent(sender, args);
        }
    }

    /// <summary>The "BepInEx" source the chainloader and the config system write to.</summary>
    internal static class InternalLog
    {
        internal static readonly ManualLogSource Source = Logger.CreateLogSource("BepInEx");
    }
}
