using System.Collections.Generic;
using Newtonsoft.Json;

namespace WhisperOfTheWorld.Content.Models
{
    public enum StageCompletion
    {
        /// <summary>Every objective must be done.</summary>
        All,
        /// <summary>Any one objective done ends the stage.</summary>
        Any
    }

    public enum ObjectiveType
    {
        Kill,
        Gather,
        Craft,
        Build,
        Explore,
        Survive,
        BossMilestone,
        ReachSite,
        EnterSite,
        LeaveSite,
        OpenChests,
        Loot
    }

    public enum ObjectiveScope
    {
        Party,
        Personal,
        World
    }

    /// <summary>One stage of a quest (path <c>quests[i].stages[k]</c>).</summary>
    public sealed class QuestStageDefinition
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("objectives")] public List<ObjectiveDefinition> Objectives { get; set; }
        [JsonProperty("completion")] public StageCompletion Completion { get; set; }
        /// <summary>The id of the stage that follows; none ends the quest.</summary>
        [JsonProperty("next")] public string Next { get; set; }
    }

    /// <summary>One objective of a stage (path <c>quests[i].stages[k].objectives[m]</c>).</summary>
    public sealed class ObjectiveDefinition
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("type")] public ObjectiveType Type { get; set; }
        [JsonProperty("scope")] public ObjectiveScope Scope { get; set; }
        [JsonProperty("target")] public string Target { get; set; }
        [JsonProperty("required")] public int Required { get; set; }
        [JsonProperty("maxRequired")] public int? MaxRequired { get; set; }
        [JsonProperty("descriptionKey")] public string DescriptionKey { get; set; }
        [JsonProperty("biomes")] public List<string> Biomes { get; set; } = new List<string>();
        [JsonProperty("atSite")] public bool AtSite { get; set; }
        [JsonProperty("scaleToSite")] public bool ScaleToSite { get; set; }

        /// <summary>The ceiling a site-scaled requirement may reach.</summary>
        [JsonIgnore] public int ScaleCap => MaxRequired ?? 100;
    }
}
