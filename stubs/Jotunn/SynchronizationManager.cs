// Stand-in for Jotunn: SynchronizationManager (admin status, admin-only config entries, the config sync a plug-in asks for).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        bool isAdmin = true, reverting;
        public bool IsAdmin { get => isAdmin; set { isAdmin = value; Watch(); } }
        public int SyncCount { get; private set; }
        readonly HashSet<ConfigFile> watched = new HashSet<ConfigFile>();
        readonly Dictionary<ConfigEntryBase, string> synced = new Dictionary<ConfigEntryBase, string>();

        static bool AdminOnly(ConfigEntryBase e) => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);

        internal void Watch()
        {
            foreach (var info in Chainloader.PluginInfos.Values.ToList())
            {
                var cfg = info.Instance != null ? info.Instance.Config : null;
                if (cfg == null) continue;
                if (watched.Add(cfg)) cfg.SettingChanged += OnChanged;
                foreach (var e in cfg.Values) if (AdminOnly(e) && !synced.ContainsKey(e)) synced[e] = e.GetSerializedValue();
            }
        }

        void OnChanged(object sender, SettingChangedEventArgs a)
        {
            var e = a.ChangedSetting;
            if (reverting || e == null || !AdminOnly(e)) return;
            if (!synced.ContainsKey(e)) synced[e] = TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType);
            if (isAdmin) return;
            GUIManager.Log.LogWarning($"{e.Definition} is admin-only; the server's value is kept");
            reverting = true;
            try { e.SetSerializedValue(synced[e]); } finally { reverting = false; }
        }

        /// <summary>
        /// Nothing goes over the network in this stub, unlike Jotunn, which sends changed
        /// admin-only values to connected peers. Here it only takes the current values as the new
        /// synced ones, counts the call in SyncCount and logs what would be sent.
        /// </summary>
        private void SynchronizeChangedConfig()
        {
            Watch();
            if (!isAdmin) return;
            var changed = synced.Keys.Where(e => e.GetSerializedValue() != synced[e]).ToList();
            foreach (var e in changed) synced[e] = e.GetSerializedValue();
            SyncCount++;
            GUIManager.Log.LogInfo($"Sending {changed.Count} changed admin-only config value{(changed.Count == 1 ? "" : "s")} to peers" +
                (changed.Count > 0 ? ": " + string.Join(", ", changed.Select(e => e.Definition + " = " + e.GetSerializedValue())) : ""));
        }

        public void Reset()
        {
            foreach (var c in watched) c.SettingChanged -= OnChanged;
            watched.Clear(); synced.Clear(); isAdmin = true; SyncCount = 0;
        }
    }
}
