// Stand-in for Valheim (assembly_valheim): locations and their dungeons, spawners, pieces, zones,
// biomes and the day/night clock.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Heightmap
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }
}

/// <summary>A named region of one biome: a circle on the map.</summary>
public class BiomeSector
{
    public string m_name;
    public Heightmap.Biome m_biome;
    public float m_x, m_z, m_radius;

    public override string ToString() => m_name;
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }

    public readonly List<BiomeSector> m_sectors = new List<BiomeSector>();
    /// <summary>The biome where no sector lies.</summary>
    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Ocean;

    public static WorldGenerator Initialize() => instance = new WorldGenerator();

    public void AddSector(string name, Heightmap.Biome biome, float x, float z, float radius) =>
        m_sectors.Add(new BiomeSector { m_name = name, m_biome = biome, m_x = x, m_z = z, m_radius = radius });

    /// <summary>The smallest sector that holds the point, or null.</summary>
    public BiomeSector GetBiomeSector(float wx, float wy) => m_sectors
        .Where(s => Utils.DistanceXZ(new Vector3(s.m_x, 0f, s.m_z), new Vector3(wx, 0f, wy)) <= s.m_radius)
        .OrderBy(s => s.m_radius).FirstOrDefault();

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy) => GetBiomeSector(wx, wy)?.m_biome ?? m_defaultBiome;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200;
    /// <summary>The weather now.</summary>
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };

    private void Awake() => instance = this;

    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    private static double DayLength => instance != null ? instance.m_dayLengthSec : 1200.0;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public int GetDay() => (int)(Now / DayLength);
    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction() => (float)(Now % DayLength / DayLength);

    public static bool IsNight()
    {
        float f = instance != null ? instance.GetDayFraction() : 0.5f;
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsDay() => !IsNight();

    /// <summary>Sleep: the clock jumps to the next morning (a quarter into the day).</summary>
    public void SkipToMorning() =>
        ZNet.instance.SetNetTime((System.Math.Floor(Now / DayLength - 0.25) + 1.25) * DayLength);
}

/// <summary>A kind of weather.</summary>
public class EnvSetup
{
    public string m_name = "";
}

/// <summary>What spawns in the wild, biome by biome.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public string m_requiredGlobalKey = "";
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
}

public class ZoneSystem : MonoBehaviour
{
    /// <summary>What grows or lies in the wild, biome by biome.</summary>
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    public class ZoneLocation
    {
        public string m_prefabName;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    private readonly HashSet<string> globalKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    /// <summary>Every location the world generated, loaded or not.</summary>
    public readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => globalKeys.Contains(name);
    public void SetGlobalKey(string name)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer()) ZNet.instance.SendGlobalKey(name);
        else globalKeys.Add(name);
    }

    /// <summary>Client: the server's keys replace this world's.</summary>
    internal void ResetGlobalKeys(IEnumerable<string> keys)
    {
        globalKeys.Clear();
        globalKeys.UnionWith(keys);
    }

    public List<string> GetGlobalKeys() => globalKeys.ToList();

    public IEnumerable<LocationInstance> GetLocationList() => m_locationInstances;

    public void RegisterLocation(string prefabName, Vector3 position) => m_locationInstances.Add(
        new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = position });
}

/// <summary>A dungeon door.</summary>
public class Teleport : MonoBehaviour
{
}

public class Location : MonoBehaviour
{
    /// <summary>A location's dungeon lies this far above it.</summary>
    public const float InteriorHeight = 5000f;
    internal const float InteriorMinHeight = 4000f;
    private const float ZoneSize = 64f;

    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;

    private void Awake() => s_allLocations.Add(this);

    /// <summary>Host: a loaded location of the world (with a door when it has a dungeon), also in the zone system's list.</summary>
    public static Location Create(string prefabName, Vector3 position, float exteriorRadius, bool hasInterior)
    {
        var go = new GameObject(prefabName + "(Clone)");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var location = go.AddComponent<Location>();
        location.m_exteriorRadius = exteriorRadius;
        location.m_hasInterior = hasInterior;
        if (hasInterior)
        {
            var door = new GameObject("Entrance");
            door.transform.position = position;
            door.transform.SetParent(go.transform);
            door.AddComponent<Teleport>();
        }
        ZNetScene.SendAwake(go);
        ZoneSystem.instance?.RegisterLocation(prefabName, position);
        return location;
    }

    /// <summary>Where the dungeon of this location starts.</summary>
    public Vector3 GetInteriorPosition() => transform.position + new Vector3(0f, InteriorHeight, 0f);

    /// <summary>The location whose area (or, in a dungeon, whose zone) holds the point.</summary>
    public static Location GetLocation(Vector3 point)
    {
        if (Character.InInterior(point)) return GetZoneLocation(point);
        return s_allLocations.FirstOrDefault(l => l != null && Utils.DistanceXZ(l.transform.position, point) <= l.m_exteriorRadius);
    }

    /// <summary>The location in the same 64 m zone as the point.</summary>
    public static Location GetZoneLocation(Vector3 point) =>
        s_allLocations.FirstOrDefault(l => l != null && Zone(l.transform.position) == Zone(point));

    private static (int, int) Zone(Vector3 p) =>
        ((int)Mathf.Floor((p.x + ZoneSize / 2f) / ZoneSize), (int)Mathf.Floor((p.z + ZoneSize / 2f) / ZoneSize));
}

public class CreatureSpawner : MonoBehaviour
{
    private static readonly List<CreatureSpawner> m_creatureSpawners = new List<CreatureSpawner>();

    public GameObject m_creaturePrefab;
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public string m_requiredGlobalKey = "";
    public string m_blockingGlobalKey = "";
    public int m_spawnGroupID;
    public int m_maxGroupSpawned = 1;
    public float m_spawnerWeight = 1f;

    private GameObject spawned;
    private bool everSpawned;
    private double diedAt = -1.0;

    private void Awake() => m_creatureSpawners.Add(this);

    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    /// <summary>Its creature is alive, or it waits to respawn (forever when it spawns only once).</summary>
    private bool HasSpawned()
    {
        if (spawned != null) return true;
        if (!everSpawned) return false;
        if (m_respawnTimeMinuts <= 0f) return true;
        if (diedAt < 0.0) diedAt = Now;
        return Now < diedAt + m_respawnTimeMinuts * 60.0;
    }

    /// <summary>Host, every frame: each idle spawner near a player spawns its creature when time and keys allow.</summary>
    public static void UpdateSpawners()
    {
        m_creatureSpawners.RemoveAll(s => s == null);
        foreach (var s in m_creatureSpawners.ToList())
            if (s.gameObject.activeInHierarchy && s.m_creaturePrefab != null && s.CanSpawn()) s.Spawn();
    }

    private bool CanSpawn()
    {
        var zs = ZoneSystem.instance;
        if (HasSpawned() || !(m_spawnAtDay && EnvMan.IsDay() || m_spawnAtNight && EnvMan.IsNight())) return false;
        if (!string.IsNullOrEmpty(m_requiredGlobalKey) && (zs == null || !zs.GetGlobalKey(m_requiredGlobalKey))) return false;
        if (!string.IsNullOrEmpty(m_blockingGlobalKey) && zs != null && zs.GetGlobalKey(m_blockingGlobalKey)) return false;
        if (m_spawnGroupID != 0 && m_maxGroupSpawned > 0 &&
            m_creatureSpawners.Count(o => o.m_spawnGroupID == m_spawnGroupID && o.HasSpawned()) >= m_maxGroupSpawned) return false;
        var positions = (ZNet.instance != null ? ZNet.instance.GetPeers().Select(p => p.m_refPos) : Enumerable.Empty<Vector3>()).ToList();
        if (Player.m_localPlayer != null) positions.Add(Player.m_localPlayer.transform.position);
        return positions.Any(p => Vector3.Distance(p, transform.position) <= m_triggerDistance);
    }

    private void Spawn()
    {
        spawned = ZNetScene.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        everSpawned = true;
        diedAt = -1.0;
    }
}

public class Piece : MonoBehaviour
{
    /// <summary>An item and how many of it a build or a recipe takes.</summary>
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;

    private void Awake() => s_allPieces.Add(this);

    public void SetCreator(long uid) => m_creator = uid;
    public bool IsPlacedByPlayer() => m_creator != 0L;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        s_allPieces.RemoveAll(x => x == null);
        pieces.AddRange(s_allPieces.Where(x => Vector3.Distance(x.transform.position, p) <= radius));
    }
}
