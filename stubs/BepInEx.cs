// Stand-in for BepInEx 6 (IL2CPP): paths, the plug-in attribute and base class, and log sources, as plain .NET code.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        /// <summary>
        /// This stub keeps only the name and ignores the GUID and version, which the BepInEx
        /// attribute keeps as properties.
        /// </summary>
        public BepInPluginAttribute(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = "";
        public static string BepInExRootPath { get; private set; } = "";
        public static string PluginPath { get; private set; } = "";
        public static string ConfigPath { get; private set; } = "";
        // Stand-in helper: points every path at a game folder, as BepInEx does at start-up.
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    // Writes "[Level  :    Source] text" lines to stdout and appends them to <BepInEx>/LogOutput.log, flushed per line.
    public class ManualLogSource : IDisposable
    {
        static readonly object gate = new();
        static StreamWriter? file;
        static string? filePath;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (gate)
            {
                Console.WriteLine(line);
                var path = Paths.BepInExRootPath.Length == 0 ? null : Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (path != filePath)
                {
                    file?.Dispose();
                    file = null;
                    filePath = path;
                    if (path != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                    }
                }
                file?.WriteLine(line);
            }
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() { }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
        }
        public ManualLogSource Log { get; }
        public abstract void Load();
        public virtual bool Unload() => false;

        // A hidden GameObject kept across scene loads, carrying one T.
        public T AddComponent<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            var go = new GameObject(typeof(T).FullName + " (BepInEx)") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (T)(object)go.AddComponent(typeof(T));
        }
    }
}
