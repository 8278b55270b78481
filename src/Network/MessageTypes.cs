using System.Collections.Generic;
using Newtonsoft.Json;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Network
{
    /// <summary>
    /// Positions on the wire are X and Z only; no height is sent.
    /// </summary>
    public sealed class EchoPoint
    {
        /// <summary>
        /// The JSON property names are the wire format shared with other machines. Renaming one
        /// breaks peers running another build, while C# member names can change freely.
        /// </summary>
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("x")] public float X { get; set; }
        [JsonProperty("z")] public float Z { get; set; }
        [JsonProperty("radius")] public float Radius { get; set; }
        [JsonProperty("creature")] public string Creature { get; set; }
    }

    public sealed class RumorView
    {
        [JsonProperty("site")] public string SiteId { get; set; }
        [JsonProperty("titleKey")] public string TitleKey { get; set; }
        [JsonProperty("x")] public float X { get; set; }
        [JsonProperty("z")] public float Z { get; set; }
    }

    // ---- Connection and identity ------------------------------------------------------------

    /// <summary>
    /// A client's greeting: who it is and which content fingerprint it runs.
    /// </summary>
    public sealed class HelloMessage
    {
        [JsonProperty("playerId")] public long PlayerId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("contentFingerprint")] public string ContentFingerprint { get; set; }
    }

    // ---- Quest actions ----------------------------------------------------------------------

    public sealed class IntentMessage
    {
        [JsonProperty("opId")] public string OperationId { get; set; }
        [JsonProperty("instanceId")] public string InstanceId { get; set; }
        [JsonProperty("action")] public IntentAction Action { get; set; }
        /// <summary>Revision the client displayed; optimistic-concurrency guard.</summary>
        [JsonProperty("seenRevision")] public long SeenRevision { get; set; }
    }

    public sealed class ClaimMessage
    {
        [JsonProperty("eventKey")] public string EventKey { get; set; }
        [JsonProperty("kind")] public ClaimKind Kind { get; set; }
        [JsonProperty("target")] public string Target { get; set; }
        [JsonProperty("amount")] public int Amount { get; set; }
        [JsonProperty("biome")] public string Biome { get; set; }
        /// <summary>True when the activity was observed while cheats were on.</summary>
        [JsonProperty("cheated")] public bool Cheated { get; set; }
        /// <summary>
        /// The id of the place this claim happened at, for a claim that did. A crafted item claims
        /// at no place, so it is empty there.
        /// </summary>
        [JsonProperty("site")] public string Site { get; set; }
    }

    public sealed class BossDeathMessage
    {
        [JsonProperty("token")] public string Token { get; set; }
        [JsonProperty("x")] public float X { get; set; }
        /// <summary>
        /// Unlike the other positions, a boss death carries height as well.
        /// </summary>
        [JsonProperty("y")] public float Y { get; set; }
        [JsonProperty("z")] public float Z { get; set; }
        /// <summary>Who killed it, or 0 when the killer had no player.</summary>
        [JsonProperty("killerId")] public long KillerPlayerId { get; set; }
        /// <summary>That player's strongest weapon skill, by name; empty when unknown.</summary>
        [JsonProperty("killerSkill")] public string KillerSkill { get; set; }
    }

    // ---- Memory of the world ----------------------------------------------------------------

    /// <summary>
    /// One accumulated count of one kind toward one target, reported by a client so it is folded
    /// into the server's memory of that character.
    /// </summary>
    public sealed class MemoryTally
    {
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("target")] public string Target { get; set; }
        [JsonProperty("amount")] public int Amount { get; set; }
    }

    public sealed class MemoryReportMessage
    {
        /// <summary>
        /// The initializer means a message without this property reads as an empty list rather than
        /// null.
        /// </summary>
        [JsonProperty("tallies")] public List<MemoryTally> Tallies { get; set; } = new List<MemoryTally>();
    }

    /// <summary>
    /// What the server remembers about one player.
    /// </summary>
    public sealed class MemoryView
    {
        [JsonProperty("kills")] public int Kills { get; set; }
        [JsonProperty("bosses")] public int Bosses { get; set; }
        [JsonProperty("explored")] public int Explored { get; set; }
        [JsonProperty("cleared")] public int Cleared { get; set; }
        [JsonProperty("built")] public int Built { get; set; }
        [JsonProperty("crafted")] public int Crafted { get; set; }
        [JsonProperty("deaths")] public int Deaths { get; set; }
        [JsonProperty("quests")] public int Quests { get; set; }
        /// <summary>
        /// The list initializers have the same effect: an absent property reads as empty, not null.
        /// </summary>
        [JsonProperty("biomes")] public List<string> Biomes { get; set; } = new List<string>();
        /// <summary>Creature kinds with their kill counts.</summary>
        [JsonProperty("topKills")] public List<KeyValuePair<string, int>> TopKills { get; set; } = new List<KeyValuePair<string, int>>();
        [JsonProperty("chronicle")] public List<ChronicleEntry> Chronicle { get; set; } = new List<ChronicleEntry>();
    }

    public sealed class RewardAckMessage
    {
        [JsonProperty("ledgerKey")] public string LedgerKey { get; set; }
    }

    public sealed class NoticeMessage
    {
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("center")] public bool Center { get; set; }
        /// <summary>True for progress lines.</summary>
        [JsonProperty("progress")] public bool Progress { get; set; }
    }

    public sealed class RewardGrantMessage
    {
        [JsonProperty("ledgerKey")] public string LedgerKey { get; set; }
        [JsonProperty("type")] public RewardType Type { get; set; }
        [JsonProperty("skill")] public string Skill { get; set; }
        /// <summary>
        /// A fallback for when <see cref="Skill"/> is not one the client's build recognises.
        /// </summary>
        [JsonProperty("fallbackSkill")] public string FallbackSkill { get; set; }
        [JsonProperty("excludeSkill")] public string ExcludeSkill { get; set; }
        [JsonProperty("levels")] public float Levels { get; set; }
        [JsonProperty("prefab")] public string Prefab { get; set; }
        [JsonProperty("amount")] public int Amount { get; set; }
        [JsonProperty("quality")] public int Quality { get; set; }
    }

    // ---- Views ------------------------------------------------------------------------------

    /// <summary>
    /// One place this player knows, as the tab draws it.
    /// </summary>
    public sealed class SiteView
    {
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("opportunityId")] public string OpportunityId { get; set; }
        /// <summary>The localization key naming the place.</summary>
        [JsonProperty("titleKey")] public string TitleKey { get; set; }
        [JsonProperty("kind")] public SiteKind Kind { get; set; }
        [JsonProperty("prefab")] public string Prefab { get; set; }
        [JsonProperty("biome")] public string Biome { get; set; }
        [JsonProperty("status")] public SiteStatus Status { get; set; }
        [JsonProperty("questAvailable")] public bool QuestAvailable { get; set; }
    }

    /// <summary>
    /// Everything a client needs to render its Valheim-native tab: its quests, places and
    /// progress lines.
    /// </summary>
    public sealed class PlayerQuestView
    {
        /// <summary>
        /// This is the value a client shows and sends back as SeenRevision in an IntentMessage.
        /// </summary>
        [JsonProperty("revision")] public long Revision { get; set; }
        /// <summary>Whether quests are kept per character.</summary>
        [JsonProperty("perCharacter")] public bool PerCharacter { get; set; }
        /// <summary>The server's memory of this player.</summary>
        [JsonProperty("memory")] public MemoryView Memory { get; set; }
        [JsonProperty("quests")] public List<QuestView> Quests { get; set; } = new List<QuestView>();
        /// <summary>The places this player knows.</summary>
        [JsonProperty("sites")] public List<SiteView> Sites { get; set; } = new List<SiteView>();
        [JsonProperty("progress")] public List<string> Progress { get; set; } = new List<string>();
        /// <summary>Echo points, for the client's map pins.</summary>
        [JsonProperty("echoes")] public List<EchoPoint> Echoes { get; set; } = new List<EchoPoint>();
        [JsonProperty("marked")] public List<string> Marked { get; set; } = new List<string>();
        /// <summary>Rumored places, for the client's map pins.</summary>
        [JsonProperty("rumors")] public List<RumorView> Rumors { get; set; } = new List<RumorView>();
    }
}
