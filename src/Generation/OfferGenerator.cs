using System;
using System.Collections.Generic;
using System.Linq;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Generation
{
    /// <summary>
    /// The offer pipeline: filter the legal templates, score them, pick one with a
    /// seeded draw, and say why.
    ///
    /// No game assemblies and no randomness device, so it runs and is tested in a
    /// plain .NET process. Callers supply the seed and the clock.
    /// </summary>
    public static class OfferGenerator
    {
        /// <summary>
        /// Bumped whenever filtering, scoring or the draw changes. It is folded into the
        /// seed, so a change here changes the offer sequence.
        /// </summary>
        public const int Version = 2;

        /// <summary>
        /// Every template ends up either scored in the result or, when a rejections list is passed,
        /// named there with its reason. Input order is kept, and with no list the reasons are
        /// dropped.
        /// </summary>
        public static List<CandidateResult> Candidates(
            IEnumerable<QuestTemplate> available, PlayerQuestData player, GenerationContext ctx,
            List<string> rejections = null)
        {
            var candidates = new List<CandidateResult>();
            foreach (var t in available)
            {
                string reason = Reject(t, player, ctx);
                if (reason != null)
                {
                    rejections?.Add(t.Id + ": " + reason);
                    continue;
                }

                candidates.Add(new CandidateResult { Template = t, Score = Score(t, player, ctx) });
            }

            return candidates;
        }

        /// <summary>
        /// Deterministic given (worldUid, playerId, timeWindow): the offer sequence in a
        /// world reproduces. Main quests, then narrative quests, preempt weighted selection.
        /// </summary>
        public static QuestTemplate Pick(List<CandidateResult> candidates,
            long worldUid, long playerId, long timeWindow)
        {
            // No candidates means no offer, not an error.
            if (candidates == null || candidates.Count == 0) return null;

            // Candidates arrive from an enumeration the caller may reorder between
            // runs, while the draw walks the list and resolves a roll through running
            // sums. Canonicalising on content, not on where the candidate sat, is what
            // keeps the same inputs picking the same quest on every machine.
            var pool = candidates.Any(c => c.Template.Category == QuestCategory.Main)
                ? candidates.Where(c => c.Template.Category == QuestCategory.Main).ToList()
                : candidates.Any(c => c.Template.Generation.Narrative)
                    ? candidates.Where(c => c.Template.Generation.Narrative).ToList()
                    : candidates;
            pool = pool.OrderBy(c => c.Template.Id, StringComparer.Ordinal).ToList();

            float total = pool.Sum(c => c.Score);
            // Score floors each candidate at 0.0001, so a non-empty pool built by Candidates
            // always sums above zero. This guards scores set by other callers.
            if (total <= 0f) return null;

            // The roll lies in [0, total). Scores 1 and 3 give a total of 4; a roll of 2.5 leaves
            // 1.5 after the first and -1.5 after the second, so the second is picked.
            var roll = new Random(Seed(worldUid, playerId, timeWindow)).NextDouble() * total;
            foreach (var c in pool)
            {
                roll -= c.Score;
                if (roll <= 0d) return c.Template;
            }

            // The float sum and the double roll can leave a tiny positive remainder after the last
            // subtraction; the last entry then takes the draw.
            return pool[pool.Count - 1].Template;
        }

        /// <summary>What a player needs that they do not have, or null when they can be
        /// given this quest. Kept apart from scoring so an empty pool can be explained.</summary>
        public static string Reject(QuestTemplate t, PlayerQuestData player, GenerationContext ctx)
        {
            if (t.SiteOnly) return "place quest (started only by accepting its place)";
            if (t.EchoOnly) return "echo quest (offered where the character fell)";
            // A null predicate enables every category.
            if (ctx.IsCategoryEnabled != null && !ctx.IsCategoryEnabled(t.Category))
                return "category disabled";

            // A main quest may be offered outside its biome when the context allows it
            // and one of its biomes is open.
            var e = t.Eligibility;
            string biome = ctx.Player?.Biome;
            // An empty biome list matches anywhere, and names compare case-insensitively. An
            // unknown player biome matches only an empty list.
            bool biomeMatches = e.Biomes.Count == 0
                || (biome != null && e.Biomes.Any(b => string.Equals(b, biome, StringComparison.OrdinalIgnoreCase)));
            // A null IsBiomeOpen counts every listed biome as open.
            bool mainElsewhere = !biomeMatches && t.Category == QuestCategory.Main
                && ctx.MainAnywhere
                && e.Biomes.Any(b => ctx.IsBiomeOpen == null || ctx.IsBiomeOpen(b));
            if (!biomeMatches && !mainElsewhere)
                return "needs biome " + string.Join("/", e.Biomes) + " (player in " + (biome ?? "?") + ")";

            // With no world the tier is 0, every required global key below counts as missing and
            // no forbidden key applies.
            int tier = ctx.World?.ProgressionTier ?? 0;
            if (tier < e.MinProgressionTier)
                return $"needs tier >= {e.MinProgressionTier} (world {tier})";
            if (e.MaxProgressionTier is int hi && tier > hi)
                return $"needs tier <= {e.MaxProgressionTier} (world {tier})";

            foreach (var key in e.RequiredGlobalKeys)
                if (ctx.World == null || !ctx.World.HasGlobalKey(key))
                    return "missing global key " + key;
            foreach (var key in e.ForbiddenGlobalKeys)
                if (ctx.World != null && ctx.World.HasGlobalKey(key))
                    return "forbidden global key " + key;

            foreach (var m in e.Memory)
            {
                // The key is resolved first, falling back to the raw key when there is no resolver
                // or it returns null. A missing value reads as 0, and the message shows the raw
                // key.
                int have = player.Memory?.Get(ctx.ResolveMemoryKey?.Invoke(m.Key) ?? m.Key) ?? 0;
                if (m.Min != null && have < m.Min) return $"memory {m.Key} = {have} (needs >= {m.Min})";
                if (m.Max != null && have > m.Max) return $"memory {m.Key} = {have} (needs <= {m.Max})";
            }

            // Any one waiving key skips every completion prerequisite.
            bool waived = ctx.World != null
                && e.PrerequisitesWaivedBy.Any(k => ctx.World.HasGlobalKey(k));
            if (!waived)
            {
                foreach (var pre in e.RequiresCompleted)
                    if (!player.Completed.ContainsKey(pre))
                        return "requires completing " + pre;
            }

            // At most one open instance per template.
            if (player.Quests.Any(q => q.IsOpen && q.TemplateId == t.Id))
                return "already offered/active";
            if (player.Completed.ContainsKey(t.Id))
            {
                // A main-line quest goes once; any other only when marked repeatable.
                if (t.Category == QuestCategory.Main || !t.Generation.Repeatable)
                    return "already completed (not repeatable)";
            }

            // The cooldown ends once Now reaches the stored time.
            if (player.Cooldowns.TryGetValue(t.Id, out double until) && until > ctx.Now)
                return "on cooldown";

            // Echo quests are outside the active budget, like place quests: the budget
            // counts quests the player chose to work on.
            if (ctx.MaxActive != null
                && player.Quests.Count(q => q.Status == QuestStatus.Active
                    && q.Category == t.Category && q.SiteKey == null
                    && ctx.TemplateLookup?.Invoke(q.TemplateId)?.EchoOnly != true)
                    >= ctx.MaxActive(t.Category))
                return t.Category + " active limit reached";

            return null;
        }

        public static float Score(QuestTemplate t, PlayerQuestData player, GenerationContext ctx)
        {
            // Weight times every factor: weight 2 with biome 1.5 and repeat 0.25 scores 0.75.
            float score = Factors(t, player, ctx)
                .Aggregate(t.Generation.Weight, (s, f) => s * f.Value);
            // The floor keeps a zero or negative weight drawable and the pool total positive.
            return Math.Max(score, 0.0001f);
        }

        public static string Explain(QuestTemplate t, PlayerQuestData player, GenerationContext ctx)
        {
            // Prints as "weight 2 x biome 1.5 x repeat 0.25 = 0.75".
            var parts = new List<string> { $"weight {t.Generation.Weight:0.##}" };
            parts.AddRange(Factors(t, player, ctx).Select(f => $"{f.Key} {f.Value:0.##}"));
            return string.Join(" x ", parts) + $" = {Score(t, player, ctx):0.##}";
        }

        /// <summary>
        /// Each multiplier is also a line of the explanation, so it is recorded under a
        /// stable name.
        /// </summary>
        static IEnumerable<KeyValuePair<string, float>> Factors(
            QuestTemplate t, PlayerQuestData player, GenerationContext ctx)
        {
            if (t.Eligibility.Biomes.Count > 0) yield return Factor("biome", 1.5f);

            // Most recently ended first: last first, then the previous one.
            var closed = player.Quests.Where(q => !q.IsOpen && q.FinishedAt != null)
                .OrderByDescending(q => q.FinishedAt.Value).ToList();
            // Quests without FinishedAt take no part in the repeat, same-kind or ignored factors.
            var lastClosed = closed.FirstOrDefault();

            // Repeat and same-kind are exclusive, and main quests never get the same-kind factor.
            if (lastClosed != null && lastClosed.TemplateId == t.Id)
                yield return Factor("repeat", 0.25f);
            else if (lastClosed != null && t.Category != QuestCategory.Main)
            {
                var last = ctx.TemplateLookup?.Invoke(lastClosed.TemplateId);
                // There is no factor when the last template is not found or either primary type is
                // null.
                if (last != null && ActivityProfile.PrimaryType(last) is ObjectiveType lastKind
                    && lastKind == ActivityProfile.PrimaryType(t))
                    yield return Factor("same-kind", 0.75f);
            }

            // The factor halves per ignore down to a floor: 1 gives 0.5, 2 gives 0.25, and 3 or
            // more give 0.125.
            int ignoredCount = closed.Count(q => q.TemplateId == t.Id && q.Status == QuestStatus.Ignored);
            if (ignoredCount > 0)
                yield return Factor("ignored", (float)Math.Max(0.125, Math.Pow(0.5, ignoredCount)));

            if (t.Category != QuestCategory.Main && ctx.ActivityInfluence > 0f)
            {
                var shares = ActivityProfile.Shares(
                    player, ctx.Now, ctx.ActivityHalfLifeSeconds);
                if (shares.Count > 0)
                {
                    double best = ActivityProfile.TypesOf(t)
                        .Select(type => shares.TryGetValue(type, out var s) ? s : 0)
                        .DefaultIfEmpty(0).Max();
                    if (best > 0)
                        yield return Factor("activity", (float)(1.0 + 2.0 * ctx.ActivityInfluence * best));
                }
            }
        }

        static KeyValuePair<string, float> Factor(string name, float value)
            => new KeyValuePair<string, float>(name, value);

        /// <summary>
        /// FNV-1a over (worldUid, playerId, timeWindow, Version), folded to 32 bits: stable
        /// across processes and machines, unlike String.GetHashCode.
        /// </summary>
        public static int Seed(long worldUid, long playerId, long timeWindow)
        {
            // These are the FNV-1a 64-bit offset basis and prime. Bytes are taken low first by
            // shifting, so the result does not depend on machine byte order.
            ulong h = 0xcbf29ce484222325UL;
            // Version is widened to long and hashed like the other inputs, so bumping it changes
            // every seed.
            foreach (long v in new[] { worldUid, playerId, timeWindow, Version })
            {
                for (int i = 0; i < 8; i++)
                {
                    h ^= (byte)(v >> (i * 8));
                    h *= 0x100000001b3UL;
                }
            }

            // The two halves are XORed, then truncated to int, so the seed may be negative.
            return (int)(h ^ (h >> 32));
        }
    }
}
