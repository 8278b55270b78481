/*
 * Plain Newtonsoft.Json data classes for a world's stored quest state. QuestWorldSave is the root,
 * holding world identity, an instance counter, each player's PlayerQuestData and a ledger of
 * reward entries, both dictionaries keyed by string. The JsonProperty names, not the C# property
 * names, fix the stored field names, so renaming a property is harmless but changing a string
 * breaks reading older saves. Property initializers supply the values a fresh object starts with.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using WhisperOfTheWorld.Content.Models;

namespace WhisperOfTheWorld.Quests
{
    /// <summary>
    /// The stored format for quest state — a single JSON document per world.
    ///
    /// A first save starts with <see cref="NextInstance"/> = 1 and an empty <see cref="Ledger"/>.
    /// </summary>
    public sealed class QuestWorldSave
    {
        /// <summary>
        /// New saves take this through the initializer below; a loaded document keeps whatever
        /// number it stored.
        /// </summary>
        public const int CurrentSchema = 1;

        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = CurrentSchema;

        [JsonProperty("generatorVersion")]
        public int GeneratorVersion { get; set; }

        [JsonProperty("worldUid")]
        public long WorldUid { get; set; }

        [JsonProperty("worldName")]
        public string WorldName { get; set; }

        [JsonProperty("nextInstance")]
        public long NextInstance { get; set; } = 1;

        [JsonProperty("players")]
        public Dictionary<string, PlayerQuestData> Players { get; set; } = new Dictionary<string, PlayerQuestData>();

        [JsonProperty("ledger")]
        public Dictionary<string, LedgerEntry> Ledger { get; set; } = new Dictionary<string, LedgerEntry>();
    }

    /// <summary>
    /// One player's entire quest state: quests, cooldowns, counters, discovered sites, recent
    /// claims and memory.
    /// </summary>
    public sealed class PlayerQuestData
    {
        [JsonProperty("playerId")]
        public long PlayerId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("revision")]
        public long Revision { get; set; }

        /// <summary>
        /// double.MinValue marks never, sorting before any real game time for a fresh player; the
        /// same holds for NextAttemptAt and NextSiteOfferAt.
        /// </summary>
        [JsonProperty("lastOfferAt")]
        public double LastOfferAt { get; set; } = double.MinValue;

        [JsonProperty("nextAttemptAt")]
        public double NextAttemptAt { get; set; } = double.MinValue;

        [JsonProperty("activityAt")]
        public double ActivityAt { get; set; }

        [JsonProperty("quests")]
        public List<QuestInstance> Quests { get; set; } = new List<QuestInstance>();

        [JsonProperty("cooldowns")]
        public Dictionary<string, double> Cooldowns { get; set; } = new Dictionary<string, double>();

        [JsonProperty("completed")]
        public Dictionary<string, int> Completed { get; set; } = new Dictionary<string, int>();

        [JsonProperty("bossKills")]
        public Dictionary<string, int> BossKills { get; set; } = new Dictionary<string, int>();

        [JsonProperty("activity")]
        public Dictionary<string, double> Activity { get; set; } = new Dictionary<string, double>();

        [JsonProperty("sites")]
        public Dictionary<string, SiteRecord> Sites { get; set; } = new Dictionary<string, SiteRecord>();

        [JsonProperty("nextSiteOfferAt")]
        public double NextSiteOfferAt { get; set; } = double.MinValue;

        [JsonProperty("recentClaims")]
        public List<string> RecentClaims { get; set; } = new List<string>();

        [JsonProperty("memory")]
        public PlayerMemory Memory { get; set; } = new PlayerMemory();
    }
}
