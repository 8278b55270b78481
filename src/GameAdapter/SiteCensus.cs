using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.GameAdapter
{
    /// <summary>
    /// Per-prefab counts inside a WotW location enclosure, its dungeon included: live instances of a
    /// prefab, plus whatever that prefab's own spawners could still add, and the world chests there.
    /// </summary>
    internal static class SiteCensus
    {
        /// <summary>
        /// Private members are looked up by name. If the game lacks them these are null, and
        /// Spawners and HasSpawned below take their fallback paths.
        /// </summary>
        private static readonly FieldInfo AllSpawnersField = AccessTools.Field(typeof(CreatureSpawner), "m_creatureSpawners");
        private static readonly MethodInfo HasSpawnedMethod = AccessTools.Method(typeof(CreatureSpawner), "HasSpawned");

        public sealed class Result
        {
            public int Alive;
            public int PendingSpawners;
            public int TotalSpawners;

            /// <summary>Live instances plus what the spawners could still add.</summary>
            public int Count { get => Alive + PendingSpawners; }
        }

        /// <summary>
        /// Live instances of a prefab inside this WotW location ENCLOSURE, plus what its spawners
        /// could still add.
        /// </summary>
        public static Result Count(string siteId, string creaturePrefab)
        {
            Result r = new Result();
            if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(creaturePrefab))
            {
                // Empty inputs give all zeros.
                return r;
            }

            // Only live ones count; a dying body is still among the characters.
            r.Alive = Character.GetAllCharacters().Count(c =>
                c != null && !c.IsPlayer() && !c.IsDead() && string.Equals(Utils.GetPrefabName(c.gameObject), creaturePrefab, StringComparison.OrdinalIgnoreCase)
                && AtSite(siteId, c.transform.position));

            // Day and night are read separately, and a spawner flagged for both qualifies when
            // either one holds.
            bool day = EnvMan.IsDay();
            bool night = EnvMan.IsNight();
            List<CreatureSpawner> spawners = Spawners()
                .Where(s => s != null && s.m_creaturePrefab != null
                    && string.Equals(s.m_creaturePrefab.name, creaturePrefab, StringComparison.OrdinalIgnoreCase)
                    && AtSite(siteId, s.transform.position))
                .ToList();
            // Counts every matching spawner, whether or not it has spawned and whatever the time
            // of day.
            r.TotalSpawners = spawners.Count;

            // Idle spawners that may spawn at this time of day. Spawners in a group are measured
            // together: a group adds at most its maximum, not one per spawner.
            List<CreatureSpawner> idle = spawners.Where(s =>
                !HasSpawned(s) && (s.m_spawnAtDay && day || s.m_spawnAtNight && night)).ToList();
            // Each ungrouped idle spawner adds 1. A group adds min(idle members, max), using the
            // first member's max, and a max of 0 means no limit. Example: 3 idle members with max
            // 2 add 2.
            r.PendingSpawners =
                idle.Count(s => s.m_spawnGroupID == 0) +
                idle.Where(s => s.m_spawnGroupID != 0).GroupBy(s => s.m_spawnGroupID)
                    .Sum(g => g.First().m_maxGroupSpawned > 0 ? Math.Min(g.Count(), g.First().m_maxGroupSpawned) : g.Count());
            return r;
        }

        /// <summary>
        /// Count by creature name over the whole site, for the diagnostics: live creatures plus what
        /// idle spawners could still add, grouped the same way as <see cref="Count"/>.
        /// </summary>
        public static Dictionary<string, int> CountAll(string siteId)
        {
            // Keyed by the character's m_name rather than its prefab name, unlike Count. Tamed
            // creatures and the AnimalsVeg faction are also left out here but not in Count.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(siteId)) { return counts; }

            void Add(string name, int amount)
            {
                counts.TryGetValue(name, out int current);
                counts[name] = current + amount;
            }

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.m_faction == Character.Faction.AnimalsVeg || string.IsNullOrEmpty(c.m_name)) { continue; }
                if (AtSite(siteId, c.transform.position)) { Add(c.m_name, 1); }
            }

            // Only what the idle spawners could still do, groups together — matches Count.
            bool day = EnvMan.IsDay();
            bool night = EnvMan.IsNight();
            List<CreatureSpawner> idle = Spawners().Where(s =>
                s != null && s.m_creaturePrefab != null && !HasSpawned(s)
                && (s.m_spawnAtDay && day || s.m_spawnAtNight && night)
                && AtSite(siteId, s.transform.position)).ToList();
            foreach (CreatureSpawner s in idle.Where(s => s.m_spawnGroupID == 0)
                .Concat(idle.Where(s => s.m_spawnGroupID != 0).GroupBy(s => s.m_spawnGroupID)
                    .SelectMany(g => g.First().m_maxGroupSpawned > 0 ? g.Take(g.First().m_maxGroupSpawned) : g)))
            {
                Character body = s.m_creaturePrefab.GetComponent<Character>();
                if (body != null && body.m_faction != Character.Faction.AnimalsVeg && !string.IsNullOrEmpty(body.m_name)) { Add(body.m_name, 1); }
            }

            return counts;
        }

        /// <summary>A chest that belongs to the world: not on a cart and not placed by a player.</summary>
        public static bool IsWorldChest(Container c)
        {
            // Chests on a cart never count. A container without a Piece is a world chest.
            if (c == null || c.m_wagon != null) { return false; }
            Piece piece = c.GetComponent<Piece>();
            if (piece is null) { return true; }
            return !piece.IsPlacedByPlayer();
        }

        /// <summary>The chest's id in a save: the id of its ZDO.</summary>
        public static string ChestId(Container c)
        {
            if (c == null) { return null; }

            ZNetView view = c.GetComponent<ZNetView>();
            if (view is null) { return null; }

            // Null when the view has no ZDO.
            return view.GetZDO()?.m_uid.ToString();
        }

        public static int CountChests(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) { return 0; }
            // Only containers currently loaded are found, so unloaded parts of a site count as
            // zero.
            return UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Count(c => IsWorldChest(c) && AtSite(siteId, c.transform.position));
        }

        /// <summary>
        /// World chests in the site that still hold something.
        /// </summary>
        public static int CountFullChests(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) { return 0; }
            return UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Count(c => IsWorldChest(c) && c.GetInventory() != null && c.GetInventory().NrOfItems() > 0 && AtSite(siteId, c.transform.position));
        }

        /// <summary>Whether a position is inside this WotW location ENCLOSURE (area or its dungeon).</summary>
        private static bool AtSite(string siteId, Vector3 position)
        {
            string at = SitePresence.For(siteId, position, 0f);
            // A point that cannot be placed (null) counts as not at the site, the same as
            // "Outside".
            return at != null && at != "Outside";
        }

        private static IEnumerable<CreatureSpawner> Spawners()
        {
            // The game keeps a static list of every spawner that registered itself; it is only read here.
            IEnumerable<CreatureSpawner> registered = AllSpawnersField?.GetValue(null) as List<CreatureSpawner>;
            // Either source holds only loaded spawners.
            return registered ?? UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None);
        }

        private static bool HasSpawned(CreatureSpawner s)
        {
            try
            {
                // When the method is missing or throws, every spawner counts as spawned, so
                // PendingSpawners becomes 0.
                return HasSpawnedMethod == null || (bool)HasSpawnedMethod.Invoke(s, null);
            }
            catch
            {
                return true; // if the game ever changes shape, assume "no more to spawn" rather than over-spawn
            }
        }
    }
}
