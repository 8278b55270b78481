/*
 * Plain data carried between world observation and its consumers. BossInfo ties a boss to the
 * global key whose presence marks it defeated and to an Order used for tiering. PlayerContext is a
 * settable per-player record. WorldContextSnapshot sets all its properties once in the constructor
 * and replaces null collections with empty arrays, so readers can enumerate without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WhisperOfTheWorld.Domain;

namespace WhisperOfTheWorld.WorldAwareness
{
    /// <summary>Identity and announcement token of a boss, used for progression messages.</summary>
    public sealed class BossInfo
    {
        public string Prefab { get; }
        public string NameToken { get; }
        public string GlobalKey { get; }
        /// <summary>
        /// ComputeTier ignores zero or negative values. The highest Order among present keys
        /// becomes the tier, so orders 1 and 3 present give tier 3.
        /// </summary>
        public int Order { get; }

        public BossInfo(string prefab, string nameToken, string globalKey, int order)
        {
            Prefab = prefab;
            NameToken = nameToken;
            GlobalKey = globalKey;
            Order = order;
        }
    }

    /// <summary>One player's projected world context, as of the last snapshot.</summary>
    public sealed class PlayerContext
    {
        public long PlayerId { get; set; }
        public long PeerUid { get; set; }
        public string Name { get; set; }
        public bool IsLocal { get; set; }
        public string Biome { get; set; }
        public string Sector { get; set; }
        public float X { get; set; }
        public float Z { get; set; }
        public bool InInterior { get; set; }
        /// <summary>
        /// Null stays distinct from false, so readers must treat it as its own case.
        /// </summary>
        public bool? IsDead { get; set; }
        public bool? IsSensedByEnemies { get; set; }
        public string Environment { get; set; }
    }

    /// <summary>
    /// An immutable view of the world at a point in time. Consumers read it as-is without
    /// touching live game objects.
    /// </summary>
    public sealed class WorldContextSnapshot
    {
        public long Sequence { get; }
        public DateTime CapturedUtc { get; }
        public long WorldUid { get; }
        public string WorldName { get; }
        public bool IsAuthority { get; }
        public int Day { get; }
        public bool IsNight { get; }
        public int ProgressionTier { get; }
        public IReadOnlyList<string> DefeatedBossKeys { get; }
        public IReadOnlyCollection<string> GlobalKeys { get; }
        public IReadOnlyList<PlayerContext> Players { get; }

        public WorldContextSnapshot(
            long sequence,
            DateTime capturedUtc,
            long worldUid,
            string worldName,
            bool isAuthority,
            int day,
            bool isNight,
            int progressionTier,
            IReadOnlyList<string> defeatedBossKeys,
            IReadOnlyCollection<string> globalKeys,
            IReadOnlyList<PlayerContext> players)
        {
            Sequence = sequence;
            CapturedUtc = capturedUtc;
            WorldUid = worldUid;
            WorldName = worldName;
            IsAuthority = isAuthority;
            Day = day;
            IsNight = isNight;
            ProgressionTier = progressionTier;
            // The given collections are stored as references without copying. Only nulls are
            // replaced.
            DefeatedBossKeys = defeatedBossKeys ?? Array.Empty<string>();
            GlobalKeys = globalKeys ?? Array.Empty<string>();
            Players = players ?? Array.Empty<PlayerContext>();
        }

        /// <summary>
        /// This is a case-insensitive linear scan, using the same comparer ComputeTier uses to
        /// match keys.
        /// </summary>
        public bool HasGlobalKey(string key) => GlobalKeys.Contains(key, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the first player with that id, or null if none matches.
        /// </summary>
        public PlayerContext FindPlayer(long playerId) => Players.FirstOrDefault(p => p.PlayerId == playerId);

        /// <summary>
        /// Returns null if no player in the snapshot is flagged local.
        /// </summary>
        public PlayerContext LocalPlayer => Players.FirstOrDefault(p => p.IsLocal);
    }
}
