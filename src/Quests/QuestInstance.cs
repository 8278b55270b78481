using System.Collections.Generic;
using Newtonsoft.Json;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Core;

namespace WhisperOfTheWorld.Quests
{
    /// <summary>One accepted chain. Instance ids are never reused, so a placed guardian can only ever
    /// belong to the one quest that produced it.</summary>
    public sealed class QuestInstance
    {
        /// <summary>Watch value for a survive objective whose night a death broke; no new watch starts
        /// until the next daytime tick removes it. Real watch starts are never negative, so this cannot
        /// collide.</summary>
        public const double SurviveWatchBroken = -1.0;

        [JsonProperty("id")]
        public string InstanceId { get; set; }

        [JsonProperty("templateId")]
        public string TemplateId { get; set; }

        [JsonProperty("templateRevision")]
        public int TemplateRevision { get; set; }

        /// <summary>The pack that generated the template. Empty on quests from before this field existed.</summary>
        [JsonProperty("packId")]
        public string PackId { get; set; }

        [JsonProperty("category")]
        public QuestCategory Category { get; set; }

        [JsonProperty("status")]
        public QuestStatus Status { get; set; }

        [JsonProperty("offeredAt")]
        public double OfferedAt { get; set; }

        /// <summary>
        /// Nullable, unlike OfferedAt, so an unset time stays null rather than reading as 0.
        /// </summary>
        [JsonProperty("acceptedAt")]
        public double? AcceptedAt { get; set; }

        [JsonProperty("finishedAt")]
        public double? FinishedAt { get; set; }

        [JsonProperty("expiresAt")]
        public double? ExpiresAt { get; set; }

        /// <summary>
        /// An offer the player put aside; it does not block a new offer.
        /// </summary>
        [JsonProperty("deferred")]
        public bool Deferred { get; set; }

        /// <summary>Index into <see cref="QuestTemplate.Stages"/>. Meaningful only while Active.</summary>
        [JsonProperty("stageIndex")]
        public int StageIndex { get; set; }

        [JsonProperty("originBiome")]
        public string OriginBiome { get; set; }

        [JsonProperty("siteKey")]
        public string SiteKey { get; set; }

        [JsonProperty("siteId")]
        public string SiteId { get; set; }

        [JsonProperty("measuredCreatures")]
        public int MeasuredCreatures { get; set; }

        [JsonProperty("measuredChests")]
        public int MeasuredChests { get; set; }

        [JsonProperty("revealedOpportunity")]
        public string RevealedOpportunity { get; set; }

        /// <summary>
        /// PinX and PinZ are separate nullables, and nothing here keeps one set only when the other
        /// is.
        /// </summary>
        [JsonProperty("pinX")]
        public float? PinX { get; set; }

        [JsonProperty("pinZ")]
        public float? PinZ { get; set; }

        /// <summary>
        /// Only Offered and Active count as open. Every other QuestStatus value, including any
        /// added later, counts as closed.
        /// </summary>
        public bool IsOpen => Status == QuestStatus.Offered || Status == QuestStatus.Active;

        /// <summary>Per objective id; a ClearSite objective has one entry per creature token.</summary>
        [JsonProperty("progress")]
        public Dictionary<string, int> Progress { get; set; } = new Dictionary<string, int>();

        /// <summary>Resolved once at the offer and never recounted, rolled or changed.</summary>
        [JsonProperty("rewards")]
        public List<FrozenReward> Rewards { get; set; } = new List<FrozenReward>();

        /// <summary>Survive objectives: the game time each night's watch started, or
        /// <see cref="SurviveWatchBroken"/>.</summary>
        [JsonProperty("watch")]
        public Dictionary<string, double> Watch { get; set; } = new Dictionary<string, double>();

        /// <summary>Objective id -> the requirement a site census or a "Killer" objective set.</summary>
        [JsonProperty("requiredOverride")]
        public Dictionary<string, int> RequiredOverride { get; set; } = new Dictionary<string, int>();

        /// <summary>Event keys of chest and site-death claims already counted, so none counts twice.</summary>
        [JsonProperty("seen")]
        public HashSet<string> Seen { get; set; } = new HashSet<string>();

        /// <summary>ClearSite targets: objective id -> (creature token -> kills required).</summary>
        [JsonProperty("siteTargets")]
        public Dictionary<string, Dictionary<string, int>> SiteTargets { get; set; } =
            new Dictionary<string, Dictionary<string, int>>();

        /// <summary>Objective id -> substitute target: a killer's token, or "zdo:" and a marked creature's id.</summary>
        [JsonProperty("targetOverride")]
        public Dictionary<string, string> TargetOverride { get; set; } = new Dictionary<string, string>();

        /// <summary>Display text the quest's templates were generated with, stored as literals.</summary>
        [JsonProperty("textArgs")]
        public Dictionary<string, string> TextArgs { get; set; } =
            new Dictionary<string, string>();
    }

    /// <summary>A discovered site, remembered per player.</summary>
    public sealed class SiteRecord
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("opportunityId")]
        public string OpportunityId { get; set; }

        [JsonProperty("kind")]
        public SiteKind Kind { get; set; }

        [JsonProperty("prefab")]
        public string Prefab { get; set; }

        [JsonProperty("x")]
        public float X { get; set; }

        [JsonProperty("z")]
        public float Z { get; set; }

        [JsonProperty("biome")]
        public string Biome { get; set; }

        [JsonProperty("status")]
        public SiteStatus Status { get; set; }

        [JsonProperty("offeredAt")]
        public double OfferedAt { get; set; }

        [JsonProperty("answeredAt")]
        public double? AnsweredAt { get; set; }

        /// <summary>
        /// Defaults to 0, not MinValue as the player timestamps do. Any positive time is therefore
        /// already past it on a fresh record.
        /// </summary>
        [JsonProperty("cooldownUntil")]
        public double CooldownUntil { get; set; }

        [JsonProperty("timesOffered")]
        public int TimesOffered { get; set; }

        /// <summary>The instance id of the quest started at this place.</summary>
        [JsonProperty("questInstanceId")]
        public string QuestInstanceId { get; set; }

        [JsonProperty("timesCompleted")]
        public int TimesCompleted { get; set; }

        /// <summary>
        /// Not nullable, so a site never completed reads as 0. Pair it with TimesCompleted to tell
        /// that apart from a real time.
        /// </summary>
        [JsonProperty("completedAt")]
        public double CompletedAt { get; set; }

        /// <summary>Census at discovery — what the site already had.</summary>
        [JsonProperty("baselineCreatures")]
        public int BaselineCreatures { get; set; }

        [JsonProperty("baselineChests")]
        public int BaselineChests { get; set; }
    }

    /// <summary>A reward, resolved once at the offer and never recomputed.</summary>
    public sealed class FrozenReward
    {
        /// <summary>The reward's id in its template.</summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public RewardType Type { get; set; }

        [JsonProperty("prefab")]
        public string Prefab { get; set; }

        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("quality")]
        public int Quality { get; set; }

        [JsonProperty("skill")]
        public string Skill { get; set; }

        [JsonProperty("fallbackSkill")]
        public string FallbackSkill { get; set; }

        [JsonProperty("levels")]
        public float Levels { get; set; }
    }

    /// <summary>One durable reward act.</summary>
    public sealed class LedgerEntry
    {
        /// <summary>
        /// Holds its own copy of type, skill, prefab, amount, quality and levels. The entry can be
        /// read without looking up the quest's Rewards list.
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("playerId")]
        public long PlayerId { get; set; }

        [JsonProperty("instanceId")]
        public string InstanceId { get; set; }

        [JsonProperty("type")]
        public RewardType Type { get; set; }

        [JsonProperty("skill")]
        public string Skill { get; set; }

        [JsonProperty("fallbackSkill")]
        public string FallbackSkill { get; set; }

        /// <summary>
        /// ExcludeSkill has no counterpart on FrozenReward, so it is set when the ledger entry is
        /// written.
        /// </summary>
        [JsonProperty("excludeSkill")]
        public string ExcludeSkill { get; set; }

        [JsonProperty("levels")]
        public float Levels { get; set; }

        [JsonProperty("prefab")]
        public string Prefab { get; set; }

        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("quality")]
        public int Quality { get; set; }

        [JsonProperty("status")]
        public LedgerStatus Status { get; set; }

        [JsonProperty("createdAt")]
        public double CreatedAt { get; set; }
    }

    /// <summary>A site found near a player.</summary>
    public sealed class SiteSighting
    {
        public SiteKind Kind { get; set; }

        public string Prefab { get; set; }

        public float X { get; set; }

        public float Z { get; set; }

        public float Distance { get; set; }

        public string Biome { get; set; }

        /// <summary>
        /// Nullable, so "not counted" stays apart from a count of zero.
        /// </summary>
        public int? CensusCreatures { get; set; }

        public int? CensusChests { get; set; }

        /// <summary>
        /// Recomputed on every read from Kind, Prefab, X and Z. Changing any of them changes the
        /// key it matches against.
        /// </summary>
        public string Key => QuestEngine.SiteKey(Kind, Prefab, X, Z);

        public override string ToString()
        {
            // Coordinates round to whole units and distance to one decimal. X=12.4, Z=-339.6,
            // Distance=15.27 gives "@(12,-340) 15.3m".
            return $"{Kind} {Prefab} @({X:0},{Z:0}) {Distance:0.0}m";
        }
    }
}
