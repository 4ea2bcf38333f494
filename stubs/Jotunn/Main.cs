// Stand-in for Jotunn: the library's plug-in class, its network-compatibility attribute and the namespaces the project imports.
using System;
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";
        public static Main Instance { get; private set; }
        void Awake() { Instance = this; Managers.GUIManager.Log = Logger; }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }
    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion;
        }
    }

    public static class AssetUtils
    {
        public static Texture2D LoadTexture(string texturePath, bool relativePath = true)
        {
            string path = relativePath ? System.IO.Path.Combine(Paths.PluginPath ?? "", texturePath) : texturePath;
            if (!System.IO.File.Exists(path))
            {
                Managers.GUIManager.Log.LogError("Error, failed to load texture: " + path + " does not exist");
                return null;
            }
            var tex = new Texture2D(2, 2);
            tex.LoadImage(System.IO.File.ReadAllBytes(path));
            tex.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return tex;
        }
    }
}

// Namespaces the project imports without using a member of them.
namespace Jotunn.Configs { internal static class Namespace { } }
namespace Jotunn.Entities { internal static class Namespace { } }
namespace Jotunn.GUI { internal static class Namespace { } }

// Attributes a plug-in attaches to a config entry (as a ConfigDescription tag) for the settings UI and for Jotunn's sync.
public sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public bool IsAdminOnly;
}
