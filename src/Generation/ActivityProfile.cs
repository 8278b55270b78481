using System.Collections.Generic;
using System.Linq;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Generation
{
    // What the player has been doing lately, as a decayed per objective-type histogram.
    public static class ActivityProfile
    {
        // A profile thinner than this carries no signal (the noise floor).
        public const double MinimumTotal = 3d;

        // Records one unit of a player's doing, after decaying what the profile was owed since the
        // last record. amount > 1 where an action ties to a per-action quantity (gathered items).
        public static void Record(PlayerQuestData player, ObjectiveType type, double now,
            double halfLifeSeconds, double amount = 1d)
        {
            // Decaying first means the new amount lands at full weight. With a half-life of 3600
            // and 7200 s elapsed, 8 becomes 2, then +1 gives 3.
            DecayInPlace(player, now, halfLifeSeconds);
            // Entries are keyed by enum name; renaming a member orphans stored entries, which
            // Shares then skips.
            string key = type.ToString();
            player.Activity.TryGetValue(key, out double current);
            player.Activity[key] = current + amount;
        }

        // Decay-normalised shares at `now`; empty while the profile is too thin to mean anything.
        public static Dictionary<ObjectiveType, double> Shares(PlayerQuestData player, double now,
            double halfLifeSeconds)
        {
            var shares = new Dictionary<ObjectiveType, double>();
            if (player?.Activity == null || player.Activity.Count == 0)
            {
                return shares;
            }
            // Decay is applied on read without changing the stored values or ActivityAt.
            double factor = DecayFactor(player.ActivityAt, now, halfLifeSeconds);
            double total = player.Activity.Values.Sum() * factor;
            // Four units after one half-life total 2, which falls under the floor and gives an
            // empty result.
            if (total < MinimumTotal)
            {
                return shares; // empty: the noise floor, same as a fresh character
            }
            foreach (var pair in player.Activity)
            {
                // Unknown type names are skipped.
                if (System.Enum.TryParse(pair.Key, out ObjectiveType type))
                {
                    // Unparseable keys still count in the total, so the shares can sum to less
                    // than 1.
                    shares[type] = pair.Value * factor / total;
                }
            }
            return shares;
        }

        // Every distinct type a contract uses, at any stage (a mixed chain counts each kind).
        public static HashSet<ObjectiveType> TypesOf(QuestTemplate t) =>
            new HashSet<ObjectiveType>(t.Stages.SelectMany(s => s.Objectives).Select(o => o.Type));

        // The type a contract leads with: the first objective of its first stage.
        public static ObjectiveType? PrimaryType(QuestTemplate t)
            => t?.Stages.FirstOrDefault()?.Objectives.FirstOrDefault()?.Type;

        // The contract type answering each request kind.
        public static ObjectiveType? TypeOfClaim(ClaimKind kind) => kind switch
        {
            ClaimKind.Kill => ObjectiveType.Kill,
            ClaimKind.Gather => ObjectiveType.Gather,
            ClaimKind.Craft => ObjectiveType.Craft,
            ClaimKind.Build => ObjectiveType.Build,
            ClaimKind.Explore => ObjectiveType.Explore,
            _ => null
        };

        // Multiplies the accumulated profile down to its value `now`. The floating tail under a cent
        // is dropped so ancient entries do not linger forever.
        private static void DecayInPlace(PlayerQuestData player, double now, double halfLifeSeconds)
        {
            double factor = DecayFactor(player.ActivityAt, now, halfLifeSeconds);
            if (factor < 1d)
            {
                foreach (string key in player.Activity.Keys.ToList())
                {
                    double decayed = player.Activity[key] * factor;
                    // Entries under 0.01 are removed so that long-idle types disappear from the
                    // dictionary.
                    if (decayed < 0.01)
                    {
                        player.Activity.Remove(key);
                    }
                    else
                    {
                        player.Activity[key] = decayed;
                    }
                }
            }
            // This is set even when no decay ran, so a clock that went backwards also moves the
            // stamp back.
            player.ActivityAt = now;
        }

        // Half-life decay; no decay when disabled or the timestamps are not monotonic (a backwards
        // clock must not inflate the profile).
        private static double DecayFactor(double since, double now, double halfLifeSeconds)
            => halfLifeSeconds > 0d && now > since
                ? System.Math.Pow(0.5, (now - since) / halfLifeSeconds)
                : 1d;
    }
}
