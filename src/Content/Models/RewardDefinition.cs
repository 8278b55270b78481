/*
 * Maps one reward entry of a pack file onto a plain class through Newtonsoft's JSON property
 * names, and RewardType says which kind of reward an entry is.
 */
using Newtonsoft.Json;

namespace WhisperOfTheWorld.Content.Models
{
    public enum RewardType
    {
        Item,
        Skill
    }

    /// <summary>A reward of a quest (paths <c>quests[i].rewards[r]</c> and <c>quests[i].rewardPool[r]</c>).</summary>
    public sealed class RewardDefinition
    {
        [JsonProperty("id")] public string Id { get; set; }
        /// <summary>
        /// An entry with no type reads as Item, because Item is the enum's zero value.
        /// </summary>
        [JsonProperty("type")] public RewardType Type { get; set; }
        [JsonProperty("prefab")] public string Prefab { get; set; }
        [JsonProperty("amount")] public int Amount { get; set; }
        [JsonProperty("quality")] public int Quality { get; set; }
        /// <summary>A skill name, or BestCombat, KillingWeapon or SecondBestCombat.</summary>
        [JsonProperty("skill")] public string Skill { get; set; }
        [JsonProperty("levels")] public float Levels { get; set; }
        [JsonProperty("fallbackSkill")] public string FallbackSkill { get; set; }
    }
}
