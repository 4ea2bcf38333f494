// Stand-in for the game engine (UnityEngine): Debug, Application, Resources, attributes, ScriptableObject, LayerMask, scenes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace UnityEngine
{
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        static void Write(LogType type, string msg, string stack = "")
        {
            EngineLoop.LogLines.Add("[" + type + "] " + msg);
            if (EngineLoop.EchoErrors && (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)) Console.Error.WriteLine("[Unity " + type + "] " + msg + (stack != "" ? "\n" + stack : ""));
            Application.Raise(msg, stack, type);
        }
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        static bool s_InRaise;
        internal static void Raise(string m, string s, LogType t) { if (s_InRaise) return; s_InRaise = true; try { EngineLoop.Safe(logMessageReceived, m, s, t); } finally { s_InRaise = false; } }
        /// <summary>
        /// Always reports WindowsPlayer in this stub, whatever the host, unlike Unity, which
        /// reports the platform the player actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// Settable here and rooted in the system temp folder, unlike Unity, where
        /// persistentDataPath is read-only and chosen by the engine per application.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "cyda-engine", "persistent");
        public static string temporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "cyda-engine", "cache");
        public static readonly List<string> OpenedUrls = new List<string>();
        /// <summary>
        /// Only records the URL in OpenedUrls, unlike Unity, which hands it to the operating system
        /// to open, for example in the default browser.
        /// </summary>
        public static void OpenURL(string url) => OpenedUrls.Add(url);
        internal static void ResetAll() { OpenedUrls.Clear(); logMessageReceived = null; isFocused = true; }
    }
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.FindAll(typeof(T)).Cast<T>().ToArray();
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
    [AttributeUsage(AttributeTargets.Class, Inherited = false)] public sealed class DisallowMultipleComponent : Attribute { }
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); var m = EngineLoop.FindMethod(type, "Awake", 0); m?.Invoke(o, null); var e = EngineLoop.FindMethod(type, "OnEnable", 0); e?.Invoke(o, null); return o; }
    }
    public struct LayerMask
    {
        int m_Mask;
        static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "", "", "smoke", "viewblock", "WaterVolume", "Hidden", "", "skybox", "", "" };
        public static int NameToLayer(string n) => Array.IndexOf(s_Names, n);
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
}
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly string m_Name; readonly int m_Handle;
        internal Scene(string name, int handle) { m_Name = name; m_Handle = handle; }
        public bool IsValid() => m_Name != null;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle && a.m_Name == b.m_Name;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => HashCode.Combine(m_Name, m_Handle);
    }
    public static class SceneManager
    {
        static int s_Index;
        public static Scene GetActiveScene() => new Scene(EngineLoop.ActiveScene, s_Index);
        internal static void NextScene() => s_Index++;
        internal static void ResetAll() => s_Index = 0;
    }
}
