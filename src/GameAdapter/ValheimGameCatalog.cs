/*
 * Builds a lookup catalog of items, creatures, building pieces and bosses from the game's live
 * prefab registries, mapping each prefab name to its display token. TryBuild must succeed before
 * the lookups return anything. It fills fresh collections and swaps them in at the end, so a call
 * that returns false leaves the previous contents untouched. Boss entries come from non-player
 * characters that are flagged as bosses and have a defeat key, sorted by boss order. Biome names,
 * skill names and combat skills are static and derived from game enums, and ExportTo writes the
 * current catalog to a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.GameAdapter
{
    /// <summary>Catalog built from the live <see cref="ObjectDB"/>/<see cref="ZNetScene"/> (prefab name + display/localization token).</summary>
    internal sealed class ValheimGameCatalog : IGameCatalog
    {
        private static readonly string[] Biomes = BuildBiomeNames();

        /// <summary>Returns the name of each single-bit biome value.</summary>
        private static string[] BuildBiomeNames()
        {
            return Enum.GetValues(typeof(Heightmap.Biome))
                .Cast<Heightmap.Biome>()
                .Where(b =>
                {
                    int value = (int)b;
                    // Keeps only single-bit values, because value & (value - 1) clears the lowest
                    // set bit. For example, 4 & 3 = 0 is kept, while 6 & 5 = 4 is dropped. Zero is
                    // excluded explicitly.
                    return value != 0 && (value & value - 1) == 0;
                })
                .Select(b => b.ToString())
                .ToArray();
        }

        /// <summary>
        /// Ordinal comparers make prefab lookups exact and case-sensitive.
        /// </summary>
        private Dictionary<string, string> items = new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, string> creatures = new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, string> pieces = new Dictionary<string, string>(StringComparer.Ordinal);
        private List<BossInfo> bosses = new List<BossInfo>();

        /// <summary>
        /// Stays false until the first successful TryBuild and is never reset afterwards.
        /// </summary>
        public bool IsReady { get; private set; }
        public IReadOnlyCollection<string> BiomeNames => Biomes;
        public IReadOnlyList<BossInfo> Bosses => bosses;
        public int ItemCount => items.Count;
        public int CreatureCount => creatures.Count;
        public int PieceCount => pieces.Count;

        public IEnumerable<string> CreaturePrefabs => creatures.Keys;
        public IEnumerable<string> PiecePrefabs => pieces.Keys;

        public bool IsItem(string prefabName) => prefabName != null && items.ContainsKey(prefabName);
        public bool IsCreature(string prefabName) => prefabName != null && creatures.ContainsKey(prefabName);
        public bool IsPiece(string prefabName) => prefabName != null && pieces.ContainsKey(prefabName);
        /// <summary>
        /// Unlike prefab lookups, boss keys are matched case-insensitively, using a linear scan
        /// over the boss list.
        /// </summary>
        public bool IsBossKey(string globalKey) => globalKey != null && bosses.Any(b => string.Equals(b.GlobalKey, globalKey, StringComparison.OrdinalIgnoreCase));

        public string GetItemToken(string prefabName) => Lookup(items, prefabName);
        public string GetCreatureToken(string prefabName) => Lookup(creatures, prefabName);
        public string GetPieceToken(string prefabName) => Lookup(pieces, prefabName);

        /// <summary>
        /// Returns null both for an unknown prefab and for a known prefab whose stored token is
        /// null.
        /// </summary>
        private static string Lookup(Dictionary<string, string> map, string prefab)
            => prefab != null && map.TryGetValue(prefab, out string token) ? token : null;

        public bool TryBuild()
        {
            var objectDb = ObjectDB.instance;
            var scene = ZNetScene.instance;
            // Returns false without touching any state while the registries are missing or the
            // item list is empty, so the caller can simply retry later.
            if (objectDb == null || scene == null || objectDb.m_items == null || objectDb.m_items.Count == 0 || scene.m_prefabs == null)
            {
                return false;
            }

            var newItems = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (GameObject prefab in objectDb.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    continue;
                }
                // A duplicate prefab name overwrites the earlier entry, and the token is null when
                // the item data or its shared data is missing.
                newItems[prefab.name] = drop.m_itemData?.m_shared?.m_name;
            }

            var newCreatures = new Dictionary<string, string>(StringComparer.Ordinal);
            var newPieces = new Dictionary<string, string>(StringComparer.Ordinal);
            var newBosses = new List<BossInfo>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                var character = prefab.GetComponent<Character>();
                // Players are excluded. The creature and piece checks are independent, so one
                // prefab can land in both maps.
                if (character != null && character is not Player)
                {
                    newCreatures[prefab.name] = character.m_name;
                    // A boss entry needs both the boss flag and a non-empty defeat key; a boss
                    // without a key is listed only as a creature.
                    if (character.m_boss && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                    {
                        newBosses.Add(new BossInfo(prefab.name, character.m_name, character.m_defeatSetGlobalKey, character.m_bossOrder));
                    }
                }

                var piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    newPieces[prefab.name] = piece.m_name;
                }
            }

            // Each collection reference is replaced whole, so readers see either the old set or
            // the new one.
            items = newItems;
            creatures = newCreatures;
            pieces = newPieces;
            // Prefab name breaks ties in boss order, which keeps the list deterministic.
            bosses = newBosses.OrderBy(b => b.Order).ThenBy(b => b.Prefab, StringComparer.Ordinal).ToList();
            IsReady = true;
            Log.Info($"Game catalog ready: {items.Count} items, {creatures.Count} creatures, {pieces.Count} pieces, {bosses.Count} bosses.");
            Log.Debug(() => "Bosses: " + string.Join(", ", bosses.Select(b => $"{b.Prefab}(order {b.Order}, key {b.GlobalKey})")));
            return true;
        }

        /// <summary>Skill names (<see cref="Skills.SkillType"/> names) from the game itself, not a hardcoded list.</summary>
        public static readonly string[] SkillNames = Enum.GetNames(typeof(Skills.SkillType))
            .Where(n => n != "None" && n != "All")
            .ToArray();

        /// <summary>The combat skills: weapons, unarmed and magic.</summary>
        public static readonly Skills.SkillType[] CombatSkills =
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
            Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Axes,
            Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Unarmed,
            Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic,
        };

        /// <summary>Writes the entire catalog as indented JSON.</summary>
        public string ExportTo(string path)
        {
            // Entries are sorted by key in ordinal order so repeated exports of the same catalog
            // differ only in the timestamp, which uses the round-trip "o" format.
            var export = new
            {
                exportedUtc = DateTime.UtcNow.ToString("o"),
                valheim = Version.GetVersionString(),
                items = items.OrderBy(k => k.Key, StringComparer.Ordinal).ToDictionary(k => k.Key, k => k.Value),
                creatures = creatures.OrderBy(k => k.Key, StringComparer.Ordinal).ToDictionary(k => k.Key, k => k.Value),
                pieces = pieces.OrderBy(k => k.Key, StringComparer.Ordinal).ToDictionary(k => k.Key, k => k.Value),
                bosses = bosses.Select(b => new { prefab = b.Prefab, token = b.NameToken, globalKey = b.GlobalKey, order = b.Order }),
            };
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // Any existing file at the path is overwritten.
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(export, Formatting.Indented));
            return path;
        }
    }
}
