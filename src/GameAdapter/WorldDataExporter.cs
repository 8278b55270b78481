/*
 * Gathers game data into one anonymous object and writes it to disk as indented JSON. Spawner
 * entries come from every SpawnSystem in the scene, and vegetation and locations come from
 * ZoneSystem. Recipes come from ObjectDB, and drops and build costs are looked up by the prefab
 * names the caller passes. Names without such a prefab or component are skipped, and a missing
 * ZoneSystem gives empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace WhisperOfTheWorld.GameAdapter
{
    /// <summary>Dev export of the game's world data: spawns, vegetation, creature drops, recipes and locations.</summary>
    internal static class WorldDataExporter
    {
        /// <summary>Writes the world data as indented JSON and returns the path.</summary>
        public static string Export(string path, List<string> creaturePrefabs, List<string> piecePrefabs)
        {
            var scene = ZNetScene.instance;
            var zones = ZoneSystem.instance;
            // Every list except drops is a lazy query, so the game objects are read only when
            // JsonConvert walks this object below. Distinct keeps a shared spawner entry once.
            // Drops is built here by ToDictionary, which throws if a creature name is passed
            // twice.
            var export = new
            {
                exportedUtc = DateTime.UtcNow.ToString("o"),
                spawns = UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None)
                    .SelectMany(s => s.m_spawners).Distinct()
                    .Select(d => new { prefab = d.m_prefab.name, biome = d.m_biome.ToString(), maxSpawned = d.m_maxSpawned, requiredGlobalKey = d.m_requiredGlobalKey }),
                vegetation = (zones != null ? zones.m_vegetation : new List<ZoneSystem.ZoneVegetation>())
                    .Select(v => new { name = v.m_name, prefab = v.m_prefab.name, biome = v.m_biome.ToString() }),
                drops = creaturePrefabs
                    .Select(c => (creature: c, drop: PrefabComponent<CharacterDrop>(scene, c)))
                    .Where(c => c.drop != null)
                    .ToDictionary(c => c.creature, c => c.drop.m_drops
                        .Select(d => new { item = d.m_prefab.name, min = d.m_amountMin, max = d.m_amountMax, chance = d.m_chance })),
                recipes = ObjectDB.instance.m_recipes
                    .Select(r => new { prefab = r.m_item.gameObject.name, kind = "item", amount = r.m_amount, resources = Requirements(r.m_resources) })
                    .Concat(piecePrefabs
                        .Select(p => (prefab: p, piece: PrefabComponent<Piece>(scene, p)))
                        .Where(p => p.piece != null)
                        .Select(p => new { p.prefab, kind = "piece", amount = 1, resources = Requirements(p.piece.m_resources) })),
                locations = (zones != null ? zones.GetLocationList() : Enumerable.Empty<ZoneSystem.LocationInstance>())
                    .Select(l => new { prefab = l.m_location.m_prefabName, x = l.m_position.x, z = l.m_position.z, biome = WorldGenerator.instance?.GetBiome(l.m_position).ToString() }),
            };
            // Missing folders are created first, so the write does not fail in a new location, and
            // the file is then replaced whole.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(export, Formatting.Indented));
            return path;
        }

        /// <summary>
        /// Returns null when there is no scene, no such prefab or no such component; the callers
        /// drop those names.
        /// </summary>
        private static T PrefabComponent<T>(ZNetScene scene, string prefab) where T : Component
        {
            GameObject go = scene != null ? scene.GetPrefab(prefab) : null;
            return go != null ? go.GetComponent<T>() : null;
        }

        /// <summary>
        /// Maps each requirement to its item's object name and amount, so every entry needs
        /// m_resItem set.
        /// </summary>
        private static IEnumerable<object> Requirements(Piece.Requirement[] requirements) =>
            requirements.Select(r => new { item = r.m_resItem.gameObject.name, amount = r.m_amount });
    }
}
