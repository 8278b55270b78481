using System.Collections.Generic;
using Newtonsoft.Json;

namespace WhisperOfTheWorld.Content.Models
{
    public enum QuestCategory
    {
        Main,
        Side,
        Dynamic
    }

    /// <summary>A quest definition from a pack (path <c>quests[i]</c>).</summary>
    public sealed class QuestTemplate
    {
        /// <summary>The '@' sources a text argument may name instead of a memory key.</summary>
        public static readonly string[] TextArgSources =
            { "@name", "@mostHunted", "@lastBoss", "@lastBiome", "@lastCleared", "@deadliestBiome" };

        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("revision")] public int Revision { get; set; }
        [JsonProperty("category")] public QuestCategory Category { get; set; }
        [JsonProperty("titleKey")] public string TitleKey { get; set; }
        [JsonProperty("descriptionKey")] public string DescriptionKey { get; set; }
        [JsonProperty("eligibility")] public Eligibility Eligibility { get; set; } = new Eligibility();
        [JsonProperty("generation")] public QuestGeneration Generation { get; set; } = new QuestGeneration();
        /// <summary>Name -> memory key or '@' source, filled into the texts as {name}.</summary>
        [JsonProperty("textArgs")] public Dictionary<string, string> TextArgs { get; set; } = new Dictionary<string, string>();
        [JsonProperty("siteOnly")] public bool SiteOnly { get; set; }
        [JsonProperty("echoOnly")] public bool EchoOnly { get; set; }
        [JsonProperty("echoCauses")] public List<string> EchoCauses { get; set; } = new List<string>();
        [JsonProperty("isAbandonable")] public bool IsAbandonable { get; set; } = true;
        /// <summary>The progression key (a boss global key) completing this quest earns the character.</summary>
        [JsonProperty("grantsProgress")] public string GrantsProgress { get; set; }
        [JsonProperty("stages")] public List<QuestStageDefinition> Stages { get; set; }
        [JsonProperty("rewards")] public List<RewardDefinition> Rewards { get; set; } = new List<RewardDefinition>();
        [JsonProperty("rewardPool")] public List<RewardDefinition> RewardPool { get; set; } = new List<RewardDefinition>();
        [JsonProperty("rewardPicks")] public int RewardPicks { get; set; }

        /// <summary>Set by the loader to the pack the template came from.</summary>
        [JsonIgnore] public string PackId { get; set; }
    }

    /// <summary>How often and how likely a quest is offered.</summary>
    public sealed class QuestGeneration
    {
        [JsonProperty("weight")] public float Weight { get; set; } = 1f;
        [JsonProperty("cooldownDays")] public float CooldownDays { get; set; }
        [JsonProperty("expiresAfterDays")] public float? ExpiresAfterDays { get; set; }
        [JsonProperty("repeatable")] public bool Repeatable { get; set; }
        /// <summary>Narrative quests are announced as a story and preempt the weighted draw.</summary>
        [JsonProperty("narrative")] public bool Narrative { get; set; }
    }

    /// <summary>Who may be offered a quest.</summary>
    public sealed class Eligibility
    {
        [JsonProperty("minProgressionTier")] public int MinProgressionTier { get; set; }
        [JsonProperty("maxProgressionTier")] public int? MaxProgressionTier { get; set; }
        [JsonProperty("biomes")] public List<string> Biomes { get; set; } = new List<string>();
        [JsonProperty("requiresCompleted")] public List<string> RequiresCompleted { get; set; } = new List<string>();
        [JsonProperty("requiredGlobalKeys")] public List<string> RequiredGlobalKeys { get; set; } = new List<string>();
        [JsonProperty("forbiddenGlobalKeys")] public List<string> ForbiddenGlobalKeys { get; set; } = new List<string>();
        [JsonProperty("prerequisitesWaivedBy")] public List<string> PrerequisitesWaivedBy { get; set; } = new List<string>();
        [JsonProperty("memory")] public List<MemoryCondition> Memory { get; set; } = new List<MemoryCondition>();
    }

    /// <summary>A bound on one memory counter ("namespace:target").</summary>
    public sealed class MemoryCondition
    {
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("min")] public int? Min { get; set; }
        [JsonProperty("max")] public int? Max { get; set; }
    }
}
