/*
 * Drives a quest engine end to end over one content pack of four quests, each test starting from a
 * fresh engine built on a temporary pack folder and a fake catalog. The helpers wrap the engine's
 * calls for player 7: TryOffer and Offer create offers, Intent answers them, Accepted chains the
 * two, and Claim reports gameplay events under unique keys. Results are checked through the
 * returned messages, the player record from FindPlayer, and the notices and rewards the fake sink
 * collects. Time is a plain number passed to each call, so intervals, cooldowns and expiry are
 * driven explicitly.
 */
using System;
using System.Linq;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.Quests;
using WhisperOfTheWorld.WorldAwareness;
using Xunit;

namespace WhisperOfTheWorld.Tests
{
    public sealed class QuestEngineTests : IDisposable
    {
        /// <summary>
        /// Tail of a quest object with a single Kill stage, spliced in after the eligibility of the
        /// 'broken' quest to complete it.
        /// </summary>
        private const string Kill1 = "'stages':[{'id':'s1','objectives':[{'id':'o','type':'Kill','target':'Boar','required':1}]}]}";
        /// <summary>
        /// Single-quoted JSON that PackFolder.Edit parses and re-serializes. 'hunt' has an All
        /// stage followed by an Any stage and carries one item and one skill reward. 'chop' cannot
        /// be abandoned, and 'after' depends on completing 'hunt'. 'broken' depends on 'ghost',
        /// which no quest defines: the load still reports no issue, but the template is refused as
        /// disabled.
        /// </summary>
        private const string Pack = "{'schemaVersion':1,'packId':'engine','revision':1,'quests':["
            + "{'id':'hunt','revision':1,'category':'Side','titleKey':'$t_hunt','eligibility':{'biomes':['Meadows']},'generation':{'cooldownDays':1},'stages':["
            + "{'id':'s1','next':'s2','objectives':[{'id':'boar','type':'Kill','target':'Boar','required':2},{'id':'wood','type':'Gather','target':'Wood','required':3,'biomes':['Meadows']}]},"
            + "{'id':'s2','completion':'Any','objectives':[{'id':'club','type':'Craft','target':'Club','required':1},{'id':'bench','type':'Build','target':'workbench','required':1}]}],"
            + "'rewards':[{'id':'coins','type':'Item','prefab':'Coins','amount':5,'quality':1},{'id':'skill','type':'Skill','skill':'BestCombat','fallbackSkill':'Clubs','levels':1}]},"
            + "{'id':'chop','revision':1,'category':'Side','titleKey':'$t_chop','isAbandonable':false,'stages':[{'id':'s1','objectives':[{'id':'wood','type':'Gather','target':'Wood','required':10}]}]},"
            + "{'id':'after','revision':1,'category':'Side','titleKey':'$t_after','eligibility':{'requiresCompleted':['hunt']},"
            + "'stages':[{'id':'s1','objectives':[{'id':'see','type':'Explore','target':'Meadows','required':1}]}]},"
            + "{'id':'broken','revision':1,'titleKey':'$t_broken','eligibility':{'requiresCompleted':['ghost']}," + Kill1 + "]}";

        /// <summary>
        /// xUnit builds a new instance for each test, so these fields carry no state from one test
        /// to the next.
        /// </summary>
        private readonly PackFolder folder = new PackFolder();
        private readonly FakeSink sink = new FakeSink();
        private readonly EngineSettings settings = new EngineSettings();
        private readonly QuestEngine engine;
        /// <summary>
        /// Id 7 is the one every helper passes to the engine; tests that change this object change
        /// what the next engine call sees.
        /// </summary>
        private readonly PlayerContext player = new PlayerContext { PlayerId = 7, Name = "Ann", Biome = "Meadows" };
        /// <summary>
        /// The lock test reassigns this to a snapshot that carries the unlock key.
        /// </summary>
        private WorldContextSnapshot world = World();
        /// <summary>
        /// Counter behind Claim's default event keys e0, e1 and so on, which keeps ordinary claims
        /// from being refused as duplicates.
        /// </summary>
        private int events;

        public QuestEngineTests()
        {
            // With no edits, Edit just parses Pack and writes it back as standard JSON.
            folder.Write("engine.json", PackFolder.Edit("", Pack).ToString());
            var registry = folder.Load(new FakeCatalog());
            // The pack must load cleanly, including the 'broken' quest with its unknown
            // dependency.
            Assert.Empty(registry.Issues);
            engine = new QuestEngine(registry, new FakeCatalog(), settings, sink);
            engine.Load(null);
        }

        public void Dispose() => folder.Dispose();

        /// <summary>
        /// Only the keys vary; the lock test passes the biome's required key here to open the
        /// biome.
        /// </summary>
        private static WorldContextSnapshot World(params string[] keys) =>
            new WorldContextSnapshot(1, DateTime.UtcNow, 42, "world", true, 1, false, 0, null, keys, null);

        private string TryOffer(double now, string template, bool force = false)
        {
            engine.TryOffer(player, world, now, force, template, out string message);
            return message;
        }

        private QuestInstance Offer(string template)
        {
            // Forced at time 0, which lets a second offer through while another is deferred; the
            // active-limit test relies on this. The new quest is the last one in the player's
            // list.
            Assert.StartsWith("offered " + template, TryOffer(0, template, true));
            return engine.FindPlayer(7).Quests.Last();
        }

        /// <summary>
        /// Returns the engine's refusal text, or null when the answer was applied.
        /// </summary>
        private string Intent(QuestInstance q, IntentAction action, double now = 0) =>
            engine.ApplyIntent(7, new IntentMessage { InstanceId = q.InstanceId, Action = action }, world, player, now);

        private QuestInstance Accepted(string template)
        {
            var q = Offer(template);
            Assert.Null(Intent(q, IntentAction.Accept));
            return q;
        }

        /// <summary>
        /// Only a null key gets a generated one; an empty key passes through and is refused as
        /// malformed. Every claim is made at time 0.
        /// </summary>
        private string Claim(ClaimKind kind, string target, int amount = 1, string biome = "Meadows", string key = null, bool cheated = false) =>
            engine.ApplyClaim(7, new ClaimMessage { EventKey = key ?? "e" + events++, Kind = kind, Target = target, Amount = amount, Biome = biome, Cheated = cheated },
                world, player, 0);

        /// <summary>
        /// Each row changes one gate from the default case. The unlocked row sets the lock key and
        /// also puts it in the world snapshot, which turns the refusal into an offer.
        /// </summary>
        [Theory]
        [InlineData(false, 7, "Meadows", false, null, false, "hunt", "mod disabled by config")]
        [InlineData(true, 0, "Meadows", false, null, false, "hunt", "player id unknown")]
        [InlineData(true, 7, null, false, null, false, "hunt", "player biome not known yet")]
        [InlineData(true, 7, "Meadows", true, null, false, "hunt", "player is inside a dungeon")]
        [InlineData(true, 7, "Meadows", false, "defeated_eikthyr", false, "hunt", "biome Meadows locked until 'defeated_eikthyr'")]
        [InlineData(true, 7, "Meadows", false, "defeated_eikthyr", true, "hunt", "offered hunt as q1")]
        [InlineData(true, 7, "Meadows", false, null, false, "ghost", "unknown template 'ghost'")]
        [InlineData(true, 7, "Meadows", false, null, false, "broken", "template 'broken' is disabled")]
        [InlineData(true, 7, "Meadows", false, null, false, "after", "no eligible template: after: requires completing hunt")]
        [InlineData(true, 7, "Swamp", false, null, false, "hunt", "no eligible template: hunt: needs biome Meadows (player in Swamp)")]
        public void An_offer_needs_a_known_player_in_an_open_biome_and_an_eligible_template(
            bool enabled, long id, string biome, bool interior, string lockKey, bool unlocked, string template, string expected)
        {
            settings.Enabled = () => enabled;
            // Every biome gets the same required key, and null means no lock.
            settings.BiomeRequiredKey = b => lockKey;
            if (unlocked) world = World(lockKey);
            player.PlayerId = id;
            player.Biome = biome;
            player.InInterior = interior;

            Assert.Equal(expected, TryOffer(0, template));
            // A refused offer leaves no quest; the ?? covers the case where player 7 has no record
            // at all.
            Assert.Equal(expected.StartsWith("offered") ? 1 : 0, engine.FindPlayer(7)?.Quests.Count ?? 0);
        }

        [Fact]
        public void Offers_wait_for_an_answer_the_interval_and_the_retry_gate_then_expire()
        {
            // Instance ids count up within the engine: q1 here and q2 after expiry.
            Assert.Equal("offered hunt as q1", TryOffer(0, "hunt"));
            var q = engine.FindPlayer(7).Quests.Single();
            Assert.Equal(QuestStatus.Offered, q.Status);
            // Rewards are frozen when the offer is made; default settings keep 5 coins and the
            // BestCombat skill as named.
            Assert.Equal(new[] { "coins:Coins x5", "skill:BestCombat +1" }, q.Rewards.Select(Describe));
            Assert.Contains("$wow_msg_new_offer", sink.Notices);

            Assert.Equal("an offer is already waiting for an answer", TryOffer(10, "hunt"));
            // Deferring keeps the quest Offered but no longer blocks new offers, so the next
            // refusal comes from the interval check instead.
            Assert.Null(Intent(q, IntentAction.Defer));
            Assert.Equal("offer interval not elapsed", TryOffer(10, "hunt"));
            // At 300 the interval has passed, but hunt itself is still on offer, so no template
            // qualifies.
            Assert.Equal("no eligible template: hunt: already offered/active", TryOffer(300, "hunt"));
            // That empty search arms a retry gate, so one second later the engine does not search
            // again.
            Assert.Equal("nothing eligible recently; retrying soon", TryOffer(301, "hunt"));

            // By 1800 the offer has expired, which frees hunt for a second offer at the same time.
            engine.TickExpiry(1800);
            Assert.Equal(QuestStatus.Expired, q.Status);
            Assert.Equal("offered hunt as q2", TryOffer(1800, "hunt"));
        }

        /// <summary>
        /// The cooldown column is how far past the answer time of 100 the template's cooldown ends,
        /// with 0 meaning none was recorded. Ignoring an offer costs 3600 and abandoning an
        /// accepted quest 1800; a refused answer changes neither status nor cooldown.
        /// </summary>
        [Theory]
        [InlineData("hunt", false, IntentAction.Defer, null, QuestStatus.Offered, 0)]
        [InlineData("hunt", false, IntentAction.Ignore, null, QuestStatus.Ignored, 3600)]
        [InlineData("hunt", false, IntentAction.Abandon, "quest is not active", QuestStatus.Offered, 0)]
        [InlineData("hunt", true, IntentAction.Accept, "not an open offer", QuestStatus.Active, 0)]
        [InlineData("hunt", true, IntentAction.Abandon, null, QuestStatus.Abandoned, 1800)]
        [InlineData("chop", true, IntentAction.Abandon, "quest cannot be abandoned", QuestStatus.Active, 0)]
        public void An_answer_applies_only_to_a_quest_in_the_right_state(
            string template, bool accepted, IntentAction action, string error, QuestStatus status, double cooldown)
        {
            var q = accepted ? Accepted(template) : Offer(template);

            Assert.Equal(error, Intent(q, action, 100));
            Assert.Equal(status, q.Status);
            Assert.Equal(cooldown, engine.FindPlayer(7).Cooldowns.TryGetValue(template, out double until) ? until - 100 : 0);
        }

        [Fact]
        public void Accepting_respects_the_active_limit_per_category()
        {
            // Deferred so that hunt stays an open offer while chop is accepted.
            var hunt = Offer("hunt");
            Intent(hunt, IntentAction.Defer);
            // Both quests are Side, and under the default limit chop alone fills the category.
            Accepted("chop");

            Assert.Equal("active limit reached", Intent(hunt, IntentAction.Accept));
            Assert.Contains("$wow_msg_limit_reached", sink.Notices);
            // The limit is a function, and raising it to 2 for every category lets hunt in.
            settings.MaxActive = _ => 2;
            Assert.Null(Intent(hunt, IntentAction.Accept));
            Assert.Equal(QuestStatus.Active, hunt.Status);
        }

        [Fact]
        public void A_kill_claim_advances_a_kill_objective_by_one()
        {
            var q = Accepted("hunt");

            // The claim names the catalog token rather than the prefab, and its amount of 5 still
            // counts as a single kill.
            Assert.Null(Claim(ClaimKind.Kill, "$enemy_boar", amount: 5));
            Assert.Equal(1, q.Progress["boar"]);
            Assert.Contains("$t_hunt: 1/2", sink.Notices);
            Assert.Null(Claim(ClaimKind.Kill, "Boar"));
            Assert.Equal(2, q.Progress["boar"]);
        }

        /// <summary>
        /// Refused rows: a reused key, a cheated flag, an empty key, a Craft that belongs only to
        /// stage two, Wood gathered outside the objective's Meadows filter, and a death with no
        /// survive objective in the quest.
        /// </summary>
        [Theory]
        [InlineData(ClaimKind.Kill, "Boar", "Meadows", "dup", false, "duplicate event")]
        [InlineData(ClaimKind.Kill, "Boar", "Meadows", "k", true, "cheated item/event")]
        [InlineData(ClaimKind.Kill, "Boar", "Meadows", "", false, "malformed claim")]
        [InlineData(ClaimKind.Craft, "Boar", "Meadows", "k", false, "no matching active objective")]
        [InlineData(ClaimKind.Gather, "Wood", "Swamp", "k", false, "no matching active objective")]
        [InlineData(ClaimKind.Death, "Fall", "Meadows", "k", false, "no survive objective watching")]
        public void A_claim_that_matches_nothing_is_refused(ClaimKind kind, string target, string biome, string key, bool cheated, string error)
        {
            var q = Accepted("hunt");
            // Every row starts from one counted kill under the key 'dup', so the sum stays 1
            // whenever a claim is refused.
            Claim(ClaimKind.Kill, "Boar", key: "dup");

            Assert.Equal(error, Claim(kind, target, 1, biome, key, cheated));
            Assert.Equal(1, q.Progress.Values.Sum());
        }

        [Theory]
        [InlineData(4, 4)]
        [InlineData(0, 1)]
        public void A_gather_claim_counts_its_amount_and_at_least_one(int amount, int progress)
        {
            var q = Accepted("chop");

            // Claimed by token; an amount of 4 counts 4, and an amount of 0 still counts 1.
            Assert.Null(Claim(ClaimKind.Gather, "$item_wood", amount));
            Assert.Equal(progress, q.Progress["wood"]);
        }

        [Fact]
        public void Stages_advance_when_done_and_completion_writes_the_ledger()
        {
            var q = CompleteHunt();

            Assert.Equal(QuestStatus.Completed, q.Status);
            var data = engine.FindPlayer(7);
            // Completed counts completions per template. The cooldown is stored as an end time:
            // 1800 for hunt, which was completed at time 0.
            Assert.Equal(1, data.Completed["hunt"]);
            Assert.Equal(1800, data.Cooldowns["hunt"]);
            Assert.Contains("$wow_msg_completed $t_hunt", sink.Notices);
            // There is one ledger entry per frozen reward, keyed with player 7, instance q1 and
            // the reward id, and each entry is also reported to the sink.
            Assert.Equal(new[] { "0:7:q1:coins", "0:7:q1:skill" }, engine.PendingRewards(7).Select(l => l.Key));
            Assert.Equal(2, sink.Rewards.Count);
            Assert.Equal(5, engine.PendingRewards(7).First().Amount);

            engine.MarkDelivered(7, "0:7:q1:coins");
            // Player 8 does not own this key, so the skill reward stays pending for player 7.
            engine.MarkDelivered(8, "0:7:q1:skill");
            Assert.Equal("0:7:q1:skill", engine.PendingRewards(7).Single().Key);
        }

        [Fact]
        public void Completion_unlocks_dependents_and_a_quest_done_is_not_offered_again()
        {
            CompleteHunt();

            var after = Accepted("after");   // its Explore objective is met on entry
            Assert.Equal(QuestStatus.Completed, after.Status);
            // Forcing does not override the rule against repeating a completed quest.
            Assert.Equal("no eligible template: hunt: already completed (not repeatable)", TryOffer(0, "hunt", true));
        }

        private QuestInstance CompleteHunt()
        {
            var q = Accepted("hunt");
            Claim(ClaimKind.Kill, "Boar");
            Claim(ClaimKind.Kill, "Boar");
            Assert.Equal(0, q.StageIndex);             // "All": the wood is still missing
            Claim(ClaimKind.Gather, "Wood", 3);
            Assert.Equal(1, q.StageIndex);
            // Advancing a stage clears the per-objective progress.
            Assert.Empty(q.Progress);
            Assert.Contains("$wow_msg_stage $t_hunt", sink.Notices);
            Assert.Null(Claim(ClaimKind.Build, "workbench"));   // "Any": one objective ends the stage
            return q;
        }

        /// <summary>
        /// Worked rows: 5 × 1.5 = 7.5 gives 8, and a zero multiplier still leaves 1 item. 150 × 2 =
        /// 300 is capped at 200, and 3 Clubs levels come out as 2. With adaptive rewards off,
        /// BestCombat falls back to Bows. Disabling skill rewards or setting a zero skill
        /// multiplier drops the reward.
        /// </summary>
        [Theory]
        [InlineData(RewardType.Item, 5, null, 1.5f, true, true, "Coins x8")]
        [InlineData(RewardType.Item, 5, null, 0f, true, true, "Coins x1")]
        [InlineData(RewardType.Item, 150, null, 2f, true, true, "Coins x200")]
        [InlineData(RewardType.Skill, 3, "Clubs", 1f, true, true, "Clubs +2")]
        [InlineData(RewardType.Skill, 1, "BestCombat", 1f, true, false, "Bows +1")]
        [InlineData(RewardType.Skill, 1, "Clubs", 1f, false, true, "none")]
        [InlineData(RewardType.Skill, 1, "Clubs", 0f, true, true, "none")]
        public void A_frozen_reward_is_scaled_capped_or_dropped(
            RewardType type, int value, string skill, float multiplier, bool skills, bool adaptive, string expected)
        {
            // Both multipliers get the same value, so one column drives either reward type.
            settings.ItemRewardMultiplier = settings.SkillRewardMultiplier = () => multiplier;
            settings.SkillRewardsEnabled = () => skills;
            settings.AdaptiveSkillRewards = () => adaptive;

            // Amount and Levels both take the value, and Prefab is set only for items.
            var r = engine.FreezeReward(new RewardDefinition
                { Id = "r", Type = type, Prefab = type == RewardType.Item ? "Coins" : null, Amount = value, Quality = 1, Skill = skill, Levels = value, FallbackSkill = "Bows" });

            // Substring(2) strips the "r:" prefix that Describe adds.
            Assert.Equal(expected, r == null ? "none" : Describe(r).Substring(2));
        }

        /// <summary>
        /// Gives "id:Prefab xAmount" for items and "id:Skill +Levels" for anything else.
        /// </summary>
        private static string Describe(FrozenReward r) =>
            r.Id + ":" + (r.Type == RewardType.Item ? r.Prefab + " x" + r.Amount : r.Skill + " +" + r.Levels);
    }
}
