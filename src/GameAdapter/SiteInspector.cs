/*
 * Builds a readable multi-line report of the location at a position, for in-game inspection.
 * Describe finds the location and takes its site id from SiteScanner. It then uses
 * SitePresence.For with zero margin to keep only the spawners and living non-player characters
 * inside that enclosure, area or dungeon. For each spawner it lists the timing, respawn, group and
 * global-key settings. It ends with the world chest count and one SiteCensus.Count line per
 * spawned prefab, so the report shows the inputs behind each census figure.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace WhisperOfTheWorld.GameAdapter
{
    /// <summary>
    /// Dev probe: the live census of the location the player is standing in — all spawners, what is
    /// alive there now, the world chests, and the per-prefab census.
    /// </summary>
    internal static class SiteInspector
    {
        public static string Describe(Vector3 position)
        {
            Location location = Location.GetLocation(position);
            if (location == null)
            {
                return "You are not inside any location (area or dungeon).";
            }

            StringBuilder report = new StringBuilder();
            // This flag only picks the header wording. The filters below test against the site id,
            // so spawners in both the area and the dungeon are listed wherever the player stands.
            bool inInterior = Character.InInterior(position);
            report.AppendLine($"Location {Utils.GetPrefabName(location.gameObject)} (id {SiteScanner.IdOf(location)}), you are " +
                (inInterior ? "inside its dungeon" : "in its area") +
                $"; exterior radius {location.m_exteriorRadius:0}, interior {location.m_hasInterior}. Now: {(EnvMan.IsNight() ? "night" : "day")}.");

            string siteId = SiteScanner.IdOf(location);
            // The pattern match also drops spawners whose placement is null, the same test
            // SiteCensus applies. Here the scene objects are searched, while SiteCensus reads the
            // game's registered spawner list when it can.
            CreatureSpawner[] all = UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None)
                .Where(s => s != null && SitePresence.For(siteId, s.transform.position, 0f) is string at && at != "Outside")
                .ToArray();
            report.AppendLine($"Creature spawners: {all.Length}");
            foreach (var group in all.Where(s => s != null).GroupBy(s => s.m_creaturePrefab != null ? s.m_creaturePrefab.name : "?"))
            {
                report.AppendLine($"  {group.Key} x{group.Count()}");
                foreach (CreatureSpawner sp in group)
                {
                    float d = Vector3.Distance(sp.transform.position, position);
                    string when = sp.m_spawnAtDay && sp.m_spawnAtNight ? "day+night" : sp.m_spawnAtDay ? "DAY only" : sp.m_spawnAtNight ? "NIGHT only" : "never by time";
                    // A respawn time of zero or less is reported as a single spawn.
                    string respawn = sp.m_respawnTimeMinuts <= 0f ? "once ever" : $"respawn {sp.m_respawnTimeMinuts:0} min";
                    // Group details appear only for spawners with a non-zero group id, the ones
                    // SiteCensus caps at their group maximum.
                    string spawnGroup = sp.m_spawnGroupID != 0 ? $", group {sp.m_spawnGroupID} (max {sp.m_maxGroupSpawned}, weight {sp.m_spawnerWeight:0.##})" : string.Empty;
                    string keys = (string.IsNullOrEmpty(sp.m_requiredGlobalKey) ? string.Empty : $", needs key {sp.m_requiredGlobalKey}") +
                                  (string.IsNullOrEmpty(sp.m_blockingGlobalKey) ? string.Empty : $", blocked by key {sp.m_blockingGlobalKey}");
                    report.AppendLine($"     {d:0}m away: {when}, {respawn}, trigger {sp.m_triggerDistance:0}m, lv {sp.m_minLevel}-{sp.m_maxLevel}{spawnGroup}{keys}");
                }
            }

            var present = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsPlayer() && !c.IsDead() && SitePresence.For(siteId, c.transform.position, 0f) is string at && at != "Outside")
                .Select(c => Utils.GetPrefabName(c.gameObject))
                .GroupBy(n => n)
                .Select(g => $"{g.Key} x{g.Count()}")
                .ToList();
            report.AppendLine("Creatures here now: " + (present.Count == 0 ? "none" : string.Join(", ", present)));

            report.AppendLine($"World chests here: {SiteCensus.CountChests(siteId)}");

            // Census lines cover each prefab that has a spawner here, once. A creature present
            // without a spawner gets no line, and spawners without a prefab, listed above under
            // "?", are skipped.
            foreach (var prefab in all.Select(s => s.m_creaturePrefab != null ? s.m_creaturePrefab.name : null).Where(n => n != null).Distinct())
            {
                SiteCensus.Result census = SiteCensus.Count(siteId, prefab);
                report.AppendLine($"Census {prefab}: {census.Alive} alive + {census.PendingSpawners} spawners still to spawn now = {census.Count} (of {census.TotalSpawners} spawners)");
            }
            return report.ToString();
        }
    }
}
