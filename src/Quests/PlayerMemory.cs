using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WhisperOfTheWorld.Quests;

/// <summary>
/// Everything the mod remembers about one character.
///
/// Progress lives in <see cref="Counters"/>, keyed by <see cref="MemoryKeys"/>. Adding a new kind
/// of progress never changes this file's schema.
/// </summary>
public sealed class PlayerMemory
{
    /// <summary>How many chronicle entries are kept. The oldest is dropped first.</summary>
    public const int MaxChronicle = 200;

    /// <summary>How many falls are remembered.</summary>
    public const int MaxFalls = 10;

    /// <summary>How many sightings are kept at once.</summary>
    public const int MaxRumors = 20;

    /// <summary>
    /// Keys come from MemoryKeys.Of and compare ordinally, so kill:Boar and kill:boar are separate
    /// counters, unlike the case-insensitive Biomes.
    /// </summary>
    [JsonProperty("counters")]
    public Dictionary<string, int> Counters { get; set; } =
        new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>Game seconds inside each biome.</summary>
    [JsonProperty("biomes")]
    public Dictionary<string, double> Biomes { get; set; } =
        new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Opportunities already seen, so nothing greets a character twice.</summary>
    [JsonProperty("visited")]
    public HashSet<string> Visited { get; set; } =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Oldest first. Only Remember enforces MaxChronicle; adding to the list directly skips the
    /// cap.
    /// </summary>
    [JsonProperty("chronicle")]
    public List<ChronicleEntry> Chronicle { get; set; } = new List<ChronicleEntry>();

    /// <summary>
    /// Free-form string values under ordinal, case-sensitive keys.
    /// </summary>
    [JsonProperty("flags")]
    public Dictionary<string, string> Flags { get; set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The next time a rumor may start, in game seconds.</summary>
    [JsonProperty("nextRumorAt")]
    public double NextRumorAt { get; set; }

    /// <summary>Places the mod remembers for this character.</summary>
    [JsonProperty("places")]
    public List<RememberedPlace> Places { get; set; } = new List<RememberedPlace>();

    /// <summary>Echoes already felt, so nothing is echoed twice.</summary>
    [JsonProperty("echoed")]
    public Dictionary<string, double> Echoed { get; set; } =
        new Dictionary<string, double>(StringComparer.Ordinal);

    /// <summary>Where this character has died.</summary>
    [JsonProperty("falls")]
    public List<FallSite> Falls { get; set; } = new List<FallSite>();

    /// <summary>Sightings not yet found.</summary>
    [JsonProperty("rumors")]
    public List<Rumor> Rumors { get; set; } = new List<Rumor>();

    /// <summary>The counter under a key, or 0 when it has none.</summary>
    public int Get(string key)
    {
        // A null key reads as 0 here, because TryGetValue would throw on it.
        if (key == null || !Counters.TryGetValue(key, out var value))
            return 0;
        return value;
    }

    /// <summary>Raises a counter by a non-negative amount and returns its new value.</summary>
    public int Add(string key, int amount)
    {
        // Negative amounts add nothing, so this method never lowers a counter. A null key still
        // gets 0 from Get but then throws on the dictionary write below.
        var value = Get(key) + Math.Max(0, amount);
        // The entry is written even for an amount of 0, so the key exists afterwards.
        Counters[key] = value;
        return value;
    }

    /// <summary>Adds a chronicle entry, dropping the oldest past <see cref="MaxChronicle"/>.</summary>
    public void Remember(ChronicleKind kind, string target, int count, double at)
    {
        // New entries go to the end, so the front is always the oldest. At 201 entries one is
        // removed; a list loaded with 250 is cut back to 200 on the next call.
        Chronicle.Add(new ChronicleEntry { At = at, Kind = kind, Target = target, Count = count });
        if (Chronicle.Count > MaxChronicle)
            Chronicle.RemoveRange(0, Chronicle.Count - MaxChronicle);
    }
}

/// <summary>A place recognized in the world — a site, or an opportunity.</summary>
public sealed class RememberedPlace
{
    /// <summary>
    /// These JSON names are the saved schema. Renaming a property keeps old saves readable;
    /// changing a name string leaves saved values unread.
    /// </summary>
    [JsonProperty("site")] public string SiteId { get; set; }
    [JsonProperty("opportunity")] public string OpportunityId { get; set; }
    [JsonProperty("x")] public float X { get; set; }
    [JsonProperty("z")] public float Z { get; set; }
    /// <summary>
    /// Stored under "at", like the time fields of the other records.
    /// </summary>
    [JsonProperty("at")] public double ClearedAt { get; set; }
}

/// <summary>Where a death happened.</summary>
public sealed class FallSite
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("biome")] public string Biome { get; set; }
    [JsonProperty("x")] public float X { get; set; }
    [JsonProperty("z")] public float Z { get; set; }
    [JsonProperty("at")] public double At { get; set; }

    [JsonProperty("done")] public bool Done { get; set; }

    /// <summary>How the character fell.</summary>
    [JsonProperty("cause")] public string Cause { get; set; }

    /// <summary>The creature's name.</summary>
    [JsonProperty("killer")] public string Killer { get; set; }

    /// <summary>The creature's raw prefab name.</summary>
    [JsonProperty("killerToken")] public string KillerToken { get; set; }

    /// <summary>The killing creature's health.</summary>
    [JsonProperty("killerHealth")] public float KillerHealth { get; set; }

    /// <summary>The killing creature's identifier.</summary>
    [JsonProperty("killerZdo")] public string KillerZdo { get; set; }
}

/// <summary>A sighted place that has not yet been found.</summary>
public sealed class Rumor
{
    [JsonProperty("site")] public string SiteId { get; set; }
    [JsonProperty("opportunity")] public string OpportunityId { get; set; }
    [JsonProperty("x")] public float X { get; set; }
    [JsonProperty("z")] public float Z { get; set; }
    [JsonProperty("at")] public double At { get; set; }
    [JsonProperty("found")] public bool Found { get; set; }
}

/// <summary>One thing the character did, and when.</summary>
public sealed class ChronicleEntry
{
    [JsonProperty("at")] public double At { get; set; }
    /// <summary>
    /// Newtonsoft.Json writes an enum as its number unless a string converter is configured, so
    /// reordering ChronicleKind members can change the meaning of saved entries.
    /// </summary>
    [JsonProperty("kind")] public ChronicleKind Kind { get; set; }
    [JsonProperty("target")] public string Target { get; set; }
    [JsonProperty("count")] public int Count { get; set; }
}

/// <summary>The counter namespaces. Kept as strings in the file, never as numbers, so that new
/// targets are just new keys.</summary>
public static class MemoryKeys
{
    /// <summary>Kills, keyed by creature name.</summary>
    public const string Kill = "kill";

    /// <summary>Construction, keyed by piece name.</summary>
    public const string Build = "build";

    /// <summary>Crafting, keyed by item name.</summary>
    public const string Craft = "craft";

    /// <summary>Deaths.</summary>
    public const string Death = "death";

    /// <summary>Falls.</summary>
    public const string Fall = "fall";

    /// <summary>Exploration, keyed by site identifier.</summary>
    public const string Visit = "visit";

    /// <summary>Activities carried to their end, keyed by opportunity identifier.</summary>
    public const string Clear = "clear";

    /// <summary>Seconds inside a biome, keyed by biome name.</summary>
    public const string Biome = "biome";

    /// <summary>Bosses defeated.</summary>
    public const string Boss = "boss";

    /// <summary>Quests, keyed by quest identifier.</summary>
    public const string Quest = "quest";

    /// <summary>
    /// Not listed in Namespaces.
    /// </summary>
    public const string Any = "any";

    /// <summary>The key for a namespace and a target within it.</summary>
    public static string Of(string ns, string target)
    {
        // Kill and Boar give kill:Boar. Case is kept, and a null target concatenates as empty,
        // giving kill:.
        return ns + ":" + target;
    }

    /// <summary>Every namespace a quest may inspect.</summary>
    public static readonly string[] Namespaces =
        { Kill, Build, Craft, Death, Visit, Clear, Biome, Boss, Quest };

    /// <summary>The thresholds worth naming when a count crosses one.</summary>
    public static readonly int[] KillMilestones = { 10, 50, 100, 250, 500, 1000 };

    /// <summary>
    /// Read through MilestoneReached, like KillMilestones.
    /// </summary>
    public static readonly int[] ExploreMilestones = { 5, 10, 25, 50, 100 };

    /// <summary>The highest threshold crossed between two values, or 0 if none is.</summary>
    public static int MilestoneReached(int[] steps, int before, int after)
    {
        // Only steps strictly above before and at or below after count, so a value already sitting
        // on a step does not reach it again. With KillMilestones, going from 45 to 120 crosses 50
        // and 100 and returns 100. DefaultIfEmpty keeps Max from throwing when nothing is crossed,
        // and step order does not matter.
        return steps.Where(s => before < s && after >= s).DefaultIfEmpty(0).Max();
    }
}
