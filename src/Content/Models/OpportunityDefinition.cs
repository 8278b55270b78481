using System.Collections.Generic;
using Newtonsoft.Json;

namespace WhisperOfTheWorld.Content.Models
{
    public enum SiteKind
    {
        Location,
        DungeonEntrance,
        Structure
    }

    /// <summary>A kind of place a pack describes (path <c>opportunities[i]</c>).</summary>
    public sealed class OpportunityDefinition
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("titleKey")] public string TitleKey { get; set; }
        [JsonProperty("descriptionKey")] public string DescriptionKey { get; set; }
        [JsonProperty("kinds")] public List<SiteKind> Kinds { get; set; }
        /// <summary>Prefab names, each optionally ending in '*', or "*" for any.</summary>
        [JsonProperty("targets")] public List<string> Targets { get; set; }
        [JsonProperty("requiredGlobalKeys")] public List<string> RequiredGlobalKeys { get; set; } = new List<string>();
        /// <summary>The place quest started by accepting the place; none only records it.</summary>
        [JsonProperty("quest")] public string Quest { get; set; }
        [JsonProperty("cooldownDays")] public float? CooldownDays { get; set; }

        /// <summary>Set by the loader to the pack the place came from.</summary>
        [JsonIgnore] public string PackId { get; set; }
    }
}
