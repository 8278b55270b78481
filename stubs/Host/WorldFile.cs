// Host program (the game's part): the world file and the building of that world into the game's stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace WhisperOfTheWorld.Host
{
    /// <summary>The world as world.json describes it.</summary>
    public sealed class WorldFile
    {
        public string Name = "Midgard";
        public long Uid = 1;
        public long DayLengthSeconds = 1800;
        public int StartDay;
        public float StartHour = 8f;
        public List<BiomeRegion> Biomes = new List<BiomeRegion>();
        public List<ItemPrefab> Items = new List<ItemPrefab>();
        public List<CreaturePrefab> Creatures = new List<CreaturePrefab>();
        public List<PiecePrefab> Pieces = new List<PiecePrefab>();
        public List<LocationEntry> Locations = new List<LocationEntry>();
        public List<StructureEntry> Structures = new List<StructureEntry>();
        /// <summary>What spawns in the wild and what grows there, biome by biome.</summary>
        public List<WildSpawn> Spawns = new List<WildSpawn>();
        public List<Vegetation> Vegetations = new List<Vegetation>();
        public PlayerStart Player = new PlayerStart();
        /// <summary>English names of the game's own tokens, keys without '$'.</summary>
        public Dictionary<string, string> Words = new Dictionary<string, string>();

        public sealed class BiomeRegion { public string Name; public Heightmap.Biome Biome; public float X, Z, Radius; }
        public sealed class ItemPrefab
        {
            public string Prefab, Token, English;
            public int Stack = 1;
            public Skills.SkillType Skill;
            /// <summary>Crafted: this many per craft from these resources (item prefab: amount).</summary>
            public int RecipeAmount = 1;
            public Dictionary<string, int> Recipe;
        }
        public sealed class CreaturePrefab
        {
            public string Prefab, Token, English, BossKey;
            public float Health = 10f;
            public Character.Faction Faction = Character.Faction.ForestMonsters;
            public bool Boss;
            public int BossOrder;
            public List<DropEntry> Drops = new List<DropEntry>();
        }
        public sealed class DropEntry { public string Prefab; public int Min = 1, Max = 1; public float Chance = 1f; }
        public sealed class PiecePrefab { public string Prefab, Token, English; public bool Chest; public Dictionary<string, int> Resources = new Dictionary<string, int>(); }
        public sealed class LocationEntry
        {
            public string Prefab;
            public float X, Z, Radius = 20f;
            public bool Dungeon;
            public List<SpawnerEntry> Spawners = new List<SpawnerEntry>();
            public List<ChestEntry> Chests = new List<ChestEntry>();
        }
        /// <summary>Positions of spawners and chests are offsets from their location; interior ones lie in its dungeon.</summary>
        public sealed class SpawnerEntry
        {
            public string Creature;
            public float X, Z;
            public bool Interior, Day = true, Night = true;
            public float RespawnMinutes;
        }
        public sealed class ChestEntry { public float X, Z; public bool Interior; public List<ItemStack> Items = new List<ItemStack>(); }
        public sealed class ItemStack { public string Prefab; public int Amount = 1; public bool Equip; }
        public sealed class StructureEntry { public string Piece; public float X, Z; }
        public sealed class WildSpawn { public string Creature, Key = ""; public Heightmap.Biome Biome; public int Max = 1; }
        public sealed class Vegetation { public string Name, Prefab; public Heightmap.Biome Biome; }
        public sealed class PlayerStart
        {
            public string Name = "Viking";
            public long Id = 1;
            public float X, Z;
            public List<ItemStack> Items = new List<ItemStack>();
            /// <summary>Skill levels the character starts with.</summary>
            public Dictionary<Skills.SkillType, float> Skills = new Dictionary<Skills.SkillType, float>();
        }

        public static WorldFile Load(string path) =>
            JsonConvert.DeserializeObject<WorldFile>(File.ReadAllText(path), new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Error,
                Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
            });

        public Vector3 StartPosition => new Vector3(Player.X, 0f, Player.Z);

        /// <summary>The game's database: every prefab as an inactive GameObject (the game keeps its prefabs out of the scene).</summary>
        public void BuildPrefabs(ObjectDB objectDb, ZNetScene scene, List<GameObject> prefabs)
        {
            foreach (var word in Words) Localization.instance.AddWord(word.Key, word.Value);
            foreach (var i in Items)
            {
                var go = Prefab(i.Prefab, i.Token, i.English, prefabs);
                var drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = i.Token, m_maxStackSize = i.Stack, m_skillType = i.Skill };
                drop.m_itemData.m_dropPrefab = go;
                objectDb.m_items.Add(go);
                scene.m_prefabs.Add(go);
            }
            foreach (var c in Creatures)
            {
                var character = Prefab(c.Prefab, c.Token, c.English, prefabs).AddComponent<Character>();
                character.m_name = c.Token;
                character.m_health = c.Health;
                character.m_faction = c.Faction;
                character.m_boss = c.Boss;
                character.m_bossOrder = c.BossOrder;
                character.m_defeatSetGlobalKey = c.BossKey ?? "";
                scene.m_prefabs.Add(character.gameObject);
            }
            foreach (var p in Pieces)
            {
                var go = Prefab(p.Prefab, p.Token, p.English, prefabs);
                go.AddComponent<Piece>().m_name = p.Token;
                if (p.Chest) go.AddComponent<Container>().m_name = p.English;
                scene.m_prefabs.Add(go);
            }

            ItemDrop Item(string name) => objectDb.GetItemPrefab(name)?.GetComponent<ItemDrop>() ?? throw new InvalidDataException($"no item prefab '{name}'");
            Piece.Requirement[] Needs(Dictionary<string, int> resources) =>
                resources.Select(r => new Piece.Requirement { m_resItem = Item(r.Key), m_amount = r.Value }).ToArray();
            foreach (var i in Items.Where(i => i.Recipe != null))
                objectDb.m_recipes.Add(new Recipe { m_item = Item(i.Prefab), m_amount = i.RecipeAmount, m_resources = Needs(i.Recipe) });
            foreach (var p in Pieces) scene.GetPrefab(p.Prefab).GetComponent<Piece>().m_resources = Needs(p.Resources);
            foreach (var c in Creatures.Where(c => c.Drops.Count > 0))
                scene.GetPrefab(c.Prefab).AddComponent<CharacterDrop>().m_drops = c.Drops
                    .Select(d => new CharacterDrop.Drop { m_prefab = Item(d.Prefab).gameObject, m_amountMin = d.Min, m_amountMax = d.Max, m_chance = d.Chance }).ToList();
            foreach (var v in Vegetations.Where(v => scene.GetPrefab(v.Prefab) == null))
                scene.m_prefabs.Add(Prefab(v.Prefab, null, null, prefabs));
        }

        private static GameObject Prefab(string name, string token, string english, List<GameObject> prefabs)
        {
            if (token != null && english != null) Localization.instance.AddWord(token.TrimStart('$'), english);
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            prefabs.Add(go);
            return go;
        }

        /// <summary>The generated world: biomes, locations with their spawners and chests, and world structures.</summary>
        public void BuildWorld(ZNetScene scene, SpawnSystem wild)
        {
            var generator = WorldGenerator.Initialize();
            foreach (var b in Biomes) generator.AddSector(b.Name, b.Biome, b.X, b.Z, b.Radius);
            foreach (var s in Spawns)
                wild.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = Creature(scene, s.Creature, "spawn"), m_biome = s.Biome, m_maxSpawned = s.Max, m_requiredGlobalKey = s.Key });
            foreach (var v in Vegetations)
                ZoneSystem.instance.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = v.Name, m_prefab = scene.GetPrefab(v.Prefab), m_biome = v.Biome });

            foreach (var l in Locations)
            {
                var location = Location.Create(l.Prefab, new Vector3(l.X, 0f, l.Z), l.Radius, l.Dungeon);
                Vector3 Place(float x, float z, bool interior) =>
                    (interior ? location.GetInteriorPosition() : location.transform.position) + new Vector3(x, 0f, z);
                foreach (var s in l.Spawners)
                {
                    var go = Child(location, "Spawner_" + s.Creature, Place(s.X, s.Z, s.Interior));
                    var spawner = go.AddComponent<CreatureSpawner>();
                    spawner.m_creaturePrefab = Creature(scene, s.Creature, l.Prefab);
                    spawner.m_spawnAtDay = s.Day;
                    spawner.m_spawnAtNight = s.Night;
                    spawner.m_respawnTimeMinuts = s.RespawnMinutes;
                    ZNetScene.SendAwake(go);
                }
                foreach (var c in l.Chests)
                {
                    var go = Child(location, "TreasureChest", Place(c.X, c.Z, c.Interior));
                    go.AddComponent<ZNetView>();
                    go.AddComponent<Container>();
                    ZNetScene.SendAwake(go);
                    var inventory = go.GetComponent<Container>().GetInventory();
                    foreach (var i in c.Items)
                        if (inventory.AddItem(i.Prefab, i.Amount, 1, 0, 0L, "", false, false) == null)
                            throw new InvalidDataException($"{l.Prefab}: chest item '{i.Prefab}' is unknown or does not fit");
                }
            }

            foreach (var s in Structures)
            {
                var prefab = scene.GetPrefab(s.Piece) ?? throw new InvalidDataException($"structure: no piece prefab '{s.Piece}'");
                ZNetScene.Instantiate(prefab, new Vector3(s.X, 0f, s.Z), Quaternion.identity);
            }
        }

        private static GameObject Creature(ZNetScene scene, string name, string where) =>
            scene.GetPrefab(name) is GameObject go && go.GetComponent<Character>() != null ? go : throw new InvalidDataException($"{where}: no creature prefab '{name}'");

        private static GameObject Child(Location location, string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.transform.SetParent(location.transform);
            return go;
        }

        /// <summary>The player's starting belongings and skills.</summary>
        public void Equip(Player player)
        {
            foreach (var i in Player.Items)
                if (Give(player, i.Prefab, i.Amount, 1, i.Equip) == null)
                    throw new InvalidDataException($"player: item '{i.Prefab}' is unknown or does not fit");
            SetSkills(player, Player.Skills);
        }

        /// <summary>Puts a stack of the item into the player's inventory, in hand if asked; null when it is unknown or does not fit.</summary>
        internal static ItemDrop.ItemData Give(Player player, string prefab, int amount, int quality, bool equip)
        {
            var item = player.GetInventory().AddItem(prefab, amount, quality, 0, player.GetPlayerID(), player.GetPlayerName(), false, true);
            // The stack may have joined one already held: the held one goes into the hand.
            if (equip && item != null) player.EquipItem(player.GetInventory().GetAllItems().Find(x => x.m_shared == item.m_shared));
            return item;
        }

        internal static void SetSkills(Player player, Dictionary<Skills.SkillType, float> levels)
        {
            foreach (var s in levels)
            {
                player.GetSkills().RaiseSkill(s.Key, 0f);
                var skill = player.GetSkills().GetSkillList().Find(x => x.m_info.m_skill == s.Key);
                if (skill != null) skill.m_level = s.Value;
            }
        }
    }
}
