/*
 * Runs quest state for every player on the server. It mints offers, applies player intents and
 * validated claims, advances staged objectives, closes quests and writes rewards into the ledger,
 * all held in the QuestWorldSave given to Load. Host calls such as TryOffer, ApplyIntent,
 * ApplyClaim, AnswerSite, the Tick methods and OnBossDefeated mostly end in Advance and then
 * CheckStage. CheckStage either enters the next stage through EvaluateStageEntry or calls Complete
 * and Close. Most player changes go through Touch, which bumps the player's revision, sets Dirty
 * and tells the sink. Load must run before any method that reads Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Generation;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.WorldAwareness;
using ObjectiveType = WhisperOfTheWorld.Content.Models.ObjectiveType;
using QuestCategory = WhisperOfTheWorld.Content.Models.QuestCategory;
using RewardType = WhisperOfTheWorld.Content.Models.RewardType;
using SiteKind = WhisperOfTheWorld.Content.Models.SiteKind;

namespace WhisperOfTheWorld.Quests
{
    /// <summary>
    /// Server-authoritative quest lifecycle: offer generation, accept/defer/ignore/abandon,
    /// stage evaluation, claim handling, expiry, and reward issuing. No game APIs — the host
    /// mod supplies callbacks (so this is testable headless) and asks <see cref="Dirty"/> to
    /// decide when to persist.
    /// </summary>
    public sealed class QuestEngine
    {
        /// <summary>
        /// Closed quests kept per player: PruneHistory removes every closed instance beyond the 30
        /// most recently finished, and open quests are never pruned.
        /// </summary>
        private const int MaxClosedHistory = 30;
        /// <summary>
        /// ApplyClaim remembers this many event keys per player to reject duplicates; past that
        /// count the oldest keys are dropped first.
        /// </summary>
        private const int MaxRecentClaims = 256;
        /// <summary>
        /// Gather and Craft claims are clamped to 1..999 per claim; every other claim kind counts
        /// as exactly 1.
        /// </summary>
        private const int MaxClaimAmount = 999;
        /// <summary>
        /// Serves two purposes: it caps the no-candidate retry delay in TryOffer, and it floors the
        /// day length used by survive watches and echoes, so a very short configured day still
        /// counts as 60 seconds.
        /// </summary>
        private const double NoCandidateRetrySeconds = 60.0;
        /// <summary>
        /// Minimum gap between two activity samples for the same player and activity type.
        /// </summary>
        private const double ActivitySampleSeconds = 10.0;
        public const string SitePresenceOutside = "Outside";
        /// <summary>
        /// A survive watch must last at least this share of maxGap to be credited, e.g. 180 s when
        /// a day is 1800 s.
        /// </summary>
        private const double SurviveMinimumWatchShare = 0.1;
        /// <summary>
        /// ApplyMemory reads at most 64 tallies from one report and clamps each tally amount to
        /// 1..500 (MaxTallyAmount).
        /// </summary>
        private const int MaxTalliesPerReport = 64;
        private const int MaxTallyAmount = 500;
        private const int ViewChronicleLines = 40;
        /// <summary>
        /// Census target for a whole-place creature summary; with amount 0 it confirms the place
        /// empty for ClearSite objectives.
        /// </summary>
        public const string CensusSummary = "*";
        /// <summary>
        /// Census target carrying the chest count; it scales OpenChests objectives and
        /// MeasuredChests, never creature targets.
        /// </summary>
        public const string ChestCensus = "#chests";
        /// <summary>
        /// Echo point ids: place echoes are this prefix plus the SiteId, and fall echoes use the
        /// FallSite id that RememberFall builds from EchoFallPrefix.
        /// </summary>
        public const string EchoPlacePrefix = "place:";
        public const string EchoFallPrefix = "fall:";
        /// <summary>
        /// Trigger radius of a place echo; ApplyEcho accepts a remote report up to radius plus
        /// EchoServerSlack away, e.g. 40 + 80 = 120.
        /// </summary>
        private const float PlaceEchoRadius = 40f;
        private const float FallEchoRadius = 15f;
        private const float EchoServerSlack = 80f;
        /// <summary>
        /// Prefix of a TargetOverride value that pins a Kill objective to one creature instance
        /// instead of a creature type.
        /// </summary>
        private const string ZdoTargetPrefix = "zdo:";
        /// <summary>
        /// ApplyEcho refuses a fall echo while this many echo-only quests are open, so the fall
        /// stays pending for later.
        /// </summary>
        public const int MaxOpenEchoes = 3;
        public const string EchoCauseCreature = "Creature";

        public static readonly string[] EchoCauses = { "Creature", "Fall", "Drowning", "Burning", "Freezing", "Poisoned", "Crushed", "Player", "Other" };
        /// <summary>
        /// Compass labels clockwise from "n" in 45 degree steps; TickRumors maps a bearing onto
        /// this array.
        /// </summary>
        private static readonly string[] Directions = { "n", "ne", "e", "se", "s", "sw", "w", "nw" };

        /// <summary>
        /// Last activity sample time keyed by "playerId:activity"; held only in memory, not in
        /// Save, so throttling starts afresh with each new engine.
        /// </summary>
        private readonly Dictionary<string, double> lastActivitySample
            = new Dictionary<string, double>(StringComparer.Ordinal);

        private readonly ContentRegistry content;
        private readonly IGameCatalog catalog;
        private readonly EngineSettings settings;
        private readonly IQuestEngineSink sink;

        /// <summary>
        /// Null until Load runs; nearly every member reads Save.Players or Save.Ledger.
        /// </summary>
        public QuestWorldSave Save { get; private set; }
        /// <summary>
        /// The engine only ever sets this to true; clearing it after persisting is up to the host.
        /// </summary>
        public bool Dirty { get; set; }

        public QuestEngine(ContentRegistry content, IGameCatalog catalog, EngineSettings settings, IQuestEngineSink sink)
        {
            this.content = content;
            this.catalog = catalog;
            this.settings = settings;
            this.sink = sink;
        }

        public void Load(QuestWorldSave save)
        {
            // A null save starts a fresh world; the generator version is stamped as 2 on every
            // load, the same number DescribeOffers prints.
            Save = save ?? new QuestWorldSave();
            Save.GeneratorVersion = 2;
        }

        public PlayerQuestData GetOrCreatePlayer(long playerId, string name)
        {
            // Players are keyed by their id as an invariant-culture string, e.g. 42 becomes "42",
            // so lookups never depend on the server's locale.
            string key = playerId.ToString(CultureInfo.InvariantCulture);
            PlayerQuestData data;
            if (!Save.Players.TryGetValue(key, out data))
            {
                data = new PlayerQuestData { PlayerId = playerId, Name = name };
                Save.Players[key] = data;
                Dirty = true;
            }
            else if (!string.IsNullOrEmpty(name) && data.Name != name)
            {
                // An empty name never overwrites a stored one; only a real rename bumps the
                // revision.
                data.Name = name;
                Dirty = true;
            }
            return data;
        }

        public PlayerQuestData FindPlayer(long playerId)
        {
            PlayerQuestData data;
            // Looks up without creating; null means GetOrCreatePlayer never registered this id.
            return Save.Players.TryGetValue(playerId.ToString(CultureInfo.InvariantCulture), out data) ? data : null;
        }

        // ------------------------------------------------------------------ offers

        /// <summary>
        /// Generate an offer for the player when the world's clock allows it. Returns false if
        /// the world/player state wasn't trustworthy, the offer interval hadn't elapsed, or
        /// nothing was eligible. Forced offers (dev console) bypass the interval.
        /// </summary>
        public bool TryOffer(PlayerContext player, WorldContextSnapshot world, double now, bool force, string forcedTemplateId, out string message)
        {
            message = null;
            if (!settings.Enabled()) { message = "mod disabled by config"; return false; }
            if (player == null || player.PlayerId == 0) { message = "player id unknown"; return false; }

            // Creates the record on first contact, so even an offer refused below leaves the
            // player registered.
            PlayerQuestData data = GetOrCreatePlayer(player.PlayerId, player.Name);

            // Only an undecided, non-deferred offer blocks; deferred offers wait aside, so
            // TryOffer never adds a second pending answer.
            if (data.Quests.Any(q => q.Status == QuestStatus.Offered && !q.Deferred))
            {
                message = "an offer is already waiting for an answer";
                return false;
            }
            // A missing biome, or "None", counts as not known yet.
            if (string.IsNullOrEmpty(player.Biome) || player.Biome == "None")
            {
                message = "player biome not known yet";
                return false;
            }
            // No offers are made while the player is inside an interior.
            if (player.InInterior) { message = "player is inside a dungeon"; return false; }

            // The player's current biome must be open; see BiomeLock for world keys versus
            // per-character progress.
            string locked = BiomeLock(player.Biome, world, data);
            if (locked != null)
            {
                message = "biome " + player.Biome + " locked until '" + locked + "'";
                return false;
            }

            // waitElapsed marks the early window, where the ordinary interval is not over but the
            // Main delay is. Example: interval 3600, Main delay 600, last offer 1000 s ago gives
            // 1000 < 3600 but 1000 >= 600, so only Main templates are considered below.
            bool waitElapsed = false;
            if (!force && now - data.LastOfferAt < settings.OfferIntervalSeconds())
            {
                // A Main Quest may come through sooner than the ordinary cadence.
                double mainDelay = settings.MainOfferDelaySeconds();
                // A non-positive Main delay disables the early window entirely.
                if (mainDelay <= 0.0 || now - data.LastOfferAt < mainDelay)
                {
                    message = "offer interval not elapsed";
                    return false;
                }
                waitElapsed = true;
            }
            // NextAttemptAt is the back-off written after a failed pick; forced offers and the
            // early Main window ignore it.
            if (!force && !waitElapsed && now < data.NextAttemptAt)
            {
                message = "nothing eligible recently; retrying soon";
                return false;
            }

            // The context binds world, player and now into lambdas that the generator calls back
            // into, such as the biome-lock test.
            var ctx = BuildContext(player, world, now, data);
            var rejections = new List<string>();
            IEnumerable<QuestTemplate> candidates = content.AvailableTemplates;
            if (waitElapsed)
            {
                // Before the ordinary interval only an eligible Main Quest is offered.
                var mainCandidates = OfferGenerator.Candidates(candidates.Where(t => t.Category == QuestCategory.Main), data, ctx, null);
                if (mainCandidates.Count == 0)
                {
                    message = "offer interval not elapsed";
                    return false;
                }
                // Narrows the pool to eligible Main templates; Candidates filters them once more
                // below, this time recording rejections.
                candidates = mainCandidates.Select(c => c.Template);
            }
            if (!string.IsNullOrEmpty(forcedTemplateId))
            {
                QuestTemplate def;
                if (!content.TryGet(forcedTemplateId, out def)) { message = "unknown template '" + forcedTemplateId + "'"; return false; }
                if (!content.IsAvailable(forcedTemplateId)) { message = "template '" + forcedTemplateId + "' is disabled"; return false; }
                // A forced id only narrows the pool; eligibility rules still apply, so a forced
                // template that fails them ends in a rejection message.
                candidates = candidates.Where(t => t.Id == forcedTemplateId);
            }

            // Pick receives the world uid (0 without a snapshot), the player id and the time
            // window from BuildContext.
            var chosen = OfferGenerator.Pick(
                OfferGenerator.Candidates(candidates, data, ctx, rejections),
                world?.WorldUid ?? 0, player.PlayerId, ctx.TimeWindow);
            if (chosen == null)
            {
                // Retry delay is the offer interval clamped to 1..60 s: an interval of 3600
                // retries after 60 s, an interval of 30 after 30 s.
                data.NextAttemptAt = now + Math.Min(Math.Max(1.0, settings.OfferIntervalSeconds()), NoCandidateRetrySeconds);
                Dirty = true;
                // With no rejections recorded, the pool itself was empty.
                message = rejections.Count == 0 ? "no available templates" : "no eligible template: " + string.Join("; ", rejections);
                return false;
            }

            // Success clears the back-off; double.MinValue lets the next NextAttemptAt check pass
            // at once.
            data.LastOfferAt = now;
            data.NextAttemptAt = double.MinValue;
            Dirty = true;

            // The offer records the biome the player stands in right now as its origin.
            var q = CreateOffer(data, chosen, player.Biome, now);
            message = "offered " + chosen.Id + " as " + q.InstanceId;
            // Narrative templates use a different notice key and pass the narrative flag to the
            // sink.
            sink.Notice(player.PlayerId, chosen.Generation.Narrative ? "$wow_msg_new_story" : "$wow_msg_new_offer", chosen.Generation.Narrative, false);
            return true;
        }

        private int ActiveInCategory(PlayerQuestData data, QuestCategory category)
        {
            // Only ordinary quests count toward MaxActive: place quests (SiteKey set) and
            // echo-only templates are left out.
            return data.Quests.Count(q => q.Status == QuestStatus.Active && q.Category == category
                && q.SiteKey == null && !(content.TryGet(q.TemplateId, out var t) && t.EchoOnly));
        }

        private void StartQuest(PlayerQuestData data, QuestInstance quest, QuestTemplate template, WorldContextSnapshot world, PlayerContext playerCtx, double now)
        {
            // Besides Accept, ApplyEcho also starts a reunion straight from Offered through this
            // method.
            quest.Status = QuestStatus.Active;
            quest.AcceptedAt = now;
            quest.Deferred = false;
            // Only Dynamic quests with ExpiresAfterDays get a deadline, e.g. 2 days at 1200 s per
            // day gives now + 2400; every other accepted quest loses the offer's deadline
            // entirely.
            quest.ExpiresAt = quest.Category == QuestCategory.Dynamic && template.Generation.ExpiresAfterDays.HasValue
                ? (double?)(now + template.Generation.ExpiresAfterDays.Value * settings.SecondsPerDay())
                : null;
            // Requirements already set for "Killer" objectives survive the reset below.
            var killerOverrides = template.Stages.SelectMany(s => s.Objectives)
                .Where(o => o.Target == "Killer")
                .Where(o => quest.RequiredOverride.ContainsKey(o.Id))
                .ToDictionary(o => o.Id, o => quest.RequiredOverride[o.Id]);
            // TargetOverride and TextArgs are left untouched by this reset, so targets set on an
            // echo offer survive the start.
            quest.StageIndex = 0;
            quest.Progress.Clear();
            quest.Watch.Clear();
            quest.RequiredOverride.Clear();
            foreach (var carried in killerOverrides) quest.RequiredOverride[carried.Key] = carried.Value;
            quest.SiteTargets.Clear();
            // Touch comes before evaluation, so the revision moves even if nothing advances.
            Touch(data);
            // Entry evaluation may credit objectives at once, reveal a contract place, move
            // through stages or even close the quest.
            EvaluateStageEntry(data, quest, template, world, playerCtx, now);
        }

        private QuestInstance CreateOffer(PlayerQuestData data, QuestTemplate template, string biome, double now)
        {
            // Rewards are frozen in the instance when the quest is offered, so an offer and its
            // completion always pay the same.
            var q = new QuestInstance
            {
                InstanceId = "q" + (Save.NextInstance++).ToString(CultureInfo.InvariantCulture),
                TemplateId = template.Id,
                TemplateRevision = template.Revision,
                PackId = template.PackId,
                Category = template.Category,
                Status = QuestStatus.Offered,
                OfferedAt = now,
                ExpiresAt = now + settings.OfferTtlSeconds(),
                OriginBiome = biome,
                Rewards = template.Rewards.Select(FreezeReward).Where(r => r != null).ToList(),
                // Per-instance text arguments, resolved from the player's memory at offer time.
                TextArgs = ResolveTextArgs(data, template)
            };
            // InstanceId comes from the world-wide counter, post-incremented: NextInstance 7 gives
            // "q7" and leaves 8. The offer's ExpiresAt is its TTL, after which TickExpiry closes
            // it unanswered.
            data.Quests.Add(q);
            Touch(data);
            return q;
        }

        // ------------------------------------------------------------------ context

        private GenerationContext BuildContext(PlayerContext player, WorldContextSnapshot world, double now, PlayerQuestData data)
        {
            // Cadence is floored at 1 s so the division cannot hit zero; TimeWindow is the index
            // of the current interval, e.g. now 7300 with cadence 3600 gives window 2.
            double cadence = Math.Max(1.0, settings.OfferIntervalSeconds());
            return new GenerationContext
            {
                MainAnywhere = settings.MainOfferAnywhere(),
                IsBiomeOpen = b => BiomeLock(b, world, data) == null,
                ResolveMemoryKey = ResolveMemoryKey,
                World = world,
                Player = player,
                Now = now,
                IsCategoryEnabled = settings.CategoryEnabled,
                MaxActive = settings.MaxActive,
                TimeWindow = (long)(now / cadence),
                ActivityInfluence = settings.ActivityInfluence(),
                ActivityHalfLifeSeconds = settings.ActivityHalfLifeSeconds(),
                TemplateLookup = id => content.TryGet(id, out var t) ? t : null
            };
        }

        /// <summary>Human-readable per-candidate breakdown of the generation score (dev diagnostics).</summary>
        public string DescribeOffers(PlayerContext player, WorldContextSnapshot world, double now)
        {
            // Same player guard as TryOffer, and like TryOffer it registers an unknown player.
            if (player == null || player.PlayerId == 0) return "player id unknown";
            PlayerQuestData data = GetOrCreatePlayer(player.PlayerId, player.Name);
            GenerationContext ctx = BuildContext(player, world, now, data);

            var lines = new List<string>
            {
                string.Format("Generator v{0}, biome {1}, tier {2}, ", 2, player.Biome, world?.ProgressionTier ?? 0)
                    + string.Format("activity influence {0:0.##}", ctx.ActivityInfluence)
            };
            // Activity shares per type, decayed with the configured half-life; an empty result
            // means too little data.
            var profile = ActivityProfile.Shares(data, now, ctx.ActivityHalfLifeSeconds);
            lines.Add(profile.Count == 0
                ? "Recent activity: too little to judge yet"
                : "Recent activity: " + string.Join(", ", profile.OrderByDescending(s => s.Value)
                    .Select(s => string.Format("{0} {1:P0}", s.Key, s.Value))));
            var scored = new List<KeyValuePair<QuestTemplate, float>>();
            // Templates are listed by category, then ordinal id, so the report reads the same
            // between calls.
            foreach (var t in content.AvailableTemplates.OrderBy(t => t.Category).ThenBy(t => t.Id, StringComparer.Ordinal))
            {
                string reason = OfferGenerator.Reject(t, data, ctx);
                if (reason != null) { lines.Add("  - " + t.Id + ": " + reason); continue; }
                scored.Add(new KeyValuePair<QuestTemplate, float>(t, OfferGenerator.Score(t, data, ctx)));
            }
            // When any Main Quest is eligible, the shown percentages reflect Main first.
            bool mainFirst = scored.Any(e => e.Key.Category == QuestCategory.Main);
            // The denominator sums only Main scores when mainFirst holds: Main scores 3 and 1 show
            // 75% and 25%, and every other eligible template shows "0% (Main first)".
            float total = scored.Where(e => !mainFirst || e.Key.Category == QuestCategory.Main)
                                .Sum(e => e.Value);
            foreach (var entry in scored.OrderByDescending(e => e.Value))
            {
                // total > 0 guards the division when every score is zero.
                string pct = (!mainFirst || entry.Key.Category == QuestCategory.Main) && total > 0
                    ? string.Format("{0:P0}", entry.Value / total)
                    : "0% (Main first)";
                lines.Add("  + " + entry.Key.Id + ": " + pct + " — " + OfferGenerator.Explain(entry.Key, data, ctx));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Roll one offer reward under the current multiplier/config. Amounts scale and are
        /// clamped; disabled skill rewards and non-positive levels drop the reward (null).
        /// </summary>
        public FrozenReward FreezeReward(RewardDefinition r)
        {
            // Only Item and Skill rewards can be frozen; any other type yields null, which callers
            // drop with Where(r => r != null).
            switch (r.Type)
            {
                case RewardType.Item:
                {
                    // Example: amount 5 with multiplier 1.5 gives 7.5, rounded away from zero to
                    // 8, then clamped between 1 and MaxRewardAmount; an item reward never freezes
                    // below 1, even with a zero multiplier.
                    int amount = (int)Math.Round(r.Amount * settings.ItemRewardMultiplier(), MidpointRounding.AwayFromZero);
                    return new FrozenReward
                    {
                        Id = r.Id,
                        Type = RewardType.Item,
                        Prefab = r.Prefab,
                        Amount = Math.Max(1, Math.Min(amount, settings.MaxRewardAmount())),
                        Quality = r.Quality
                    };
                }
                case RewardType.Skill:
                {
                    if (!settings.SkillRewardsEnabled()) return null;
                    // Levels are scaled, then capped per reward; a zero multiplier or zero levels
                    // gives 0, which drops the reward.
                    float levels = Math.Min(r.Levels * settings.SkillRewardMultiplier(),
                        settings.MaxSkillLevelsPerReward());
                    if (levels <= 0f) return null;
                    // Adaptive skills fall back to the static skill when adaptation is off.
                    bool adaptive = ContentValidator.IsAdaptiveSkill(r.Skill);
                    // Levels are rounded to three decimals, e.g. 2.34567 becomes 2.346;
                    // FallbackSkill is kept for delivery either way.
                    return new FrozenReward
                    {
                        Id = r.Id,
                        Type = RewardType.Skill,
                        Skill = adaptive && !settings.AdaptiveSkillRewards()
                            ? r.FallbackSkill : r.Skill,
                        FallbackSkill = r.FallbackSkill,
                        Levels = (float)Math.Round(levels, 3)
                    };
                }
                default:
                    return null;
            }
        }

        // ------------------------------------------------------------------ player intent

        /// <summary>
        /// Apply accept/defer/ignore/abandon. Returns an error message, or null on success.
        /// The server re-validates everything: actions on a stale page are rejected.
        /// </summary>
        public string ApplyIntent(long playerId, IntentMessage intent, WorldContextSnapshot world, PlayerContext playerCtx, double now)
        {
            // Every intent re-reads the stored quest, so an action taken on an old view fails the
            // status checks below.
            PlayerQuestData data = FindPlayer(playerId);
            if (data == null || intent == null) return "unknown player";
            QuestInstance q = data.Quests.FirstOrDefault(x => x.InstanceId == intent.InstanceId);
            if (q == null) return "unknown quest instance";
            QuestTemplate template;
            // The template may be missing; Accept then fails, Defer and Ignore still work, and
            // Abandon treats a missing template as abandonable.
            content.TryGet(q.TemplateId, out template);

            switch (intent.Action)
            {
                case IntentAction.Accept:
                    if (q.Status != QuestStatus.Offered) return "not an open offer";
                    if (template == null || !content.IsAvailable(template.Id)) return "template no longer available";
                    // Echo-only templates bypass the limit; the count leaves out this offer
                    // because it is still Offered.
                    if (!template.EchoOnly && ActiveInCategory(data, q.Category) >= settings.MaxActive(q.Category))
                    {
                        sink.Notice(playerId, "$wow_msg_limit_reached", false, false);
                        return "active limit reached";
                    }
                    StartQuest(data, q, template, world, playerCtx, now);
                    sink.Notice(playerId, "$wow_msg_accepted " + template.TitleKey, false, false);
                    return null;

                case IntentAction.Defer:
                    if (q.Status != QuestStatus.Offered) return "not an open offer";
                    // A deferred offer stays Offered until answered or expired, but no longer
                    // blocks TryOffer.
                    q.Deferred = true;
                    Touch(data);
                    return null;

                case IntentAction.Ignore:
                    if (q.Status != QuestStatus.Offered) return "not an open offer";
                    // Ignore and Abandon put the template on cooldown; Close only raises an
                    // existing cooldown, never shortens it.
                    Close(data, q, QuestStatus.Ignored, now, settings.IgnoreCooldownSeconds());
                    return null;

                case IntentAction.Abandon:
                    if (q.Status != QuestStatus.Active) return "quest is not active";
                    // Abandoning a place quest also turns its site record to Declined with a
                    // cooldown, through Close and OnSiteQuestClosed.
                    if (template != null && !template.IsAbandonable) return "quest cannot be abandoned";
                    Close(data, q, QuestStatus.Abandoned, now, settings.AbandonCooldownSeconds());
                    sink.Notice(playerId, "$wow_msg_abandoned " + (template?.TitleKey ?? q.TemplateId), false, false);
                    return null;

                default:
                    return "unknown action";
            }
        }

        // ------------------------------------------------------------------ validated events

        /// <summary>
        /// Apply a forwarded, validated event. Returns an error reason when nothing should be
        /// acknowledged (so the client keeps the event queued), or null on success.
        /// </summary>
        public string ApplyClaim(long playerId, ClaimMessage claim, WorldContextSnapshot world, PlayerContext playerCtx, double now)
        {
            PlayerQuestData data = FindPlayer(playerId);
            if (data == null || claim == null) return "unknown player";
            if (claim.Cheated) return "cheated item/event";
            if (string.IsNullOrEmpty(claim.EventKey) || string.IsNullOrEmpty(claim.Target)) return "malformed claim";
            if (data.RecentClaims.Contains(claim.EventKey)) return "duplicate event";

            // RecentClaims is a first-in, first-out window: once it passes 256 entries the oldest
            // are removed.
            data.RecentClaims.Add(claim.EventKey);
            if (data.RecentClaims.Count > MaxRecentClaims)
                data.RecentClaims.RemoveRange(0, data.RecentClaims.Count - MaxRecentClaims);

            // A death claim only breaks survive watches; it never advances objectives or records
            // activity.
            if (claim.Kind == ClaimKind.Death)
            {
                if (!BreakSurviveWatches(data)) return "no survive objective watching";
                return null;
            }

            // Echo claims carry the echo point id as their Target.
            if (claim.Kind == ClaimKind.Echo)
                return ApplyEcho(data, claim, playerCtx, now);

            if (claim.Kind == ClaimKind.SitePresence)
            {
                bool any = false;
                // ToList snapshots the quests, since handling may fail or complete them and
                // PruneHistory may then remove entries from the list.
                foreach (var q in data.Quests.Where(q => q.Status == QuestStatus.Active && q.SiteId != null).ToList())
                {
                    if (content.TryGet(q.TemplateId, out var stemplate))
                        any |= ApplySitePresence(data, q, stemplate, claim, world, playerCtx, now);
                }
                // Dirty is set even when nothing changed.
                Dirty = true;
                return any ? null : "no place quest affected";
            }

            // A census of the place scales its objectives; it never advances progress itself.
            if (claim.Kind == ClaimKind.SiteCensus)
            {
                bool any = false;
                foreach (var q in data.Quests.Where(q => q.Status == QuestStatus.Active && q.SiteId != null).ToList())
                {
                    // ApplySiteCensus only changes quests whose SiteId matches the claim's place.
                    if (content.TryGet(q.TemplateId, out var ctemplate)
                        && ApplySiteCensus(data, q, ctemplate, claim))
                    {
                        any = true;
                        CheckStage(data, q, ctemplate, world, playerCtx, now); // a zero census completes at once
                    }
                }
                return any ? null : "census changed nothing";
            }

            // Claims feed the player's recent activity profile.
            var activity = ActivityProfile.TypeOfClaim(claim.Kind);
            if (activity != null)
            {
                // One sample per (player, type) per few seconds.
                string sampleKey = data.PlayerId.ToString(CultureInfo.InvariantCulture) + ":" + activity.Value;
                // A sample is taken when none exists, when 10 s have passed, or when now is
                // earlier than the stored sample, which restarts the throttle after the clock goes
                // back.
                if (!lastActivitySample.TryGetValue(sampleKey, out var lastSample)
                    || now - lastSample >= ActivitySampleSeconds || now < lastSample)
                {
                    lastActivitySample[sampleKey] = now;
                    // Each sample weighs 1.0, whatever the claim's amount.
                    ActivityProfile.Record(data, activity.Value, now, settings.ActivityHalfLifeSeconds(), 1.0);
                }
            }

            int amount = claim.Kind == ClaimKind.Gather || claim.Kind == ClaimKind.Craft
                ? Math.Max(1, Math.Min(claim.Amount, MaxClaimAmount))
                : 1;
            bool advanced = false;

            // Each active quest is matched on its own, so one claim can advance several quests.
            foreach (var q in data.Quests.Where(q => q.Status == QuestStatus.Active).ToList())
            {
                if (!content.TryGet(q.TemplateId, out var template)) continue;
                var stage = CurrentStage(q, template);
                if (stage == null) continue;
                // Chest and site-death keys are also kept in the quest's Seen set for its whole
                // life, beyond the 256-key window of RecentClaims.
                bool reactionKind = claim.Kind == ClaimKind.ChestOpened
                    || claim.Kind == ClaimKind.SiteDeath;
                if (reactionKind && q.Seen.Contains(claim.EventKey)) continue;
                bool touched = false;
                foreach (var o in stage.Objectives)
                {
                    if (!Matches(o, claim, q)) continue;                    // also enforces biome scoping
                    // Loot, OpenChests and AtSite objectives need the claim's Site to equal the
                    // quest's SiteId; a quest without a place never matches them.
                    if (o.AtSite || o.Type == ObjectiveType.Loot || o.Type == ObjectiveType.OpenChests)
                    {
                        // At-site work counts only at the quest's own place.
                        if (q.SiteId == null || !string.Equals(q.SiteId, claim.Site, StringComparison.Ordinal)) continue;
                    }
                    // ClearSite objectives count one per creature token; the rest use the clamped
                    // amount.
                    bool moved = IsClearSite(o)
                        ? AdvanceClearSite(data, q, template, o, claim.Target)
                        : Advance(data, q, template, o, amount);
                    if (moved) { touched = true; }
                }
                if (touched)
                {
                    if (reactionKind) q.Seen.Add(claim.EventKey);
                    advanced = true;
                    // CheckStage may change stage or close the quest mid-loop, which is why the
                    // outer list was snapshotted.
                    CheckStage(data, q, template, world, playerCtx, now);
                }
            }
            // Dirty is set even with no match, because RecentClaims and activity samples may have
            // changed.
            Dirty = true;
            return advanced ? null : "no matching active objective";
        }

        // ------------------------------------------------------------------ sites

        // A completed place is offered again only after the repeat time has passed and enough of
        // it has re-stocked compared with its baseline when cleared.
        private string RepeatBlocker(SiteRecord record, SiteSighting s, double now)
        {
            double repeat = settings.SiteRepeatSeconds();
            if (repeat <= 0.0) return "already completed";                  // reset disabled: clearing is final
            // The wait runs from CompletedAt; the days shown use a day length of at least 1 s.
            double wait = record.CompletedAt + repeat - now;
            if (wait > 0.0)
            {
                double daysLeft = wait / Math.Max(1.0, settings.SecondsPerDay());
                return string.Format(CultureInfo.InvariantCulture,
                    "completed recently (can return in {0:0.#} day(s))", daysLeft);
            }
            // With neither census count reported, the place stays blocked.
            if (!s.CensusCreatures.HasValue && !s.CensusChests.HasValue) return "completed; the place was not measured yet";
            int current = s.CensusCreatures.GetValueOrDefault() + s.CensusChests.GetValueOrDefault();
            int baseline = record.BaselineCreatures + record.BaselineChests;
            // Example: baseline 10 creatures + 2 chests = 12 with a share of 0.5 gives threshold
            // ceil(6) = 6, so a census showing 4 blocks with "4/6". The threshold never drops
            // below 1, so even an empty baseline needs one creature or chest.
            int threshold = Math.Max(1, (int)Math.Ceiling(baseline * Math.Max(0f, settings.SiteRepopulatedShare())));
            if (current < threshold)
                return string.Format("completed; not refilled yet ({0}/{1} creatures+chests)", current, threshold);
            return null;
        }

        /// <summary>The locked biome's gate key, or null when the player may play there. Keys are
        /// world-shared global keys, or, with per-character progression, earned by this character.</summary>
        public string BiomeLock(string biome, WorldContextSnapshot world, PlayerQuestData data)
        {
            // A null or empty biome is never locked, nor is a biome with no configured key.
            string key = string.IsNullOrEmpty(biome) ? null : settings.BiomeRequiredKey(biome);
            if (key == null) return null;
            // Per-character mode checks this character's EarnedProgress instead of world keys; a
            // null player record counts as locked.
            if (settings.PerCharacterProgression())
                return data != null && EarnedProgress(data).Contains(key) ? null : key;
            return world != null && world.HasGlobalKey(key) ? null : key;
        }

        /// <summary>Progress keys this character has earned through completed quests.</summary>
        public HashSet<string> EarnedProgress(PlayerQuestData data)
        {
            // Case-insensitive, so a template granting "x" opens a biome that requires "X". Only
            // templates still loaded contribute; a completed template missing from content grants
            // nothing.
            var earned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var done in data.Completed.Keys)
            {
                if (content.TryGet(done, out var t) && !string.IsNullOrEmpty(t.GrantsProgress))
                    earned.Add(t.GrantsProgress);
            }
            return earned;
        }

        /// <summary>Key of a place: kind, prefab and rounded position.</summary>
        public static string SiteKey(SiteKind kind, string prefab, float x, float z)
        {
            // SiteKey puts the kind in front of SiteId's fields: kind K, prefab P at (12.4, -7.6)
            // gives "K:P:12:-8".
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2:0}:{3:0}",
                kind, prefab, Math.Round(x), Math.Round(z));
        }

        /// <summary>
        /// Whether the player may be offered this place right now. Null = yes, otherwise why not
        /// (a testing/dev string). <paramref name="definition"/> receives the matched opportunity.
        /// </summary>
        public string CheckSite(long playerId, SiteSighting s, double now,
            out OpportunityDefinition definition, WorldContextSnapshot world = null)
        {
            definition = null;
            if (!settings.Enabled() || !settings.SiteOpportunitiesEnabled()) return "place opportunities disabled";
            if (s == null || string.IsNullOrEmpty(s.Prefab)) return "unknown place";

            // The opportunity is matched on kind and prefab; biome and world-key gates follow.
            definition = content.MatchOpportunity(s.Kind, s.Prefab);
            if (definition == null) return "no opportunity defined for " + s.Kind + " '" + s.Prefab + "'";
            // FindPlayer may return null here, and BiomeLock then treats per-character biomes as
            // locked; registration itself is checked further down.
            string locked = BiomeLock(s.Biome, world, FindPlayer(playerId));
            if (locked != null) return "biome " + s.Biome + " locked until '" + locked + "'";
            // Every listed world key must be set; without a world snapshot the check fails.
            if (definition.RequiredGlobalKeys != null)
                foreach (var gk in definition.RequiredGlobalKeys)
                    if (world == null || !world.HasGlobalKey(gk)) return "needs world progress '" + gk + "'";

            var data = FindPlayer(playerId);
            if (data == null) return "player not registered";

            string thisSite = SiteId(s.Prefab, s.X, s.Z);
            // Only a contract (SiteId set, no SiteKey) pointing at this exact place blocks here; a
            // place quest at this spot is caught by its record's Accepted status.
            if (data.Quests.Any(q => q.Status == QuestStatus.Active && q.SiteKey == null && q.SiteId == thisSite))
                return "a contract already leads here";

            SiteRecord record;
            if (data.Sites.TryGetValue(s.Key, out record))
            {
                // An accepted place without a started quest may be offered again when it has one.
                bool reopenable = record.Status == SiteStatus.Accepted && record.QuestInstanceId == null
                    && definition.Quest != null;
                // An Accepted record blocks unless no quest was started there and the opportunity
                // now names one, in which case it may be offered again.
                if (record.Status == SiteStatus.Accepted && !reopenable) return "already accepted";
                // Completed places go through RepeatBlocker; Failed, Declined and Withdrawn
                // records are held back only by their cooldown.
                if (record.Status == SiteStatus.Completed)
                {
                    string repeatBlock = RepeatBlocker(record, s, now);
                    if (repeatBlock != null) return repeatBlock;
                }
                // An Offered record skips the cooldown test, so an open offer can be offered
                // again.
                if (record.Status != SiteStatus.Offered && record.CooldownUntil > now)
                    return record.Status.ToString().ToLowerInvariant() + " recently (cooldown)";
            }
            // Global gap between any two place offers, set by OfferSite.
            if (now < data.NextSiteOfferAt) return "another place was offered moments ago";
            return null;
        }

        /// <summary>
        /// Record an offer for this place. Null when it cannot be offered; otherwise the record
        /// that should be sent, with <paramref name="reason"/> set either way.
        /// </summary>
        public SiteRecord OfferSite(long playerId, SiteSighting s, double now, out string reason, WorldContextSnapshot world = null)
        {
            // CheckSite has already confirmed the player exists, so data is not null past this
            // point.
            reason = CheckSite(playerId, s, now, out var definition, world);
            if (reason != null) return null;
            var data = FindPlayer(playerId);

            SiteRecord record;
            // Records are keyed by SiteKey; a re-offer reuses the record and keeps TimesOffered,
            // TimesCompleted and baselines.
            if (!data.Sites.TryGetValue(s.Key, out record))
            {
                record = new SiteRecord { Key = s.Key, Kind = s.Kind, Prefab = s.Prefab, X = s.X, Z = s.Z };
                data.Sites[s.Key] = record;
            }
            record.OpportunityId = definition.Id;
            record.Biome = s.Biome;
            record.Status = SiteStatus.Offered;
            record.OfferedAt = now;
            // Clearing AnsweredAt marks the offer as open again.
            record.AnsweredAt = null;
            record.TimesOffered++;
            data.NextSiteOfferAt = now + settings.SiteMinGapSeconds();
            Touch(data);
            return record;
        }

        /// <summary>Apply the player's Accept/Pass. Null on success, otherwise an error message.</summary>
        public string AnswerSite(long playerId, string key, bool accept, double now)
        {
            var data = FindPlayer(playerId);
            if (data == null || key == null || !data.Sites.TryGetValue(key, out var record))
                return "unknown place";
            // Only an Offered record can be answered, so a second answer gets an error.
            if (record.Status != SiteStatus.Offered) return "place is " + record.Status + ", not waiting for an answer";

            // The opportunity may no longer exist; definition is then null, which selects the
            // plain accept notice and the default cooldown.
            content.TryGetOpportunity(record.OpportunityId, out var definition);
            record.AnsweredAt = now;
            if (accept)
            {
                record.Status = SiteStatus.Accepted;
                // A quest starts only when the opportunity names a loaded, available template;
                // otherwise the record stays Accepted without a quest and appears in BuildView's
                // site list.
                if (definition?.Quest != null && content.TryGet(definition.Quest, out var template)
                    && content.IsAvailable(template.Id))
                {
                    var quest = StartSiteQuest(data, record, template, now);
                    sink.Notice(playerId, "$wow_msg_accepted " + template.TitleKey, true, false);
                    Log("place quest " + template.Id + " started as " + quest.InstanceId + " at " + record.Key);
                }
                else
                {
                    sink.Notice(playerId, "$wow_site_accepted " + (definition?.TitleKey ?? record.Prefab), true, false);
                }
            }
            else
            {
                // Declined keeps the record for CheckSite's cooldown test.
                record.Status = SiteStatus.Declined;
                // The place stays findable; the cooldown only stops the mod repeating itself.
                record.CooldownUntil = now + SiteCooldown(definition);
            }
            Touch(data);
            return null;
        }

        /// <summary>The player left a place without answering: hold it back for the ordinary
        /// site cooldown. Only applies while the offer is still open.</summary>
        public string WithdrawSite(long playerId, string key, double now)
        {
            var data = FindPlayer(playerId);
            if (data == null || key == null || !data.Sites.TryGetValue(key, out var record))
                return "unknown place";
            if (record.Status != SiteStatus.Offered) return "place is " + record.Status + ", nothing to withdraw";
            // The fallback to string.Empty keeps a null opportunity id out of the lookup.
            content.TryGetOpportunity(record.OpportunityId ?? string.Empty, out var definition);
            record.Status = SiteStatus.Withdrawn;
            record.AnsweredAt = now;
            record.CooldownUntil = now + SiteCooldown(definition);
            Touch(data);
            return null;
        }

        private double SiteCooldown(OpportunityDefinition definition)
        {
            // Example: CooldownDays 3 at 1200 s per day gives 3600 s; without CooldownDays the
            // general decline cooldown applies.
            return definition != null && definition.CooldownDays.HasValue
                ? definition.CooldownDays.Value * settings.SecondsPerDay()
                : settings.SiteDeclineCooldownSeconds();
        }

        // ------------------------------------------------------------------ place memory

        /// <summary>Identity of a place: prefab and rounded position.</summary>
        public static string SiteId(string prefab, float x, float z)
        {
            // Example: prefab P at (12.5, 13.5) gives "P:12:14", because Math.Round rounds halves
            // to even; SiteKey rounds the same way, so the two stay consistent.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:0}:{2:0}", prefab, Math.Round(x), Math.Round(z));
        }

        private QuestInstance StartSiteQuest(PlayerQuestData data, SiteRecord record, QuestTemplate template, double now)
        {
            // Place quests start Active at once, with no expiry and no stage-entry evaluation;
            // progress starts empty.
            var quest = new QuestInstance
            {
                InstanceId = "q" + (Save.NextInstance++).ToString(CultureInfo.InvariantCulture),
                TemplateId = template.Id,
                TemplateRevision = template.Revision,
                PackId = template.PackId,
                Category = template.Category,
                Status = QuestStatus.Active,
                OfferedAt = now,
                AcceptedAt = now,
                OriginBiome = record.Biome,
                SiteKey = record.Key,
                SiteId = SiteId(record.Prefab, record.X, record.Z),
                Rewards = RollRewards(template, record.Key, record.TimesCompleted)
            };
            // Linking the record to the instance keeps CheckSite from reopening the place while
            // the quest exists.
            data.Quests.Add(quest);
            record.QuestInstanceId = quest.InstanceId;
            return quest;
        }

        // Presence claims ("Interior", "Area" or "Outside") advance EnterSite / LeaveSite /
        // ReachSite objectives of a quest at the same place.
        private bool ApplySitePresence(PlayerQuestData data, QuestInstance quest,
            QuestTemplate template, ClaimMessage claim, WorldContextSnapshot world,
            PlayerContext playerCtx, double now)
        {
            // A presence claim counts only for the quest whose SiteId is the claim's place.
            if (quest.SiteId == null || !string.Equals(quest.SiteId, claim.Site, StringComparison.Ordinal))
                return false;
            var stage = CurrentStage(quest, template);
            if (stage == null) return false;

            bool advanced = false;
            // Up to three passes, so one presence report can satisfy consecutive stages, e.g. a
            // ReachSite stage followed by an EnterSite stage, both met by "Interior".
            for (int pass = 0; pass < 3 && quest.Status == QuestStatus.Active; pass++)
            {
                stage = CurrentStage(quest, template);
                if (stage == null) break;
                bool moved = false;
                foreach (var o in stage.Objectives.Where(o => o.Type == ObjectiveType.EnterSite || o.Type == ObjectiveType.LeaveSite || o.Type == ObjectiveType.ReachSite))
                {
                    if (PresenceSatisfies(o, claim.Target))
                        moved |= Advance(data, quest, template, o, o.Required);
                }
                if (!moved) break;
                advanced = true;
                int before = quest.StageIndex;
                CheckStage(data, quest, template, world, playerCtx, now);
                // No stage change means the stage still waits on other objectives, so further
                // passes would credit nothing new.
                if (quest.StageIndex == before) break; // still in the stage
            }
            // Leaving the place before the whole assignment is done breaks the contract.
            if (quest.Status == QuestStatus.Active && claim.Target == SitePresenceOutside
                && quest.SiteKey != null)
            {
                // Only place quests (SiteKey set) fail on leaving; contracts may come and go. A
                // quest finished by the passes above is no longer Active and is not failed.
                FailSiteQuest(data, quest, template, now);
                return true;
            }
            return advanced;
        }

        private static bool PresenceSatisfies(ObjectiveDefinition o, string presence)
        {
            // EnterSite "Interior" needs Interior, other EnterSite targets accept Interior or
            // Area. LeaveSite "Interior" accepts anything but Interior, other LeaveSite targets
            // only Outside. ReachSite accepts Interior or Area.
            bool inside = presence == "Interior";
            bool area = presence == "Area";
            if (o.Type == ObjectiveType.EnterSite)
                return o.Target == "Interior" ? inside : (inside || area);
            if (o.Type == ObjectiveType.LeaveSite)
                return o.Target == "Interior" ? !inside : presence == SitePresenceOutside;
            return o.Type == ObjectiveType.ReachSite && (inside || area);
        }

        private void FailSiteQuest(PlayerQuestData data, QuestInstance quest, QuestTemplate template, double now)
        {
            // Failure adds no template cooldown; Close skips OnSiteQuestClosed for Failed, so the
            // site record is updated here instead.
            Close(data, quest, QuestStatus.Failed, now, 0.0);
            sink.Notice(data.PlayerId, "$wow_msg_site_failed " + template.TitleKey, true, false);
            if (quest.SiteKey != null && data.Sites.TryGetValue(quest.SiteKey, out var record))
            {
                content.TryGetOpportunity(record.OpportunityId ?? string.Empty, out var definition);
                record.Status = SiteStatus.Failed;
                record.CooldownUntil = now + SiteCooldown(definition);
            }
            Log("place quest " + quest.TemplateId + " (" + quest.InstanceId + ") failed: left " + quest.SiteId + " before finishing");
        }

        private void OnSiteQuestClosed(PlayerQuestData data, QuestInstance quest, QuestStatus status, double now)
        {
            // A completed contract that emptied its revealed place remembers it as cleared.
            if (quest.SiteKey == null && status == QuestStatus.Completed && quest.RevealedOpportunity != null
                && content.TryGet(quest.TemplateId, out var template))
            {
                // A contract counts as emptying its place when any stage has an at-site or chest
                // objective; a pure reach contract does not.
                bool empties = template.Stages.SelectMany(s => s.Objectives)
                    .Any(o => o.AtSite || o.Type == ObjectiveType.OpenChests);
                if (empties)
                {
                    RememberCleared(data, quest.RevealedOpportunity, now);
                    var places = MemoryOf(data).Places;
                    // Remembered places need a pin and are stored once per SiteId; they later feed
                    // ClearedPlaces, echoes and rumour exclusion.
                    if (quest.SiteId != null && quest.PinX != null && quest.PinZ != null
                        && places.All(p => p.SiteId != quest.SiteId))
                        places.Add(new RememberedPlace
                        {
                            SiteId = quest.SiteId, OpportunityId = quest.RevealedOpportunity,
                            X = quest.PinX.Value, Z = quest.PinZ.Value, ClearedAt = now
                        });
                }
            }
            // Everything below applies only to place quests that still have a site record.
            if (quest.SiteKey == null || !data.Sites.TryGetValue(quest.SiteKey, out var record)) return;
            if (status == QuestStatus.Completed)
            {
                record.Status = SiteStatus.Completed;
                record.TimesCompleted++;
                record.CompletedAt = now;
                // The place as it stood when cleared.
                record.BaselineCreatures = quest.MeasuredCreatures;
                record.BaselineChests = quest.MeasuredChests;
                // The clear counter for the record's opportunity is what TickRumors later ranks
                // rumour kinds by.
                RememberCleared(data, record.OpportunityId, now);
            }
            else if (status == QuestStatus.Abandoned)
            {
                // Abandoning turns the record into Declined with a cooldown; the Failed case is
                // handled in FailSiteQuest.
                content.TryGetOpportunity(record.OpportunityId ?? string.Empty, out var definition);
                record.Status = SiteStatus.Declined;
                record.CooldownUntil = now + SiteCooldown(definition);
            }
        }

        /// <summary>Optional diagnostic sink installed by the host (null = quiet).</summary>
        public Action<string> Logger { get; set; }

        private void Log(string message)
        {
            // Nothing is written while no Logger is installed.
            Logger?.Invoke(message);
        }

        // ------------------------------------------------------------------ timers

        /// <summary>Server tick helper: retries contract reveals, rumours and lost targets, and
        /// runs SURVIVE watches — started at night, credited at dawn.</summary>
        public void TickSurvive(PlayerContext player, WorldContextSnapshot world, bool isNight, double now)
        {
            // Only registered players tick; reveals, rumours and lost targets are handled before
            // survive watches.
            PlayerQuestData data = player != null ? FindPlayer(player.PlayerId) : null;
            if (data == null) return;
            RetryReveals(data, player, world, now);
            TickRumors(data, player, world, now);
            ReleaseLostTargets(data, now);

            // A watch older than a day is stale; a watch must also last a minimum share of a day.
            double maxGap = Math.Max(NoCandidateRetrySeconds, settings.SecondsPerDay());
            foreach (var q in data.Quests.Where(q => q.Status == QuestStatus.Active).ToList())
            {
                if (!content.TryGet(q.TemplateId, out var template)) continue;
                var stage = CurrentStage(q, template);
                if (stage == null) continue;
                bool completed = false;
                foreach (var o in stage.Objectives.Where(o => o.Type == ObjectiveType.Survive))
                {
                    int current;
                    q.Progress.TryGetValue(o.Id, out current);
                    if (current >= o.Required) continue;
                    // The player must be alive and in the objective's biome (or the target is
                    // "Any"), both when a watch starts and at dawn.
                    bool targetOk = !player.IsDead.GetValueOrDefault() && SurviveTargetMatches(o.Target, player.Biome);
                    double started;
                    bool watching = q.Watch.TryGetValue(o.Id, out started);
                    if (isNight)
                    {
                        // A watch started more than maxGap ago is dropped so a fresh one can start
                        // tonight. An entry with a negative start is not stale-checked, so it
                        // stays, and since watching stays true no new watch starts that night.
                        if (watching && started >= 0.0 && now - started > maxGap) { q.Watch.Remove(o.Id); watching = false; Touch(data); }
                        if (!watching && targetOk)
                        {
                            q.Watch[o.Id] = now;
                            Touch(data);
                            sink.Notice(data.PlayerId, "$wow_msg_watch_start " + template.TitleKey, false, true);
                        }
                    }
                    else if (watching)
                    {
                        q.Watch.Remove(o.Id);
                        Touch(data);
                        // Each qualifying night adds 1, so an objective needs Required nights. A
                        // failed watch is announced; one with a negative start is removed
                        // silently.
                        if (started >= 0.0 && now - started <= maxGap && now - started >= maxGap * SurviveMinimumWatchShare && targetOk)
                        {
                            // completed is true when any progress moved, not only when the
                            // objective finished; CheckStage decides the rest.
                            completed |= Advance(data, q, template, o, 1);
                            ActivityProfile.Record(data, ObjectiveType.Survive, now, settings.ActivityHalfLifeSeconds(), 1.0);
                        }
                        else if (started >= 0.0)
                        {
                            sink.Notice(data.PlayerId, "$wow_msg_watch_failed " + template.TitleKey, false, true);
                        }
                    }
                }
                if (completed) CheckStage(data, q, template, world, player, now);
            }
        }

        /// <summary>A SURVIVE objective's target is "Any" or the player's biome.</summary>
        public static bool SurviveTargetMatches(string target, string biome)
        {
            // Case-insensitive; a null or empty biome matches only "Any".
            return string.Equals(target, "Any", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(biome) && string.Equals(target, biome, StringComparison.OrdinalIgnoreCase));
        }

        private bool BreakSurviveWatches(PlayerQuestData data)
        {
            bool any = false;
            foreach (var q in data.Quests.Where(q => q.Status == QuestStatus.Active))
            {
                if (!content.TryGet(q.TemplateId, out var template)) continue;
                var stage = CurrentStage(q, template);
                if (stage == null) continue;
                foreach (var o in stage.Objectives.Where(o => o.Type == ObjectiveType.Survive))
                {
                    double started;
                    // Every Survive objective of the current stage gets the broken marker, watched
                    // or not; only a live watch (start >= 0) sends a notice and makes the result
                    // true.
                    bool watching = q.Watch.TryGetValue(o.Id, out started) && started >= 0.0;
                    q.Watch[o.Id] = QuestInstance.SurviveWatchBroken;
                    if (watching)
                    {
                        any = true;
                        sink.Notice(data.PlayerId, "$wow_msg_watch_broken " + template.TitleKey, true, false);
                    }
                }
            }
            // Touch only when a live watch broke; marking idle objectives alone leaves the
            // revision as it was.
            if (any) Touch(data);
            return any;
        }

        // ------------------------------------------------------------------ boss

        /// <summary>
        /// A boss fell: advance each player's BossMilestone objective. Participants and online
        /// players come from the host. In participation mode only participants are credited and
        /// the others with a matching quest are told the boss fell elsewhere; in world mode every
        /// player with a matching active quest is credited.
        /// </summary>
        public string OnBossDefeated(string globalKey, string bossToken, int bossOrder,
            ICollection<long> participants, ICollection<long> online, WorldContextSnapshot world,
            double now, long killerPlayerId = 0L, string killerSkill = null)
        {
            // Participation mode credits only participants; world mode credits everyone with a
            // matching active quest, online or not.
            bool participationMode = settings.BossCreditByParticipation();
            int credited = 0;
            var killsPaid = new List<string>();
            // The boss-kill bounty is paid per participant at kill time.
            if (settings.BossKillRewardsEnabled())
            {
                // Kill rewards depend only on participation, not on crediting mode or active
                // quests; participants unknown to the save get nothing.
                foreach (long pid in participants)
                {
                    var pl = FindPlayer(pid);
                    if (pl != null)
                        killsPaid.Add(PayBossKill(pl, globalKey, bossToken, bossOrder, now,
                            pid == killerPlayerId ? killerSkill : null));
                }
            }
            // Every registered player is visited, offline ones too, so world-mode quests are
            // credited.
            foreach (var player in Save.Players.Values)
            {
                bool participated = participants.Contains(player.PlayerId);
                bool credit = !participationMode || participated;

                bool anyMatchedActive = false;
                foreach (var q in player.Quests.Where(q => q.Status == QuestStatus.Active).ToList())
                {
                    if (!content.TryGet(q.TemplateId, out var template)) continue;
                    var stage = CurrentStage(q, template);
                    if (stage == null) continue;
                    // The objective's Target is compared to the global key case-insensitively.
                    var matches = stage.Objectives
                        .Where(o => o.Type == ObjectiveType.BossMilestone && string.Equals(o.Target, globalKey, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (matches.Count == 0) continue;
                    anyMatchedActive = true;
                    // In participation mode a non-participant's matching quest is only noted for
                    // the message below.
                    if (!credit) continue;
                    bool moved = false;
                    foreach (var o in matches)
                        moved |= Advance(player, q, template, o, o.Required);
                    if (moved)
                    {
                        credited++;
                        // The player context for stage entry comes from the world snapshot and may
                        // be null.
                        CheckStage(player, q, template, world, world?.FindPlayer(player.PlayerId), now);
                    }
                }
                // Online non-participants hear the boss fell; in participation mode, those with a
                // matching quest get the "elsewhere" text and the flag set.
                if (!participated && online.Contains(player.PlayerId))
                    sink.Notice(player.PlayerId, bossToken + (anyMatchedActive && participationMode
                        ? " $wow_msg_boss_elsewhere" : " $wow_msg_boss_fallen"), anyMatchedActive && participationMode, false);
            }
            var summary = bossToken + " (" + globalKey + ") fell; " + participants.Count
                + " player(s) in the zone, " + credited + " quest(s) credited, "
                + "mode " + (participationMode ? "participation" : "world") + ".";
            if (killsPaid.Count > 0) summary += " Kill rewards: " + string.Join("; ", killsPaid);
            return summary;
        }

        /// <summary>
        /// Pay one participant's boss-kill reward: their own kill counter for this boss picks the
        /// bounty tier (first, second, later kills).
        /// </summary>
        private string PayBossKill(PlayerQuestData player, string globalKey, string bossToken,
            int bossOrder, double now, string killingBlowSkill)
        {
            // Kill counter per boss global key; prior is 0 on the first kill.
            player.BossKills.TryGetValue(globalKey, out int prior);
            int kill = prior + 1;
            player.BossKills[globalKey] = kill;
            Touch(player);

            float first = settings.BossFirstKillLevels(bossOrder);
            // Example: first-kill levels 10, second-kill fraction 0.5, later fraction 0.25 give
            // 10, 5, then 2.5 from kill 3 on, each capped at BossKillMaxLevels; with a
            // second-skill share of 0.4, kill 2's second bounty is 2.
            float tier = kill == 1 ? 1.0f
                : kill == 2 ? settings.BossSecondKillFraction()
                : settings.BossLaterKillFraction();
            float primary = Math.Min(first * tier, settings.BossKillMaxLevels());
            float second = Math.Min(primary * settings.BossSecondSkillShare(), settings.BossKillMaxLevels());

            if (kill == 1)
                sink.Notice(player.PlayerId, bossToken + " $wow_msg_boss_first_kill", true, false);

            bool adaptive = settings.AdaptiveSkillRewards();
            string fallback = settings.BossKillFallbackSkill();
            // Only the participant whose id equals killerPlayerId receives killerSkill; other
            // participants get the "KillingWeapon" name when adaptive, and everyone gets the fixed
            // fallback otherwise.
            string primarySkill = adaptive ? (killingBlowSkill ?? "KillingWeapon") : fallback;
            IssueSkill(player, $"boss:{globalKey}:{kill}:primary",
                primarySkill, fallback, primary, now, excludeSkill: null);
            // The second bounty exists only in adaptive mode and excludes the killing-blow skill.
            if (adaptive)
                IssueSkill(player, $"boss:{globalKey}:{kill}:second",
                    "SecondBestCombat", fallback, second, now, excludeSkill: killingBlowSkill);

            // The summary reports 0 second levels when adaptive rewards are off.
            return $"{player.Name} kill #{kill} -> {primary:0.##} lv {primarySkill}"
                + $" (+{(adaptive ? second : 0f):0.##} second)";
        }

        /// <summary>
        /// Issue one skill bounty through the ledger — deterministic key, so a replayed kill
        /// event can never double-issue.
        /// </summary>
        private void IssueSkill(PlayerQuestData player, string id, string skill, string fallback,
            float levels, double now, string excludeSkill)
        {
            // Bounties under 0.01 levels are not issued.
            if (levels < 0.01f) return;
            // The key joins world uid, player id and bounty id, e.g. "W:42:boss:K:2:primary"; an
            // existing key is left as it is.
            string key = $"{Save.WorldUid}:{player.PlayerId}:{id}";
            if (Save.Ledger.ContainsKey(key)) return;
            var entry = new LedgerEntry
            {
                Key = key,
                PlayerId = player.PlayerId,
                InstanceId = id,
                Type = RewardType.Skill,
                Skill = skill,
                FallbackSkill = fallback,
                ExcludeSkill = excludeSkill,
                Levels = (float)Math.Round(levels, 3),
                Status = LedgerStatus.Pending,
                CreatedAt = now
            };
            Save.Ledger[key] = entry;
            Dirty = true;
            // The sink hears of each new ledger entry; delivery is confirmed later through
            // MarkDelivered.
            sink.RewardIssued(entry);
        }

        /// <summary>
        /// Credit active BossMilestone objectives from the world's global keys. Skipped under
        /// participation crediting, which reacts to the kill event instead.
        /// </summary>
        public void OnWorldKeys(WorldContextSnapshot world, double now)
        {
            // Participation crediting happens in OnBossDefeated instead.
            if (settings.BossCreditByParticipation()) return;
            foreach (var player in Save.Players.Values)
            {
                foreach (var q in player.Quests.Where(q => q.Status == QuestStatus.Active).ToList())
                {
                    if (!content.TryGet(q.TemplateId, out var template)) continue;
                    var stage = CurrentStage(q, template);
                    if (stage == null) continue;
                    bool moved = false;
                    foreach (var o in stage.Objectives.Where(o => o.Type == ObjectiveType.BossMilestone))
                    {
                        // Any active BossMilestone objective whose key the world already has is
                        // credited in full.
                        if (world.HasGlobalKey(o.Target) && Advance(player, q, template, o, o.Required))
                            moved = true;
                    }
                    if (moved) CheckStage(player, q, template, world, world.FindPlayer(player.PlayerId), now);
                }
            }
        }

        // ------------------------------------------------------------------ expiry / cleanup

        public void TickExpiry(double now)
        {
            // Orphans close first, so the expiry pass below only sees quests whose templates
            // exist.
            CloseOrphans(now);
            foreach (var player in Save.Players.Values)
            {
                // Offers and active quests share ExpiresAt: an offer's TTL or a Dynamic quest's
                // deadline.
                foreach (var q in player.Quests.Where(q => q.IsOpen && q.ExpiresAt.HasValue && q.ExpiresAt.Value <= now).ToList())
                {
                    // Only active quests notify; an expiring offer lapses silently.
                    bool wasActive = q.Status == QuestStatus.Active;
                    Close(player, q, QuestStatus.Expired, now, 0);
                    if (wasActive && content.TryGet(q.TemplateId, out var template))
                        sink.Notice(player.PlayerId, "$wow_msg_expired " + template.TitleKey, false, false);
                }
            }
        }

        /// <summary>
        /// Close open instances whose template is missing from the loaded definitions. Runs
        /// only once some definitions loaded (an empty pack load must not expire everything).
        /// </summary>
        private void CloseOrphans(double now)
        {
            if (content.Templates.Count == 0) return;
            foreach (var player in Save.Players.Values)
            {
                // Orphans close as Expired with no cooldown and no player notice, only a log line.
                foreach (var q in player.Quests.Where(q => q.IsOpen && !content.TryGet(q.TemplateId, out _)).ToList())
                {
                    Close(player, q, QuestStatus.Expired, now, 0);
                    Log("closed " + q.InstanceId + " (" + q.TemplateId + ") for " + player.Name
                        + ": its template no longer exists");
                }
            }
        }

        public bool ForgetTemplate(long playerId, string templateId)
        {
            var data = FindPlayer(playerId);
            if (data == null) return false;
            // Both are removed so the template counts as never done and off cooldown; true if
            // either existed.
            bool removedCompleted = data.Completed.Remove(templateId);
            bool removedCooldown = data.Cooldowns.Remove(templateId);
            if (removedCompleted || removedCooldown) Touch(data);
            return removedCompleted || removedCooldown;
        }

        // ------------------------------------------------------------------ ledger for delivery

        public IEnumerable<LedgerEntry> PendingRewards(long playerId)
        {
            // Returns a deferred query over the live ledger, evaluated when enumerated.
            return Save.Ledger.Values.Where(l => l.PlayerId == playerId && l.Status == LedgerStatus.Pending);
        }

        public void MarkDelivered(long playerId, string ledgerKey)
        {
            LedgerEntry entry;
            // Only the owning player can mark an entry, and only Pending entries change; unknown
            // keys are ignored.
            if (ledgerKey != null && Save.Ledger.TryGetValue(ledgerKey, out entry)
                && entry.PlayerId == playerId && entry.Status == LedgerStatus.Pending)
            {
                entry.Status = LedgerStatus.Delivered;
                // Save only; the player's view does not change.
                Dirty = true;
            }
        }

        // ------------------------------------------------------------------ memory

        private static PlayerMemory MemoryOf(PlayerQuestData data)
        {
            // Creates and attaches memory on first use, so callers never see null.
            return data.Memory ?? (data.Memory = new PlayerMemory());
        }

        public int ApplyMemory(long playerId, MemoryReportMessage report, double now)
        {
            PlayerQuestData data = FindPlayer(playerId);
            if (data == null || report?.Tallies == null) return 0;
            PlayerMemory m = MemoryOf(data);
            int applied = 0;
            // Tallies past the first 64 are ignored; null entries, empty kinds or targets, and
            // targets over 200 characters are skipped without counting.
            foreach (var t in report.Tallies.Take(MaxTalliesPerReport))
            {
                if (t == null || string.IsNullOrEmpty(t.Kind) || string.IsNullOrEmpty(t.Target)
                    || t.Target.Length > 200) continue;
                // Amounts clamp to 1..500, so a zero or negative tally still counts as 1.
                int n = Math.Max(1, Math.Min(t.Amount, MaxTallyAmount));
                switch (t.Kind)
                {
                    case "kill": RememberKill(m, t.Target, n, now); break;
                    case "build":
                    case "craft":
                    case "death":
                        // The specific tally and the "any" tally, recorded together.
                        m.Add(MemoryKeys.Of(t.Kind, t.Target), n);
                        m.Add(MemoryKeys.Of(t.Kind, "any"), n);
                        break;
                    case "biome": RememberBiome(m, t.Target, now); break;
                    case "visit": RememberVisit(m, t.Target, now); break;
                    case "fall": RememberFall(m, t.Target, now); break;
                    // unknown kinds are ignored
                    default: continue;
                }
                // Only recognised kinds reach this increment; the default branch's continue skips
                // it.
                applied++;
            }
            if (applied > 0) Touch(data);
            return applied;
        }

        private void RememberKill(PlayerMemory m, string token, int n, double now)
        {
            // before and after feed MilestoneReached, which checks them against KillMilestones.
            int before = m.Get(MemoryKeys.Of("kill", token));
            int after = m.Add(MemoryKeys.Of("kill", token), n);
            m.Add(MemoryKeys.Of("kill", "any"), n);
            bool boss = settings.IsBossToken(token);
            if (boss) m.Add(MemoryKeys.Of("boss", "any"), n);
            // Boss kills enter the chronicle with the boss's own count and skip kill milestones.
            if (boss) { m.Remember(ChronicleKind.Boss, token, m.Add(MemoryKeys.Of("boss", token), n), now); return; }
            int mile = MemoryKeys.MilestoneReached(MemoryKeys.KillMilestones, before, after);
            if (mile > 0) m.Remember(ChronicleKind.KillMilestone, token, mile, now);
        }

        private static void RememberBiome(PlayerMemory m, string biome, double now)
        {
            // The chronicle count is the number of biomes known, so the third biome records 3.
            if (biome == "None" || m.Biomes.ContainsKey(biome)) return;   // owned once; counts stay put
            m.Biomes[biome] = now;
            m.Counters[MemoryKeys.Of("biome", biome)] = 1;
            m.Remember(ChronicleKind.Biome, biome, m.Biomes.Count, now);
        }

        private void RememberVisit(PlayerMemory m, string key, double now)
        {
            // The visit key has the form "kind:prefab:x:z"; other shapes or an unknown kind are
            // ignored, and unparsable coordinates fall back to 0.
            var parts = key.Split(':');
            SiteKind kind;
            if (parts.Length != 4 || !Enum.TryParse(parts[0], out kind)) return;
            float vx, vz;
            string siteId = SiteId(parts[1], float.TryParse(parts[2],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out vx) ? vx : 0f,
                float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out vz) ? vz : 0f);
            // Finding the place ends the rumour that pointed there.
            foreach (var r in m.Rumors.Where(r => !r.Found && r.SiteId == siteId))
            {
                r.Found = true;
                m.Remember(ChronicleKind.RumorFound, r.OpportunityId, 1, now);
            }
            // Rumours are resolved even on a repeat visit; only the counters below are once per
            // key.
            if (!m.Visited.Add(key)) return;   // count each place once, ever
            int before = m.Get(MemoryKeys.Of("visit", "any"));
            int after = m.Add(MemoryKeys.Of("visit", "any"), 1);
            // A visit also counts toward its opportunity when one matches kind and prefab.
            var opp = content.MatchOpportunity(kind, parts[1]);
            if (opp != null) m.Add(MemoryKeys.Of("visit", opp.Id), 1);
            int mile = MemoryKeys.MilestoneReached(MemoryKeys.ExploreMilestones, before, after);
            if (mile > 0) m.Remember(ChronicleKind.ExploreMilestone, "any", mile, now);
        }

        private void RememberQuest(PlayerQuestData data, QuestTemplate template, double now)
        {
            PlayerMemory m = MemoryOf(data);
            // The category counter uses the lowercase name, e.g. Main becomes "quest:main".
            m.Add(MemoryKeys.Of("quest", template.Category.ToString().ToLowerInvariant()), 1);
            m.Add(MemoryKeys.Of("quest", "any"), 1);
            // Only Main quests that are not site-only enter the chronicle.
            if (template.Category == QuestCategory.Main && !template.SiteOnly)
                m.Remember(ChronicleKind.MainDone, template.TitleKey, 1, now);
        }

        private void RememberCleared(PlayerQuestData data, string opportunityId, double now)
        {
            // Without an opportunity id nothing is counted.
            if (string.IsNullOrEmpty(opportunityId)) return;
            PlayerMemory m = MemoryOf(data);
            m.Add(MemoryKeys.Of("clear", "any"), 1);
            // The chronicle count is the running total of clears of this opportunity.
            m.Remember(ChronicleKind.Cleared, opportunityId, m.Add(MemoryKeys.Of("clear", opportunityId), 1), now);
        }

        // A creature's prefab name in a kill: or boss: key becomes its catalog token, as kills are
        // remembered; craft: and build: keys keep the prefab name they are remembered under.
        public string ResolveMemoryKey(string key)
        {
            // Examples: "kill:X" becomes "kill:" plus the catalog token for X; "kill:any",
            // "kill:$..." and "craft:X" pass unchanged, as do keys with no colon or a leading
            // colon, and kill keys the catalog cannot resolve.
            int colon = key?.IndexOf(':') ?? -1;
            if (colon <= 0) return key;
            string family = key.Substring(0, colon), token = key.Substring(colon + 1);
            if (token == "any" || token.StartsWith("$", StringComparison.Ordinal)) return key;
            string canonical = null;
            switch (family)
            {
                case "kill": case "boss": canonical = catalog?.GetCreatureToken(token); break;
            }
            return canonical == null ? key : MemoryKeys.Of(family, canonical);
        }

        /// <summary>Quest text arguments for one template, resolved from the player's memory at
        /// the moment the quest is minted. Empty when the template carries none.</summary>
        public Dictionary<string, string> ResolveTextArgs(PlayerQuestData data, QuestTemplate template)
        {
            var args = new Dictionary<string, string>(StringComparer.Ordinal);
            // Templates without arguments get an empty dictionary, never null.
            if (template.TextArgs == null || template.TextArgs.Count == 0) return args;
            PlayerMemory m = MemoryOf(data);
            foreach (var a in template.TextArgs)
            {
                string value;
                // Values naming an @ lookup are computed specially; any other value is a memory
                // key, and its counter becomes the text.
                switch (a.Value ?? string.Empty)
                {
                    case "@name": value = data.Name; break;
                    // Picks the largest creature kill counter, breaks ties by ordinal key, and
                    // returns the part after "kill:".
                    case "@mostHunted":
                        // Kills only, bosses excluded.
                        value = m.Counters.Where(c => c.Key.StartsWith("kill:$", StringComparison.Ordinal)
                                && !settings.IsBossToken(c.Key.Substring("kill".Length + 1)))
                            .OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal)
                            .Select(c => c.Key.Substring("kill".Length + 1)).FirstOrDefault();
                        break;
                    case "@lastBoss":
                        // Last chronicle entry of the Boss kind, which is the most recently
                        // remembered boss kill.
                        value = m.Chronicle.Where(c => c.Kind == ChronicleKind.Boss).LastOrDefault()?.Target;
                        break;
                    case "@lastBiome":
                        // The biome with the latest first-seen time, returned as a "$biome_" key.
                        value = m.Biomes.OrderBy(b => b.Value).Select(b => "$biome_" + b.Key.ToLowerInvariant()).LastOrDefault();
                        break;
                    case "@lastCleared":
                        var lastCleared = m.Chronicle.Where(c => c.Kind == ChronicleKind.Cleared).LastOrDefault()?.Target;
                        // The opportunity must still be loaded; otherwise the value falls back to
                        // "?".
                        value = lastCleared != null && content.TryGetOpportunity(lastCleared, out var oc) && oc != null
                            ? oc.TitleKey : null;
                        break;
                    case "@deadliestBiome":
                        // The busiest death counter, never the generic "any".
                        value = m.Counters.Where(c => c.Key.StartsWith("death:", StringComparison.Ordinal)
                                && c.Key != MemoryKeys.Of("death", "any"))
                            .OrderByDescending(c => c.Value)
                            .Select(c => "$biome_" + c.Key.Substring("death".Length + 1).ToLowerInvariant())
                            .FirstOrDefault();
                        break;
                    default: value = m.Get(ResolveMemoryKey(a.Value)).ToString(CultureInfo.InvariantCulture); break;
                }
                // A missing value becomes "?", so text never shows an empty slot.
                args[a.Key] = value ?? "?";
            }
            return args;
        }

        /// <summary>Dev console: the player's memory counters, biomes and chronicle.</summary>
        public string DescribeMemory(long playerId, double now, double secondsPerDay)
        {
            PlayerQuestData data = FindPlayer(playerId);
            if (data == null) return "player not registered";
            PlayerMemory m = MemoryOf(data);
            // Day labels are 1-based: at 2500 s with 1200 s per day the label is "day 3"; a
            // non-positive day length shows raw seconds.
            string SinceLabel(double at) => secondsPerDay > 0
                ? "day " + ((int)(at / secondsPerDay) + 1).ToString(CultureInfo.InvariantCulture)
                : at.ToString("0", CultureInfo.InvariantCulture);
            var lines = new List<string>
            {
                "Memory of " + data.Name + ": " + m.Counters.Count + " counter(s), "
                             + m.Visited.Count + " place(s) seen, " + m.Chronicle.Count + " chronicle line(s)"
            };
            // Counters are grouped by the family before the first colon, e.g. "kill:any" and
            // "kill:$x" both list under "kill".
            foreach (var group in m.Counters.OrderBy(c => c.Key, StringComparer.Ordinal)
                                       .GroupBy(c => c.Key.Substring(0, Math.Max(0, c.Key.IndexOf(':')))))
                lines.Add("  " + group.Key + ": " + string.Join(", ", group.Select(c => c.Key.Substring(group.Key.Length + 1) + "=" + c.Value)));
            lines.Add("  biomes: " + string.Join(", ", m.Biomes.OrderBy(b => b.Value).Select(b => b.Key + " (" + SinceLabel(b.Value) + ")")));
            lines.Add("  chronicle (newest first):");
            // Only the newest 15 chronicle lines are listed.
            foreach (var c in m.Chronicle.AsEnumerable().Reverse().Take(15))
                lines.Add($"    {SinceLabel(c.At)}: {c.Kind} {c.Target} x{c.Count}");
            return string.Join("\n", lines);
        }

        private static MemoryView BuildMemoryView(PlayerQuestData data)
        {
            PlayerMemory m = MemoryOf(data);
            // Totals come from the "any" counters, which each tally path bumps alongside its
            // specific one.
            return new MemoryView
            {
                Kills = m.Get(MemoryKeys.Of("kill", "any")),
                Bosses = m.Get(MemoryKeys.Of("boss", "any")),
                Explored = m.Get(MemoryKeys.Of("visit", "any")),
                Cleared = m.Get(MemoryKeys.Of("clear", "any")),
                Built = m.Get(MemoryKeys.Of("build", "any")),
                Crafted = m.Get(MemoryKeys.Of("craft", "any")),
                Deaths = m.Get(MemoryKeys.Of("death", "any")),
                Quests = m.Get(MemoryKeys.Of("quest", "any")),
                Biomes = m.Biomes.OrderBy(b => b.Value).Select(b => b.Key).ToList(),
                TopKills = m.Counters.Where(c => c.Key.StartsWith("kill:$", StringComparison.Ordinal))
                    .OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal).Take(5)
                    .Select(c => new KeyValuePair<string, int>(c.Key.Substring("kill".Length + 1), c.Value)).ToList(),
                Chronicle = m.Chronicle.AsEnumerable().Reverse().Take(ViewChronicleLines).ToList()
            };
        }

        // ------------------------------------------------------------------ client sync

        /// <summary>Everything a client needs for display.</summary>
        public PlayerQuestView BuildView(long playerId, double now)
        {
            // An unknown player gets an empty view, not null.
            var view = new PlayerQuestView();
            PlayerQuestData data = FindPlayer(playerId);
            if (data == null) return view;
            // Revision is the counter Touch increments on each change.
            view.Revision = data.Revision;
            view.PerCharacter = settings.PerCharacterProgression();
            view.Progress = EarnedProgress(data).OrderBy(k => k).ToList();
            view.Memory = BuildMemoryView(data);
            view.Echoes = EchoPoints(data, now);
            view.Marked = MarkedCreatures(data);
            view.Rumors = OpenRumors(data, now);

            // Open quests, plus the 10 most recent closed ones (ignored offers left out).
            foreach (var q in data.Quests.Where(q => q.IsOpen)
                .Concat(data.Quests.Where(q => !q.IsOpen && q.Status != QuestStatus.Ignored)
                    .OrderByDescending(q => q.FinishedAt ?? 0.0).Take(10)))
            {
                // Quests whose template is gone still appear, titled with the template id and
                // without objectives.
                content.TryGet(q.TemplateId, out var template);
                var qv = new QuestView
                {
                    InstanceId = q.InstanceId,
                    TemplateId = q.TemplateId,
                    Category = q.Category,
                    Status = q.Status,
                    TitleKey = template?.TitleKey ?? q.TemplateId,
                    DescriptionKey = template?.DescriptionKey,
                    Abandonable = template?.IsAbandonable ?? true,
                    Deferred = q.Deferred,
                    Stage = q.StageIndex,
                    StageCount = template?.Stages.Count ?? 0,
                    SecondsLeft = q.IsOpen && q.ExpiresAt.HasValue ? Math.Max(0.0, q.ExpiresAt.Value - now) : (double?)null,
                    Rewards = q.Rewards,
                    SiteId = q.IsOpen ? q.SiteId : null,
                    Narrative = template?.Generation.Narrative ?? false,
                    // Contract = the quest includes a reach-a-place step.
                    Contract = template != null && template.Stages.Any(s => s.Objectives
                        .Any(o => o.Type == ObjectiveType.ReachSite)),
                    Echo = template?.EchoOnly ?? false,
                    PinX = q.IsOpen ? q.PinX : null,
                    PinZ = q.IsOpen ? q.PinZ : null,
                    TextArgs = q.TextArgs != null && q.TextArgs.Count > 0 ? q.TextArgs : null
                };
                // Objectives are listed only for the current stage of open quests.
                var currentStage = template != null && q.IsOpen ? CurrentStage(q, template) : null;
                if (currentStage != null)
                {
                    foreach (var o in currentStage.Objectives)
                    {
                        if (IsClearSite(o))
                        {
                            // A ClearSite objective expands into one row per creature token.
                            AddClearSiteViews(qv, q, o);
                            continue;
                        }
                        // Current is clamped to Required, so extra progress never shows above
                        // full.
                        q.Progress.TryGetValue(o.Id, out int current);
                        // TargetToken: for ReachSite, the opportunity's title; with an override,
                        // the stored token, or the killer text argument when the override pins one
                        // creature; otherwise the catalog token. Measured is false only for a
                        // ScaleToSite objective that has no census override yet.
                        qv.Objectives.Add(new ObjectiveView
                        {
                            Id = o.Id,
                            Type = o.Type,
                            Target = o.Target,
                            TargetToken = o.Type == ObjectiveType.ReachSite
                                ? (content.TryGetOpportunity(o.Target ?? string.Empty, out var opp) && opp != null ? opp.TitleKey : o.Target)
                                : (q.TargetOverride != null && q.TargetOverride.TryGetValue(o.Id, out var over)
                                    ? (over.StartsWith(ZdoTargetPrefix, StringComparison.Ordinal) && q.TextArgs.TryGetValue("killer", out var killerName)
                                        ? killerName : over)
                                    : TokenFor(o)),
                            DescriptionKey = o.DescriptionKey,
                            Current = Math.Min(current, Req(q, o)),
                            Required = Req(q, o),
                            Watching = o.Type == ObjectiveType.Survive && q.Watch.TryGetValue(o.Id, out var started) && started >= 0.0,
                            AtSite = o.AtSite || o.Type == ObjectiveType.Loot || o.Type == ObjectiveType.OpenChests,
                            ScaleToSite = o.ScaleToSite,
                            Measured = !o.ScaleToSite || q.RequiredOverride.ContainsKey(o.Id)
                        });
                    }
                }
                view.Quests.Add(qv);
            }
            // Accepted places without a quest, newest 20.
            foreach (var r in data.Sites.Values
                .Where(s => s.Status == SiteStatus.Accepted && s.QuestInstanceId == null)
                .OrderByDescending(s => s.AnsweredAt ?? 0.0).Take(20))
            {
                // Records whose opportunity is gone are skipped.
                if (!content.TryGetOpportunity(r.OpportunityId ?? string.Empty, out var definition)) continue;
                view.Sites.Add(new SiteView
                {
                    Key = r.Key,
                    OpportunityId = r.OpportunityId,
                    TitleKey = definition?.TitleKey ?? r.Prefab,
                    Kind = r.Kind,
                    Prefab = r.Prefab,
                    Biome = r.Biome,
                    Status = r.Status,
                    QuestAvailable = definition?.Quest != null
                });
            }
            return view;
        }

        private static QuestStageDefinition CurrentStage(QuestInstance q, QuestTemplate t)
        {
            // Null for an index past the last stage or below zero; callers then have nothing to
            // evaluate.
            return q.StageIndex >= 0 && q.StageIndex < t.Stages.Count ? t.Stages[q.StageIndex] : null;
        }

        /// <summary>Token presented for an objective when no concrete event has been seen for it.</summary>
        private string TokenFor(ObjectiveDefinition o)
        {
            // Catalog token by objective type; Loot with target "Any" and other types have none.
            switch (o.Type)
            {
                case ObjectiveType.Kill: return catalog.GetCreatureToken(o.Target);
                case ObjectiveType.Gather:
                case ObjectiveType.Craft: return catalog.GetItemToken(o.Target);
                case ObjectiveType.Loot: return string.Equals(o.Target, "Any", StringComparison.OrdinalIgnoreCase) ? null : catalog.GetItemToken(o.Target);
                case ObjectiveType.Build: return catalog.GetPieceToken(o.Target);
                default: return null;
            }
        }

        private bool Matches(ObjectiveDefinition o, ClaimMessage c, QuestInstance quest = null)
        {
            // Biome-scoped objectives: every claim carries the player's current biome.
            if (o.Biomes.Count > 0 && !o.Biomes.Any(b => string.Equals(b, c.Biome, StringComparison.OrdinalIgnoreCase)))
                return false;
            // Each type accepts only its own claim kind. A Kill with a "zdo:" override accepts
            // only a MarkedDeath of that creature, and a ClearSite kill accepts any SiteDeath.
            switch (o.Type)
            {
                case ObjectiveType.Kill:
                    if (IsClearSite(o))
                        return c.Kind == ClaimKind.SiteDeath;
                    string over;
                    if (quest?.TargetOverride != null && quest.TargetOverride.TryGetValue(o.Id, out over)
                        && over.StartsWith(ZdoTargetPrefix, StringComparison.Ordinal))
                        return c.Kind == ClaimKind.MarkedDeath
                            && string.Equals(ZdoTargetPrefix + c.Target, over, StringComparison.Ordinal);
                    // The quest is passed so a token override replaces the template target.
                    return c.Kind == ClaimKind.Kill && TokenEquals(o, c, quest);
                case ObjectiveType.Gather: return c.Kind == ClaimKind.Gather && TokenEquals(o, c);
                case ObjectiveType.Craft: return c.Kind == ClaimKind.Craft && TokenEquals(o, c);
                case ObjectiveType.Build: return c.Kind == ClaimKind.Build && TokenEquals(o, c);
                case ObjectiveType.Explore: return c.Kind == ClaimKind.Explore && string.Equals(o.Target, c.Target, StringComparison.OrdinalIgnoreCase);
                case ObjectiveType.OpenChests: return c.Kind == ClaimKind.ChestOpened;
                // Loot counts Gather claims; the place check is done by ApplyClaim.
                case ObjectiveType.Loot: return c.Kind == ClaimKind.Gather
                    && (string.Equals(o.Target, "Any", StringComparison.OrdinalIgnoreCase) || TokenEquals(o, c));
                default: return false;
            }
        }

        private bool TokenEquals(ObjectiveDefinition o, ClaimMessage c, QuestInstance quest = null)
        {
            string over;
            // An override wins outright and must match exactly; the template target is then
            // ignored.
            if (quest != null && quest.TargetOverride != null && quest.TargetOverride.TryGetValue(o.Id, out over))
                return string.Equals(over, c.Target, StringComparison.Ordinal);
            // Without an override, the raw target or its catalog token matches, compared
            // ordinally.
            if (string.Equals(o.Target, c.Target, StringComparison.Ordinal)) return true;
            string token = TokenFor(o);
            return token != null && string.Equals(token, c.Target, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the override only for ScaleToSite or "Killer" objectives that have one; every
        /// other objective uses Required.
        /// </summary>
        private static int Req(QuestInstance quest, ObjectiveDefinition o)
        {
            int over;
            // Scaled and "Killer" objectives may carry a per-instance requirement.
            return (!o.ScaleToSite && o.Target != "Killer")
                || quest.RequiredOverride == null
                || !quest.RequiredOverride.TryGetValue(o.Id, out over)
                ? o.Required
                : over;
        }

        // A census claim scales the objectives of a quest at the same place; requirements only
        // ever go up.
        private bool ApplySiteCensus(PlayerQuestData data, QuestInstance quest, QuestTemplate template, ClaimMessage claim)
        {
            // A census applies only at the quest's own place and to its current stage.
            if (quest.SiteId == null || !string.Equals(quest.SiteId, claim.Site, StringComparison.Ordinal)) return false;
            var stage = CurrentStage(quest, template);
            if (stage == null) return false;
            bool changed = false;
            foreach (var o in stage.Objectives.Where(o => o.ScaleToSite && o.Type == ObjectiveType.Kill && !IsClearSite(o)))
            {
                // The census Target must name the objective's creature, directly or by catalog
                // token.
                if (!TokenEquals(o, claim)) continue;
                if (quest.Progress.TryGetValue(o.Id, out int done) && done >= Req(quest, o)) continue;
                // Example: Required 3 and ScaleCap 10 give 7 for a census of 7, 10 for 15, and 3
                // for 1. A finished objective, or a census not above the current override, is
                // skipped, so requirements only rise.
                int scaled = Math.Max(o.Required, Math.Min(o.ScaleCap, claim.Amount));
                if (quest.RequiredOverride.ContainsKey(o.Id) && scaled <= Req(quest, o)) continue;
                quest.RequiredOverride[o.Id] = scaled;
                changed = true;
            }
            // Chest objectives scale by the chest census (amount 0 = an empty place).
            if (claim.Target == ChestCensus)
            {
                foreach (var o in stage.Objectives.Where(o => o.Type == ObjectiveType.OpenChests && o.ScaleToSite))
                {
                    quest.Progress.TryGetValue(o.Id, out int opened);
                    bool carried = quest.RequiredOverride.ContainsKey(o.Id);
                    if (carried && opened >= Req(quest, o)) continue;
                    // An empty chest census sets the requirement to 0 and writes the progress
                    // entry, because CheckStage counts an objective done only when a progress
                    // entry exists.
                    if (claim.Amount <= 0)
                    {
                        if (carried) continue;        // never revoke a higher census
                        quest.RequiredOverride[o.Id] = 0;
                        quest.Progress[o.Id] = opened;
                        changed = true;
                    }
                    else
                    {
                        int scaled = Math.Max(o.Required, Math.Min(o.ScaleCap, claim.Amount));
                        if (carried && scaled <= Req(quest, o)) continue;
                        quest.RequiredOverride[o.Id] = scaled;
                        changed = true;
                    }
                }
            }
            // ClearSite objectives keep one target per creature token; a zero summary confirms the
            // place empty and completes the known targets.
            foreach (var o in stage.Objectives.Where(IsClearSite))
            {
                // A chest census leaves ClearSite targets alone.
                if (claim.Target == ChestCensus) break;
                Dictionary<string, int> targets;
                quest.SiteTargets.TryGetValue(o.Id, out targets);
                if (claim.Target == CensusSummary)
                {
                    // A non-zero summary carries no per-token counts and changes nothing.
                    if (claim.Amount != 0) continue;
                    if (targets == null)
                    {
                        // An empty target map makes ClearSiteDone true, since All over no targets
                        // holds.
                        quest.SiteTargets[o.Id] = new Dictionary<string, int>();
                        changed = true;
                    }
                    else
                    {
                        foreach (var kv in targets)
                        {
                            string key = ClearKey(o, kv.Key);
                            quest.Progress.TryGetValue(key, out int done);
                            // Each known target is filled to its count, completing the objective.
                            if (done < kv.Value) { quest.Progress[key] = kv.Value; changed = true; }
                        }
                        if (changed)
                            Log("place " + quest.SiteId + " confirmed empty: '" + o.Id + "' completed for " + quest.InstanceId);
                    }
                }
                else
                {
                    if (targets == null)
                        quest.SiteTargets[o.Id] = targets = new Dictionary<string, int>();
                    // Each token's target is clamped to 1..ScaleCap.
                    int scaled = Math.Max(1, Math.Min(o.ScaleCap, claim.Amount));
                    targets.TryGetValue(claim.Target, out int existing);
                    quest.Progress.TryGetValue(ClearKey(o, claim.Target), out int killed);
                    // A target only grows, and only while not yet fully killed: target 3 with 1
                    // killed accepts a census of 5, but after 3 kills the token stays at 3.
                    if (scaled > existing && (existing <= 0 || killed < existing))
                    {
                        targets[claim.Target] = scaled;
                        changed = true;
                    }
                }
            }
            if (claim.Target == ChestCensus)
            {
                // Measured counts keep the highest value seen; they become the site baseline when
                // the quest completes.
                quest.MeasuredChests = Math.Max(quest.MeasuredChests, claim.Amount);
            }
            else if (claim.Target != CensusSummary)
            {
                // The place's measured population: all ClearSite targets plus scaled kill requirements.
                int clearTotal = quest.SiteTargets.Values.Where(t => t != null).Sum(t => t.Values.Sum());
                int killTotal = stage.Objectives.Where(o => o.ScaleToSite && o.Type == ObjectiveType.Kill && !IsClearSite(o))
                    .Sum(o => Req(quest, o));
                quest.MeasuredCreatures = Math.Max(quest.MeasuredCreatures, clearTotal + killTotal);
            }
            if (changed) Touch(data);
            return changed;
        }

        // Fixed rewards plus a stable pick from the reward pool, seeded by the place and run.
        private List<FrozenReward> RollRewards(QuestTemplate template, string placeKey, int run)
        {
            // Fixed rewards freeze as in FreezeReward; picks can never exceed the pool size.
            var rewards = template.Rewards.Select(FreezeReward).Where(r => r != null).ToList();
            var pool = template.RewardPool ?? new List<RewardDefinition>();
            int picks = Math.Min(template.RewardPicks, pool.Count);
            if (picks <= 0) return rewards;
            // Seed text is the place key, "#", then the run, e.g. "K:P:12:-8#2"; the same place
            // and run give the same seed and so the same shuffle.
            var rng = new Random(StableSeed(placeKey + "#" + run.ToString(CultureInfo.InvariantCulture)));
            // Sorting by id first makes the shuffle independent of the pool's order in the
            // template.
            var shuffled = pool.OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
            // Fisher–Yates shuffle from the end; the first picks entries are then frozen, and
            // entries that freeze to null reduce the count.
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var tmp = shuffled[i];
                shuffled[i] = shuffled[j];
                shuffled[j] = tmp;
            }
            rewards.AddRange(shuffled.Take(picks).Select(FreezeReward).Where(r => r != null));
            return rewards;
        }

        // FNV-1a hash of the text.
        private static int StableSeed(string text)
        {
            // The 32-bit FNV offset basis and prime: each char is XORed in, then multiplied,
            // wrapping modulo 2^32 in the default unchecked context, and the bits are read back as
            // int. Null text hashes like empty text.
            uint hash = 2166136261u;
            foreach (char ch in text ?? string.Empty)
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            return (int)hash;
        }

        private static bool IsClearSite(ObjectiveDefinition o)
        {
            // A Kill whose target is "AnyAtSite"; its progress lives under ClearKey entries, not
            // under its own id.
            return o.Type == ObjectiveType.Kill && o.Target == "AnyAtSite";
        }

        private static string ClearKey(ObjectiveDefinition o, string token)
        {
            // Example: objective "o1" and token "$t" give "o1|$t".
            return o.Id + "|" + token;
        }

        private static bool ClearSiteDone(QuestInstance quest, ObjectiveDefinition o)
        {
            Dictionary<string, int> targets;
            if (!quest.SiteTargets.TryGetValue(o.Id, out targets) || targets == null) return false;
            // No map means not done; every recorded token must reach its count.
            return targets.All(t => quest.Progress.TryGetValue(ClearKey(o, t.Key), out int done) && done >= t.Value);
        }

        private bool AdvanceClearSite(PlayerQuestData data, QuestInstance quest, QuestTemplate template, ObjectiveDefinition o, string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            Dictionary<string, int> targets;
            quest.SiteTargets.TryGetValue(o.Id, out targets);
            // A token with no census target gets int.MaxValue, so kills count but never finish and
            // no tally notice is sent.
            int required = targets != null && targets.TryGetValue(token, out int target) ? target : int.MaxValue;
            string key = ClearKey(o, token);
            quest.Progress.TryGetValue(key, out int done);
            if (done >= required) return false;
            // Adds exactly one per claim, whatever the claim's amount.
            quest.Progress[key] = done + 1;
            Touch(data);
            if (required != int.MaxValue && done + 1 < required)
                sink.Notice(data.PlayerId, string.Format("{0}: {1} {2}/{3}", template.TitleKey, token, done + 1, required), false, true);
            return true;
        }

        private void AddClearSiteViews(QuestView qv, QuestInstance q, ObjectiveDefinition o)
        {
            Dictionary<string, int> targets;
            q.SiteTargets.TryGetValue(o.Id, out targets);
            // Before any census, a single placeholder row shows 0/1, unmeasured.
            if (targets == null)
            {
                qv.Objectives.Add(new ObjectiveView
                {
                    Id = o.Id, Type = o.Type, Target = o.Target, AtSite = true, ScaleToSite = true,
                    Current = 0, Required = 1, Measured = false
                });
                return;
            }
            // Rows are sorted by token for a stable display.
            foreach (var t in targets.OrderBy(t => t.Key, StringComparer.Ordinal))
            {
                q.Progress.TryGetValue(ClearKey(o, t.Key), out int done);
                qv.Objectives.Add(new ObjectiveView
                {
                    Id = ClearKey(o, t.Key), Type = o.Type, Target = t.Key, TargetToken = t.Key,
                    Current = Math.Min(done, t.Value), Required = t.Value, AtSite = true, ScaleToSite = true
                });
            }
        }

        private bool Advance(PlayerQuestData data, QuestInstance quest, QuestTemplate template, ObjectiveDefinition o, int amount)
        {
            quest.Progress.TryGetValue(o.Id, out int current);
            // An already finished objective returns false, so it does not count as movement.
            if (current >= Req(quest, o)) return false;
            // Progress is capped at the requirement: 3 of 5 plus an amount of 4 gives 5, not 7.
            int next = Math.Min(Req(quest, o), current + amount);
            quest.Progress[o.Id] = next;
            Touch(data);
            // Only intermediate tallies are announced; finishing shows through stage or completion
            // notices.
            if (next < Req(quest, o))
                sink.Notice(data.PlayerId, string.Format("{0}: {1}/{2}", template.TitleKey, next, Req(quest, o)), false, true);
            return true;
        }

        private void EvaluateStageEntry(PlayerQuestData data, QuestInstance quest, QuestTemplate template, WorldContextSnapshot world, PlayerContext playerCtx, double now)
        {
            var stage = CurrentStage(quest, template);
            if (stage == null) return;
            bool moved = false;
            foreach (var o in stage.Objectives)
            {
                // BossMilestone completes on entry only with CountPreviousBossDefeats on and the
                // world key already set; Explore completes if the player already stands in the
                // target biome.
                if (o.Type == ObjectiveType.BossMilestone && settings.CountPreviousBossDefeats() && world != null && world.HasGlobalKey(o.Target))
                {
                    moved |= Advance(data, quest, template, o, o.Required);
                }
                else if (o.Type == ObjectiveType.Explore && playerCtx != null && string.Equals(playerCtx.Biome, o.Target, StringComparison.OrdinalIgnoreCase))
                {
                    moved |= Advance(data, quest, template, o, o.Required);
                }
                else if (o.Type == ObjectiveType.ReachSite)
                {
                    // Each entry into a ReachSite stage drops any earlier reveal and searches
                    // afresh.
                    quest.RevealedOpportunity = null;
                    quest.SiteId = null;
                    quest.PinX = quest.PinZ = null;
                    TryReveal(data, quest, template, o, world, playerCtx, now);
                    // TryReveal may have closed the quest; stop evaluating then.
                    if (quest.Status != QuestStatus.Active) return;
                }
            }
            // CheckStage runs last, so objectives credited on entry can finish the stage at once.
            CheckStage(data, quest, template, world, playerCtx, now);
        }

        // Picks the nearest suitable place for a contract; none within range closes the quest.
        private void TryReveal(PlayerQuestData data, QuestInstance quest, QuestTemplate template, ObjectiveDefinition o, WorldContextSnapshot world, PlayerContext playerCtx, double now)
        {
            // Nothing happens without a player context or FindSite callback, or once revealed;
            // RetryReveals calls again on later ticks.
            if (playerCtx == null || settings.FindSite == null || quest.RevealedOpportunity != null) return;
            content.TryGetOpportunity(o.Target ?? string.Empty, out var definition);
            float max = settings.ContractMaxDistance();
            // Places targeted by an open quest and places this player completed as place quests
            // are excluded.
            var taken = new HashSet<string>(data.Quests.Where(q => q.IsOpen && q.SiteId != null).Select(q => q.SiteId), StringComparer.Ordinal);
            var finished = new HashSet<string>(data.Sites.Values.Where(r => r.Status == SiteStatus.Completed)
                .Select(r => SiteId(r.Prefab, r.X, r.Z)), StringComparer.Ordinal);
            SiteSighting found = settings.FindSite(o.Target, playerCtx.X, playerCtx.Z, s =>
            {
                string id = SiteId(s.Prefab, s.X, s.Z);
                // A candidate must lie within ContractMaxDistance and in a biome open to this
                // player.
                return s.Distance <= max && !taken.Contains(id) && !finished.Contains(id) && BiomeLock(s.Biome, world, data) == null;
            });
            if (found == null)
            {
                // With no candidate the quest expires, without a cooldown.
                Close(data, quest, QuestStatus.Expired, now, 0.0);
                sink.Notice(data.PlayerId, "$wow_msg_trail_cold " + template.TitleKey, true, false);
                Log(string.Format("contract {0} ({1}) for {2}: no '{3}' within {4:0} m; the trail went cold",
                    quest.TemplateId, quest.InstanceId, data.Name, o.Target, max));
                return;
            }
            quest.RevealedOpportunity = o.Target;
            quest.SiteId = SiteId(found.Prefab, found.X, found.Z);
            quest.PinX = found.X;
            quest.PinZ = found.Z;
            Touch(data);
            sink.Notice(data.PlayerId, "$wow_msg_revealed " + (definition?.TitleKey ?? o.Target), true, false);
            Log(string.Format("contract {0} ({1}) for {2}: revealed {3} ({4:0} m, {5})",
                quest.TemplateId, quest.InstanceId, data.Name, quest.SiteId, found.Distance, found.Biome));
        }

        private IEnumerable<RememberedPlace> ClearedPlaces(PlayerQuestData data)
        {
            // Site records come first, so their data wins for a SiteId present in both sources.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in data.Sites.Values.Where(r => r.TimesCompleted > 0))
            {
                string id = SiteId(record.Prefab, record.X, record.Z);
                if (seen.Add(id))
                    yield return new RememberedPlace
                    {
                        SiteId = id, OpportunityId = record.OpportunityId, X = record.X, Z = record.Z, ClearedAt = record.CompletedAt
                    };
            }
            foreach (var place in MemoryOf(data).Places)
            {
                if (seen.Add(place.SiteId)) yield return place;
            }
        }

        // ------------------------------------------------------------------ echoes

        /// <summary>Echo points for this player: cleared places past their cooldown, and places
        /// where they fell.</summary>
        public List<EchoPoint> EchoPoints(PlayerQuestData data, double now)
        {
            var points = new List<EchoPoint>();
            PlayerMemory m = MemoryOf(data);
            if (settings.EchoPlacesEnabled())
            {
                // A place needs the cooldown to have passed both since it was cleared and since
                // its last echo.
                double cooldown = settings.EchoPlaceCooldownSeconds();
                // Places that an open quest points at get no echo.
                var occupied = new HashSet<string>(data.Quests.Where(q => q.IsOpen && q.SiteId != null).Select(q => q.SiteId), StringComparer.Ordinal);
                foreach (var place in ClearedPlaces(data))
                {
                    if (occupied.Contains(place.SiteId) || now - place.ClearedAt < cooldown) continue;
                    if (m.Echoed.TryGetValue(place.SiteId, out double echoed) && now - echoed < cooldown) continue;
                    points.Add(new EchoPoint { Id = EchoPlacePrefix + place.SiteId, X = place.X, Z = place.Z, Radius = PlaceEchoRadius });
                }
            }
            if (settings.EchoFallsEnabled())
            {
                foreach (var fall in m.Falls.Where(f => !f.Done))
                {
                    // A living killer makes the echo immediate and binds it to that creature;
                    // otherwise the fall waits EchoFallDelaySeconds.
                    if (KillerAlive(fall))
                        points.Add(new EchoPoint { Id = fall.Id, X = fall.X, Z = fall.Z, Radius = FallEchoRadius, Creature = fall.KillerZdo });
                    else if (now - fall.At >= settings.EchoFallDelaySeconds())
                        points.Add(new EchoPoint { Id = fall.Id, X = fall.X, Z = fall.Z, Radius = FallEchoRadius });
                }
            }
            return points;
        }

        private bool KillerAlive(FallSite f)
        {
            // False when there is no killer id or no CreatureExists callback.
            return f.KillerZdo != null && settings.CreatureExists != null && settings.CreatureExists(f.KillerZdo);
        }

        public List<string> MarkedCreatures(PlayerQuestData data)
        {
            // Creature ids of living killers of pending falls, plus creatures pinned by active
            // quests, without duplicates.
            var marked = MemoryOf(data).Falls.Where(f => !f.Done && KillerAlive(f)).Select(f => f.KillerZdo).ToList();
            foreach (var q in data.Quests.Where(q => q.Status == QuestStatus.Active && q.TargetOverride != null))
            {
                marked.AddRange(q.TargetOverride.Values
                    .Where(v => v.StartsWith(ZdoTargetPrefix, StringComparison.Ordinal))
                    .Select(v => v.Substring(ZdoTargetPrefix.Length)));
            }
            return marked.Distinct().ToList();
        }

        // A marked creature that no longer exists: any creature of its kind counts instead.
        private void ReleaseLostTargets(PlayerQuestData data, double now)
        {
            // Without the callback nothing is released.
            if (settings.CreatureExists == null) return;
            foreach (var q in data.Quests.Where(q => q.Status == QuestStatus.Active && q.TargetOverride != null).ToList())
            {
                foreach (var objectiveId in q.TargetOverride.Keys.ToList())
                {
                    string value = q.TargetOverride[objectiveId];
                    // The replacement token comes from the quest's "killer" text argument; without
                    // it the pin stays. RequiredOverride is kept as it is.
                    if (value.StartsWith(ZdoTargetPrefix, StringComparison.Ordinal)
                        && !settings.CreatureExists(value.Substring(ZdoTargetPrefix.Length))
                        && q.TextArgs.TryGetValue("killer", out var killer))
                    {
                        q.TargetOverride[objectiveId] = killer;
                        Touch(data);
                        sink.Notice(data.PlayerId, "$wow_revenge_gone " + killer, false, false);
                        Log("rematch " + q.InstanceId + " for " + data.Name + ": the marked " + killer + " is gone; any of its kind counts now");
                    }
                }
            }
        }

        // A fall is reported as "biome:x:z[:cause[:killer:token:health[:zdo]]]".
        private static void RememberFall(PlayerMemory m, string target, double now)
        {
            var parts = target.Split(':');
            float x, z;
            // Fewer than three parts or unparsable coordinates drop the report.
            if (parts.Length < 3
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return;
            // The id comes from the timestamp; when taken, "b" is appended until unique, e.g.
            // "fall:1200" then "fall:1200b".
            string id = EchoFallPrefix + now.ToString("0", CultureInfo.InvariantCulture);
            while (m.Falls.Any(f => f.Id == id)) id += "b";
            var fall = new FallSite
            {
                Id = id, Biome = parts[0], X = x, Z = z, At = now,
                Cause = parts.Length > 3 ? parts[3] : "Other"
            };
            // A creature cause needs killer, token and health (seven parts) or is downgraded to
            // "Other"; unparsable health stays 0.
            if (fall.Cause == EchoCauseCreature && parts.Length >= 7)
            {
                fall.Killer = parts[4];
                fall.KillerToken = parts[5];
                float health;
                float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out health);
                fall.KillerHealth = health;
                // The creature id arrives with dots and is stored with colons, e.g. "12.34"
                // becomes "12:34"; "-" or no dot means none.
                if (parts.Length >= 8 && parts[7] != "-" && parts[7].Contains("."))
                    fall.KillerZdo = parts[7].Replace('.', ':');
            }
            else if (fall.Cause == EchoCauseCreature)
            {
                fall.Cause = "Other";
            }
            m.Falls.Add(fall);
            // Oldest falls are dropped once past MaxFalls.
            if (m.Falls.Count > PlayerMemory.MaxFalls) m.Falls.RemoveRange(0, m.Falls.Count - PlayerMemory.MaxFalls);
        }

        private string ApplyEcho(PlayerQuestData data, ClaimMessage claim, PlayerContext playerCtx, double now)
        {
            // The echo must be available to this player right now, so spent or not-yet-ready ones
            // are refused.
            var point = EchoPoints(data, now).FirstOrDefault(p => p.Id == claim.Target);
            if (point == null) return "no such echo now";
            // The distance check is skipped for a local player and for creature-bound points.
            if (playerCtx != null && !playerCtx.IsLocal && point.Creature == null)
            {
                float dx = playerCtx.X - point.X;
                float dz = playerCtx.Z - point.Z;
                if (Math.Sqrt(dx * dx + dz * dz) > point.Radius + EchoServerSlack)
                    return "echo reported far from the player";
            }
            PlayerMemory m = MemoryOf(data);
            // Day length floored at 60 s for the day counts below.
            double day = Math.Max(NoCandidateRetrySeconds, settings.SecondsPerDay());

            if (point.Id.StartsWith(EchoPlacePrefix, StringComparison.Ordinal))
            {
                string site = point.Id.Substring(EchoPlacePrefix.Length);
                var place = ClearedPlaces(data).First(p => p.SiteId == site);
                m.Echoed[site] = now;
                content.TryGetOpportunity(place.OpportunityId ?? string.Empty, out var definition);
                // "Stirs" when repeat is enabled and the repeat time has passed since clearing.
                bool stirs = settings.SiteRepeatSeconds() > 0.0 && now - place.ClearedAt >= settings.SiteRepeatSeconds();
                // At least 1: cleared 3000 s ago with 1200 s days gives 2.
                int days = Math.Max(1, (int)((now - place.ClearedAt) / day));
                sink.Notice(data.PlayerId, string.Format("$wow_echo_place {0} ({1} $wow_echo_days) {2}",
                    definition?.TitleKey ?? place.OpportunityId, days, stirs ? "$wow_echo_place_stirs" : "$wow_echo_place_quiet"), false, false);
                m.Remember(ChronicleKind.EchoPlace, place.OpportunityId, days, now);
                Touch(data);
                Log(string.Format("echo for {0}: passed {1}, cleared {2} day(s) ago", data.Name, site, days));
                return null;
            }

            var fall = m.Falls.First(f => f.Id == point.Id);
            // Counts open quests from echo-only templates.
            int openEchoes = data.Quests.Count(q => q.IsOpen && content.TryGet(q.TemplateId, out var t) && t.EchoOnly);
            if (openEchoes >= MaxOpenEchoes)
                return string.Format("{0} reunions already open; this echo waits", openEchoes);
            fall.Done = true;
            // The chronicle count is the in-game day of the fall, 1-based.
            m.Remember(ChronicleKind.EchoFall, fall.Biome, (int)(fall.At / day) + 1, now);
            var reunion = PickReunion(fall);
            // A killer is found only for a creature-bound point with a known killer token.
            bool killerFound = point.Creature != null && fall.KillerToken != null;
            sink.Notice(data.PlayerId, killerFound
                ? "$wow_echo_found " + fall.KillerToken + "! " + (reunion != null ? "$wow_echo_begins " + reunion.TitleKey : string.Empty)
                : reunion != null ? "$wow_echo_fall $wow_echo_begins " + reunion.TitleKey : "$wow_echo_fall", true, false);
            if (reunion != null)
            {
                var quest = CreateOffer(data, reunion, fall.Biome, now);
                quest.TextArgs["day"] = ((int)(fall.At / day) + 1).ToString(CultureInfo.InvariantCulture);
                if (fall.KillerToken != null) quest.TextArgs["killer"] = fall.KillerToken;
                foreach (var o in reunion.Stages.SelectMany(s => s.Objectives).Where(o => o.Type == ObjectiveType.Kill && o.Target == "Killer"))
                {
                    if (killerFound)
                    {
                        // A found killer pins the objective to that creature with one kill.
                        // Otherwise any creature of the killer's token counts, and health sets the
                        // count: 800 or more gives 1, 200 to 799 gives 2, below 200 gives 3.
                        quest.TargetOverride[o.Id] = ZdoTargetPrefix + fall.KillerZdo;
                        quest.RequiredOverride[o.Id] = 1;
                    }
                    else
                    {
                        quest.TargetOverride[o.Id] = fall.KillerToken;
                        quest.RequiredOverride[o.Id] = fall.KillerHealth >= 800f ? 1 : fall.KillerHealth >= 200f ? 2 : 3;
                    }
                }
                // The reunion starts at once, with no world snapshot and no MaxActive check; the
                // "Killer" requirements set above survive StartQuest.
                StartQuest(data, quest, reunion, null, playerCtx, now);
                Log("echo for " + data.Name + ": back where they fell (" + fall.Biome + ", " + fall.Cause
                    + (fall.Killer != null ? " by " + fall.Killer : "") + "); started " + reunion.Id + " as " + quest.InstanceId);
            }
            else
            {
                Touch(data);
            }
            return null;
        }

        private QuestTemplate PickReunion(FallSite fall)
        {
            // Only echo-only templates listing the fall's biome, in ordinal order for a stable
            // choice.
            var templates = content.AvailableTemplates
                .Where(t => t.EchoOnly && t.Eligibility.Biomes.Any(b => string.Equals(b, fall.Biome, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(t => t.Id, StringComparer.Ordinal).ToList();
            bool killerKnown = fall.Cause == EchoCauseCreature && !string.IsNullOrEmpty(fall.KillerToken);
            // First a template whose causes include this one (a creature cause only with a known
            // killer), then a generic template with no causes, else null.
            return templates.FirstOrDefault(t => t.EchoCauses.Contains(fall.Cause ?? "Other")
                       && (fall.Cause != EchoCauseCreature || killerKnown))
                ?? templates.FirstOrDefault(t => t.EchoCauses.Count == 0);
        }

        // ------------------------------------------------------------------ rumours

        private void TickRumors(PlayerQuestData data, PlayerContext player, WorldContextSnapshot world, double now)
        {
            // No rumours inside interiors or without a FindSite callback.
            if (!settings.RumorsEnabled() || settings.FindSite == null || player == null || player.InInterior) return;
            PlayerMemory m = MemoryOf(data);
            // The first tick only schedules the first rumour one interval ahead.
            if (m.NextRumorAt <= 0.0)
            {
                m.NextRumorAt = now + settings.RumorIntervalSeconds();
                Dirty = true;
                return;
            }
            if (now < m.NextRumorAt) return;
            // The next time is rescheduled even if no place is found below.
            m.NextRumorAt = now + settings.RumorIntervalSeconds();
            Dirty = true;

            // Rumours point to places of the kinds the player has cleared most.
            var kinds = m.Counters.Where(c => c.Key.StartsWith("clear:", StringComparison.Ordinal)
                    && c.Key != MemoryKeys.Of("clear", "any") && c.Value > 0)
                .OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => c.Key.Substring("clear".Length + 1)).ToList();
            if (kinds.Count == 0) return;

            // Cleared places, open quest targets and earlier rumour sites are all excluded.
            var excluded = new HashSet<string>(ClearedPlaces(data).Select(p => p.SiteId), StringComparer.Ordinal);
            excluded.UnionWith(data.Quests.Where(q => q.IsOpen && q.SiteId != null).Select(q => q.SiteId));
            excluded.UnionWith(m.Rumors.Select(r => r.SiteId));
            float max = settings.RumorMaxDistance();
            foreach (var opportunityId in kinds)
            {
                // Rumour sites lie between 150 and RumorMaxDistance away, in biomes open to the
                // player.
                var found = settings.FindSite(opportunityId, player.X, player.Z, s =>
                    s.Distance >= 150f && s.Distance <= max && !excluded.Contains(SiteId(s.Prefab, s.X, s.Z))
                    && BiomeLock(s.Biome, world, data) == null);
                if (found == null) continue;
                m.Rumors.Add(new Rumor
                {
                    SiteId = SiteId(found.Prefab, found.X, found.Z), OpportunityId = opportunityId,
                    X = found.X, Z = found.Z, At = now
                });
                // Oldest rumours are dropped once past MaxRumors.
                if (m.Rumors.Count > PlayerMemory.MaxRumors) m.Rumors.RemoveRange(0, m.Rumors.Count - PlayerMemory.MaxRumors);
                m.Remember(ChronicleKind.Rumor, opportunityId, (int)found.Distance, now);
                content.TryGetOpportunity(opportunityId, out var definition);
                // Bearing in degrees from +z toward +x: 45 gives index 1, "ne"; -90 gives
                // round(-2) = -2, then (-2 % 8 + 8) % 8 = 6, "w".
                double angle = Math.Atan2(found.X - player.X, found.Z - player.Z) * 180.0 / Math.PI;
                string direction = Directions[((int)Math.Round(angle / 45.0) % 8 + 8) % 8];
                // Distance is rounded to the nearest 50 m: 237 becomes 250.
                int distance = (int)(Math.Round(found.Distance / 50f) * 50.0);
                sink.Notice(data.PlayerId, string.Format("$wow_rumor {0} — $wow_dir_{1}, ~{2} m $wow_rumor_pin",
                    definition?.TitleKey ?? opportunityId, direction, distance), true, false);
                Touch(data);
                Log(string.Format("rumour for {0}: {1} at {2} ({3:0}, {4:0}), {5:0} m {6}",
                    data.Name, opportunityId, found.Prefab, found.X, found.Z, found.Distance, direction));
                // At most one rumour per tick, from the most-cleared kind that has a match.
                return;
            }
        }

        private List<RumorView> OpenRumors(PlayerQuestData data, double now)
        {
            // Rumours are shown while not found and within their TTL.
            return MemoryOf(data).Rumors
                .Where(r => !r.Found && now - r.At <= settings.RumorTtlSeconds())
                .Select(r => new RumorView
                {
                    SiteId = r.SiteId,
                    TitleKey = content.TryGetOpportunity(r.OpportunityId ?? string.Empty, out var definition) && definition != null
                        ? definition.TitleKey : r.OpportunityId,
                    X = r.X,
                    Z = r.Z
                }).ToList();
        }

        private void RetryReveals(PlayerQuestData data, PlayerContext player, WorldContextSnapshot world, double now)
        {
            // Only stages with a ReachSite objective retry a reveal.
            foreach (var q in data.Quests.Where(q => q.Status == QuestStatus.Active && q.RevealedOpportunity == null).ToList())
            {
                if (!content.TryGet(q.TemplateId, out var template)) continue;
                var reach = CurrentStage(q, template)?.Objectives.FirstOrDefault(x => x.Type == ObjectiveType.ReachSite);
                if (reach != null) TryReveal(data, q, template, reach, world, player, now);
            }
        }

        // ------------------------------------------------------------------ stages and closing

        private void CheckStage(PlayerQuestData data, QuestInstance quest, QuestTemplate template, WorldContextSnapshot world, PlayerContext playerCtx, double now)
        {
            if (quest.Status != QuestStatus.Active) return;
            var stage = CurrentStage(quest, template);
            if (stage == null) return;
            // ClearSite objectives use the per-token check; others need a progress entry at or
            // above the requirement.
            Func<ObjectiveDefinition, bool> done = o => IsClearSite(o)
                ? ClearSiteDone(quest, o)
                : quest.Progress.TryGetValue(o.Id, out int current) && current >= Req(quest, o);
            // All needs every objective done, Any needs one.
            bool complete = stage.Completion == StageCompletion.All
                ? stage.Objectives.All(done)
                : stage.Objectives.Any(done);
            if (!complete) return;
            if (!string.IsNullOrEmpty(stage.Next))
            {
                // The next stage is found by id; an empty or unknown Next completes the quest.
                int next = template.Stages.FindIndex(s => s.Id == stage.Next);
                if (next >= 0)
                {
                    quest.StageIndex = next;
                    // Per-stage state is cleared, so progress, watches, overrides and targets
                    // never leak into the next stage. Requirements set for "Killer" objectives
                    // stay, as in StartQuest.
                    quest.Progress.Clear();
                    quest.Watch.Clear();
                    foreach (var id in quest.RequiredOverride.Keys.ToList())
                        if (!template.Stages.SelectMany(s => s.Objectives).Any(o => o.Id == id && o.Target == "Killer")) quest.RequiredOverride.Remove(id);
                    quest.SiteTargets.Clear();
                    Touch(data);
                    sink.Notice(data.PlayerId, "$wow_msg_stage " + template.TitleKey, false, false);
                    // Entry evaluation can call back into CheckStage, chaining through stages
                    // already satisfied.
                    EvaluateStageEntry(data, quest, template, world, playerCtx, now);
                    return;
                }
            }
            Complete(data, quest, template, now);
        }

        private void Complete(PlayerQuestData data, QuestInstance quest, QuestTemplate template, double now)
        {
            // Completion cooldown is CooldownDays × SecondsPerDay; 0 days adds none.
            Close(data, quest, QuestStatus.Completed, now, template.Generation.CooldownDays * settings.SecondsPerDay());
            // Completions are counted per template id.
            data.Completed.TryGetValue(template.Id, out int times);
            data.Completed[template.Id] = times + 1;
            RememberQuest(data, template, now);
            sink.Notice(data.PlayerId, "$wow_msg_completed " + template.TitleKey, true, false);
            foreach (var reward in quest.Rewards)
            {
                // One ledger key per reward; an existing key is skipped so no reward is entered
                // twice.
                string key = string.Format("{0}:{1}:{2}:{3}", Save.WorldUid, data.PlayerId, quest.InstanceId, reward.Id);
                if (Save.Ledger.ContainsKey(key)) continue;
                var entry = new LedgerEntry
                {
                    Key = key,
                    PlayerId = data.PlayerId,
                    InstanceId = quest.InstanceId,
                    Type = reward.Type,
                    Skill = reward.Skill,
                    FallbackSkill = reward.FallbackSkill,
                    Levels = reward.Levels,
                    Prefab = reward.Prefab,
                    Amount = reward.Amount,
                    Quality = reward.Quality,
                    Status = LedgerStatus.Pending,
                    CreatedAt = now
                };
                Save.Ledger[key] = entry;
                Dirty = true;
                sink.RewardIssued(entry);
            }
        }

        private void Close(PlayerQuestData data, QuestInstance quest, QuestStatus status, double now, double cooldownSeconds)
        {
            // Shared by every terminal status; clearing ExpiresAt keeps TickExpiry off closed
            // quests.
            quest.Status = status;
            quest.FinishedAt = now;
            quest.ExpiresAt = null;
            quest.Deferred = false;
            // The site hook runs only for Completed and Abandoned.
            if (status == QuestStatus.Completed || status == QuestStatus.Abandoned)
                OnSiteQuestClosed(data, quest, status, now);
            if (cooldownSeconds > 0.0)
            {
                double until = now + cooldownSeconds;
                // Cooldowns only extend: an existing 5000 against a new 4000 keeps 5000.
                if (!data.Cooldowns.TryGetValue(quest.TemplateId, out double existing) || existing < until)
                    data.Cooldowns[quest.TemplateId] = until;
            }
            // Pruning runs after the status change, so this quest is already counted as closed.
            PruneHistory(data);
            Touch(data);
        }

        private static void PruneHistory(PlayerQuestData data)
        {
            // Keeps the 30 most recently finished closed quests; open quests are never removed.
            foreach (var q in data.Quests.Where(q => !q.IsOpen).OrderByDescending(q => q.FinishedAt ?? 0.0)
                .Skip(MaxClosedHistory).ToList())
                data.Quests.Remove(q);
        }

        private void Touch(PlayerQuestData data)
        {
            // Revision, Dirty and the sink notice move together, so each change is both persisted
            // and resent.
            data.Revision++;
            Dirty = true;
            sink.PlayerChanged(data.PlayerId);
        }
    }
}
