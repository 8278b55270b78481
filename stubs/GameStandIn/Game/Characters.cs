// Stand-in for Valheim (assembly_valheim): characters, players, hits, skills, kills and stats.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, Fall, Drowning, Water, Burning, CinderFire, Freezing, Poisoned, Impact, Tree, Structural, Stalagtite }

    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public int m_bossOrder;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public bool m_tamed;

    private ZNetView m_nview;
    private HitData m_lastHit;
    private float health;
    private bool dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        health = m_health;
        s_characters.Add(this);
    }

    /// <summary>Every live character (dead and destroyed ones leave it).</summary>
    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    /// <summary>Dungeons lie far above the ground; a point up there is inside one.</summary>
    public static bool InInterior(Vector3 position) => position.y > Location.InteriorMinHeight;

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public float GetHealth() => health;
    public float GetMaxHealth() => m_health;
    public bool IsDead() => dead;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsPlayer() => this is Player;
    public virtual Skills GetSkills() => null;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    /// <summary>Takes a hit; the attacker's skill rises, and the character dies at zero health.</summary>
    public void Damage(HitData hit)
    {
        if (dead) return;
        m_lastHit = hit;
        // Damage comes straight off health here, with no armour, resistances or blocking, which
        // Valheim applies first. The skill rise on the next line is also done here, where Valheim
        // raises weapon skills in the attacker's own attack.
        health -= hit.m_damage;
        if (hit.m_skill != Skills.SkillType.None) hit.GetAttacker()?.RaiseSkill(hit.m_skill);
        if (health <= 0f) OnDeath();
    }

    /// <summary>Host: a dead character lives again with full health.</summary>
    protected void Revive()
    {
        dead = false;
        health = m_health;
        m_lastHit = null;
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    protected void SetDead()
    {
        dead = true;
        health = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        SetDead();
        s_characters.Remove(this);
        if (m_lastHit?.GetAttacker() is Player && Game.instance != null)
            Game.instance.RegisterKill(m_name, m_boss ? m_bossOrder : 0);
        Destroy(gameObject);
    }
}

/// <summary>What a creature leaves when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>Holds an item of the inventory in the right hand.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.GetAllItems().Contains(item)) return false;
        // This stub puts any item in the right hand, while Valheim picks the slot from the item's
        // type, such as helmet, shield or two-handed weapon.
        m_rightItem = item;
        return true;
    }

    /// <summary>Takes a dropped item from the ground into the inventory; false when it does not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)) return false;
        drop.m_itemData.m_pickedUp = true;
        m_inventory.AddItem(drop.m_itemData);
        Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private const float SenseRange = 20f;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private Skills m_skills;
    private long m_playerID;
    private string m_playerName;

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills();
    }

    /// <summary>Host: the local player enters the world at the position.</summary>
    public static Player Spawn(string name, long playerID, Vector3 position)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.m_name = name;
        player.m_faction = Faction.Players;
        player.m_health = 25f;
        player.m_playerID = playerID;
        player.m_playerName = name;
        ZNetScene.SendAwake(go);
        m_localPlayer = player;
        return player;
    }

    /// <summary>Host: the dead player rises again at the position.</summary>
    public void Respawn(Vector3 position)
    {
        // In this stub the same object is revived in place with its inventory. Valheim destroys a
        // dead player's object, usually leaving a tombstone with its items, and spawns a new
        // Player.
        Revive();
        transform.position = position;
    }

    /// <summary>A hostile creature within sensing range has noticed the player.</summary>
    public bool IsSensed() => GetAllCharacters().Exists(c => !c.IsPlayer() && !c.IsDead() && !c.IsTamed()
        && c.m_faction != Faction.AnimalsVeg && Vector3.Distance(c.transform.position, transform.position) <= SenseRange);

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override Skills GetSkills() => m_skills;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public Heightmap.Biome GetCurrentBiome() =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None;

    public BiomeSector GetCurrentBiomeData() => WorldGenerator.instance?.GetBiomeSector(transform.position.x, transform.position.z);

    /// <summary>The player falls and stays in the world, dead, until it respawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() => SetDead();
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride, All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    private const float MaxLevel = 100f;
    private readonly Dictionary<SkillType, Skill> skills = new Dictionary<SkillType, Skill>();

    public float GetSkillLevel(SkillType skillType) => skills.TryGetValue(skillType, out var s) ? s.m_level : 0f;
    public List<Skill> GetSkillList() => new List<Skill>(skills.Values);

    /// <summary>Adds to the skill's accumulator; a full accumulator is one level more, up to 100.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || skillType == SkillType.All) return;
        if (!skills.TryGetValue(skillType, out var skill))
            skills[skillType] = skill = new Skill { m_info = new SkillDef { m_skill = skillType } };
        if (skill.m_level >= MaxLevel) return;
        skill.m_accumulator += skill.m_info.m_increseStep * factor;
        float need = Mathf.Pow(Mathf.Floor(skill.m_level + 1f), 1.5f) * 0.5f + 0.5f;
        if (skill.m_accumulator < need) return;
        skill.m_level = Mathf.Min(MaxLevel, skill.m_level + 1f);
        skill.m_accumulator = 0f;
    }
}

public class PlayerProfile
{
    public readonly Dictionary<string, float> m_enemyStats = new Dictionary<string, float>();
    public readonly Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    public readonly Dictionary<string, float> m_buildStats = new Dictionary<string, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatItemCraft(string name, float amount, bool cheated) => Add(m_itemCraftStats, name, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatBuildPiecePlaced(string name, float amount, bool cheated) => Add(m_buildStats, name, amount);

    internal static void Add(Dictionary<string, float> stats, string name, float amount)
    {
        stats.TryGetValue(name, out float current);
        stats[name] = current + amount;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static Action m_playerInitialSpawn;

    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    internal void RegisterKill(string enemyName, int bossNumber) => RPC_RegisterKill(0L, enemyName, bossNumber, 0, 1, false);

    /// <summary>Counts the kill; a boss's death sets its defeat key for the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RegisterKill(long sender, string enemyName, int bossNumber, int modifiers, int attackers, bool cheatsUsed)
    {
        PlayerProfile.Add(m_playerProfile.m_enemyStats, enemyName, 1f);
        var boss = ZNetScene.instance?.m_prefabs.Find(p => p != null && p.GetComponent<Character>() is Character c && c.m_boss && c.m_name == enemyName);
        string key = boss != null ? boss.GetComponent<Character>().m_defeatSetGlobalKey : null;
        if (!string.IsNullOrEmpty(key)) ZoneSystem.instance?.SetGlobalKey(key);
    }
}
