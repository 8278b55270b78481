// Stand-in for Jotunn (Jotunn.dll): the library's id, its registry events and its network compatibility attribute.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>The stand-in network joins every peer, so nothing reads the levels.</summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }
}

namespace Jotunn.Managers
{
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx.Configuration;
    using Jotunn.Utils;

    public static class PrefabManager
    {
        public static event Action OnPrefabsRegistered;

        /// <summary>Host: the game's prefabs are registered.</summary>
        public static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();
    }

    public static class ItemManager
    {
        public static event Action OnItemsRegistered;

        /// <summary>Host: the game's items are registered.</summary>
        public static void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Host: the server's admin-only settings have reached this peer.</summary>
        public static void RaiseConfigurationSynchronized(bool initial) =>
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });

        /// <summary>Server: the admin-only settings of the loaded plug-ins, each as (section, key, value).</summary>
        public static List<string[]> GetAdminOnlyValues() =>
            AdminOnly().Select(e => new[] { e.Section, e.Key, ConfigFile.Format(e.BoxedValue) }).ToList();

        /// <summary>Client: takes the server's values of the admin-only settings, in memory.</summary>
        public static void ApplyAdminOnlyValues(List<string[]> values)
        {
            var entries = AdminOnly().ToList();
            foreach (var v in values) entries.Find(e => e.Section == v[0] && e.Key == v[1])?.Load(v[2]);
        }

        private static IEnumerable<ConfigEntryBase> AdminOnly() =>
            UnityEngine.Object.FindObjectsByType<BepInEx.BaseUnityPlugin>(UnityEngine.FindObjectsSortMode.None)
                .SelectMany(p => p.Config.Entries)
                .Where(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly));
    }
}
