using System.Collections.Generic;
using Newtonsoft.Json;

namespace WhisperOfTheWorld.Content.Models
{
    /// <summary>The root of a pack file: its quests and the places it describes.</summary>
    public sealed class QuestPack
    {
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; }
        [JsonProperty("packId")] public string PackId { get; set; }
        [JsonProperty("revision")] public int Revision { get; set; }
        [JsonProperty("quests")] public List<QuestTemplate> Quests { get; set; }
        [JsonProperty("opportunities")] public List<OpportunityDefinition> Opportunities { get; set; } = new List<OpportunityDefinition>();
    }
}
