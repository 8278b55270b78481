/*
 * Checks pack validation at two levels. Structural rules run through
 * ContentValidator.ValidateStructure on a pack built in memory from edits of the base pack, and
 * each case expects an error at an exact issue path. Unlock links and game references are checked
 * through a full load from a temporary folder. There they raise no issue but make the registry
 * withhold the quest with a stated reason.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Content.Models;
using Xunit;

namespace WhisperOfTheWorld.Tests
{
    public sealed class ContentValidatorTests : System.IDisposable
    {
        // Edit prefixes and issue paths of the base pack's quest, objective, reward and place.
        private const string Q = "quests[0].", QP = "quests[0:q1]", E = "quests[0].stages[0].objectives[0].", O = QP + ".stages[0].objectives[0]";
        /// <summary>
        /// A path names a list entry by index and, once known, by id, so quests[0:q1] is the base
        /// quest and opportunities[0:cave] its place. Renaming the quest to Q1 changes the path to
        /// quests[0:Q1].
        /// </summary>
        private const string R = "quests[0].rewards[0].", RP = QP + ".rewards[0]", P = "opportunities[0].", PP = "opportunities[0:cave]";

        private readonly PackFolder folder = new PackFolder();

        public void Dispose() => folder.Dispose();

        /// <summary>
        /// Bounds are tested with a value just outside them: revision 0, weight 0, expiresAfterDays
        /// 0, amount 201 over the MaxRewardAmount of 200, quality 5 over 4, skill levels 11 over
        /// 10, Survive 31 nights over 30, and cooldownDays 2000 over 1000. rewardPicks 1 fails
        /// because the pool is empty, which makes the range [0, 0]. Some rules report on the quest,
        /// the objective or the stage list instead of a single field.
        /// </summary>
        [Theory]
        [InlineData("schemaVersion=2", "schemaVersion", "Unsupported schemaVersion 2; this build supports 1.")]
        [InlineData("packId='ab'", "packId", "packId must be 3-64 chars of [a-z0-9_.-].")]
        [InlineData("revision=0", "revision", "revision must be >= 1.")]
        [InlineData("opportunities=null", "opportunities", "opportunities cannot be null (omit it instead).")]
        [InlineData("quests=[];opportunities=[]", "quests", "Pack has no quests and no opportunities.")]
        [InlineData("quests=[null]", "quests[0]", "Null quest entry.")]
        [InlineData("quests=[" + PackFolder.Quest + "," + PackFolder.Quest + "]", "quests[1:q1].id", "Duplicate quest id 'q1'.")]
        [InlineData(Q + "id='Q1'", "quests[0:Q1].id", "id must match [a-z0-9_.-], max 96 chars.")]
        [InlineData(Q + "category=7", QP + ".category", "Unknown category.")]
        [InlineData(Q + "titleKey=null", QP + ".titleKey", "Localization token is required.")]
        [InlineData(Q + "descriptionKey='desc'", QP + ".descriptionKey", "Localization token must look like $some_token.")]
        [InlineData(Q + "eligibility={'minProgressionTier':2,'maxProgressionTier':1}", QP + ".eligibility.maxProgressionTier", "Must be >= minProgressionTier.")]
        [InlineData(Q + "eligibility={'biomes':['Moon']}", QP + ".eligibility.biomes", "Unknown biome 'Moon'.")]
        [InlineData(Q + "eligibility={'requiresCompleted':['Q 2']}", QP + ".eligibility.requiresCompleted", "Invalid quest id 'Q 2'.")]
        [InlineData(Q + "eligibility={'requiredGlobalKeys':['k'],'forbiddenGlobalKeys':['K']}", QP + ".eligibility", "A global key is both required and forbidden.")]
        [InlineData(Q + "eligibility={'memory':[{'key':'kill','min':1}]}", QP + ".eligibility.memory[0].key", "Use 'namespace:target'")]
        [InlineData(Q + "eligibility={'memory':[{'key':'loot:x','min':1}]}", QP + ".eligibility.memory[0].key", "Unknown namespace; use one of:")]
        [InlineData(Q + "eligibility={'memory':[{'key':'kill:Boar'}]}", QP + ".eligibility.memory[0]", "Give min, max or both.")]
        [InlineData(Q + "eligibility={'memory':[{'key':'kill:Boar','min':3,'max':1}]}", QP + ".eligibility.memory[0]", "max must be >= min.")]
        [InlineData(Q + "generation={'weight':0}", QP + ".generation.weight", "Must be in (0, 100].")]
        [InlineData(Q + "generation={'expiresAfterDays':0}", QP + ".generation.expiresAfterDays", "Must be in (0, 1000].")]
        [InlineData(Q + "category='Main';" + Q + "generation={'repeatable':true}", QP + ".generation.repeatable", "Main quests cannot be repeatable.")]
        [InlineData(Q + "textArgs={'a b':'@name'}", QP + ".textArgs", "'a b': use letters, digits or '_'")]
        [InlineData(Q + "textArgs={'who':'@nobody'}", QP + ".textArgs.who", "Unknown source; use a memory key or one of:")]
        [InlineData(Q + "textArgs={'n':'kills'}", QP + ".textArgs.n", "Use a memory key")]
        [InlineData(Q + "echoOnly=true;" + Q + "siteOnly=true", QP + ".echoOnly", "A quest is either a place quest or an echo quest, not both.")]
        [InlineData(Q + "echoCauses=['Fall']", QP + ".echoCauses", "echoCauses only applies to echo quests")]
        [InlineData(Q + "echoOnly=true;" + Q + "echoCauses=['Lava'];" + Q + "eligibility={'biomes':['Meadows']}", QP + ".echoCauses", "Unknown cause 'Lava'; use: Creature, Fall,")]
        [InlineData(Q + "echoOnly=true", QP + ".eligibility.biomes", "An echo quest names the biome(s) of the falls it answers.")]
        [InlineData(E + "target='Killer'", QP, "Kill \"Killer\" needs an echo quest answering only \"Creature\" deaths")]
        [InlineData(Q + "stages=[]", QP + ".stages", "At least one stage is required.")]
        [InlineData(Q + "stages[0].id='S 1'", QP + ".stages[0].id", "Invalid stage id.")]
        [InlineData(Q + "stages[0].objectives=[]", QP + ".stages[0].objectives", "At least one objective is required.")]
        [InlineData(Q + "stages[0].next='s9'", QP + ".stages[s1].next", "Unknown stage 's9'.")]
        [InlineData(Q + "stages[0].next='s1'", QP + ".stages", "Stage chain loops forever.")]
        [InlineData(E + "required=0", O + ".required", "Must be in [1, 10000].")]
        [InlineData(E + "type=99", O + ".type", "Unknown objective type.")]
        [InlineData(E + "target=' '", O + ".target", "Target is required.")]
        [InlineData(E + "type='Explore';" + E + "target='Moon'", O + ".target", "Unknown biome 'Moon'.")]
        [InlineData(E + "type='Survive';" + E + "target='Any';" + E + "required=31", O + ".required", "Survive counts nights: must be in [1, 30].")]
        [InlineData(E + "type='OpenChests';" + E + "target='Box'", O + ".target", "OpenChests target must be \"Any\".")]
        [InlineData(E + "type='Loot';" + E + "target='Any'", O, "EnterSite/LeaveSite/Loot and atSite need a place quest")]
        [InlineData(E + "type='ReachSite';" + E + "target='cave';" + E + "required=1", O, "ReachSite cannot be the first stage")]
        [InlineData(Q + "siteOnly=true;" + E + "type='EnterSite';" + E + "target='Door'", O + ".target", "EnterSite/LeaveSite target must be \"Interior\" or \"Area\".")]
        [InlineData(E + "target='AnyAtSite'", O + ".target", "AnyAtSite needs \"atSite\": true and \"scaleToSite\": true")]
        [InlineData(E + "scaleToSite=true", O + ".scaleToSite", "scaleToSite needs OpenChests, or a Kill objective with \"atSite\": true.")]
        [InlineData(E + "maxRequired=1", O + ".maxRequired", "Must be in [required, 100].")]
        [InlineData(Q + "siteOnly=true;" + E + "type='Craft';" + E + "atSite=true", O + ".atSite", "atSite applies to Kill and Gather")]
        [InlineData(E + "type='BossMilestone';" + E + "target='defeated_eikthyr'", O + ".scope", "BossMilestone is a world fact; use Personal or World.")]
        [InlineData(Q + "rewards=null", QP + ".rewards", "rewards cannot be null (omit it instead).")]
        [InlineData(Q + "rewardPicks=1", QP + ".rewardPicks", "Must be in [0, 0] (rewardPool size).")]
        [InlineData(Q + "rewardPool=[{'id':'r1','type':'Item','prefab':'Wood','amount':1,'quality':1}]", QP + ".rewardPool[0].id", "Duplicate reward id 'r1'.")]
        [InlineData(R + "type=9", RP + ".type", "Reward type not allowlisted.")]
        [InlineData(R + "amount=201", RP + ".amount", "Must be in [1, 200] (MaxRewardAmount).")]
        [InlineData(R + "quality=5", RP + ".quality", "Must be in [1, 4].")]
        [InlineData(R + "skill='Clubs'", RP + ".skill", "Only Skill rewards take 'skill'.")]
        [InlineData(Q + "rewards=[{'id':'r1','type':'Skill','skill':'BestCombat','levels':1}]", RP + ".fallbackSkill", "BestCombat needs a fallbackSkill")]
        [InlineData(Q + "rewards=[{'id':'r1','type':'Skill','skill':'Cooking','levels':1}]", RP + ".skill", "Unknown skill 'Cooking'.")]
        [InlineData(Q + "rewards=[{'id':'r1','type':'Skill','skill':'Clubs','levels':11}]", RP + ".levels", "Must be in (0, 10].")]
        [InlineData(Q + "rewards=[{'id':'r1','type':'Skill','skill':'Clubs','levels':1,'prefab':'Coins'}]", RP + ".prefab", "Skill rewards do not take a prefab.")]
        [InlineData("opportunities=[" + PackFolder.Opportunity + "," + PackFolder.Opportunity + "]", "opportunities[1:cave].id", "Duplicate opportunity id 'cave'.")]
        [InlineData(P + "kinds=[]", PP + ".kinds", "At least one kind (Location, DungeonEntrance, Structure).")]
        [InlineData(P + "targets=['C*ve']", PP + ".targets", "Invalid target 'C*ve'")]
        [InlineData(P + "requiredGlobalKeys=[' ']", PP + ".requiredGlobalKeys", "Empty entry.")]
        [InlineData(P + "quest='Q1'", PP + ".quest", "quest must be a quest id.")]
        [InlineData(P + "kinds=['Structure'];" + P + "quest='q1'", PP + ".quest", "Place quests need a location")]
        [InlineData(P + "cooldownDays=2000", PP + ".cooldownDays", "Must be in [0, 1000].")]
        public void A_structural_rule_reports_its_error(string edits, string path, string message)
        {
            // The edits become a JObject that is turned straight into a QuestPack, so these cases
            // skip file reading, size limits and the allowlist.
            var pack = PackFolder.Edit(edits).ToObject<QuestPack>();
            // The settings give the schema version, biomes, reward limit and skills that the rules
            // check against.
            var settings = PackFolder.Settings();

            var issues = ContentValidator.ValidateStructure(pack, "p.json", settings.SupportedSchema, settings.KnownBiomes, settings.MaxRewardAmount, settings.KnownSkills);

            // Other issues may come with the expected one; the check only needs an Error at
            // exactly this path whose message contains the text.
            Assert.Contains(issues, i => i.Severity == IssueSeverity.Error && i.Path == path && i.Message.Contains(message));
        }

        // "x>y" = quest x requires y; quests a, b, c and d exist.
        [Theory]
        [InlineData("a>ghost", "a", "requiresCompleted 'ghost' does not exist")]
        [InlineData("a>a", "a", "unlock cycle: a -> a")]
        [InlineData("a>b;b>c;c>a", "b", "unlock cycle: a -> b -> c -> a")]
        [InlineData("a>b;b>c;c>a;d>a", "d", null)]
        public void The_unlock_graph_withholds_broken_quests(string links, string quest, string reason)
        {
            // Four copies of the base quest are made, with every 'q1' in its text replaced by a,
            // b, c or d.
            var pack = PackFolder.Edit("quests=[" + string.Join(",", "abcd".Select(c => PackFolder.Quest.Replace("q1", c.ToString()))) + "]");
            // Each link 'x>y' sets x's requiresCompleted to y. The first character is the
            // requiring quest and the text after '>' is the required one, so quest names are
            // single letters.
            foreach (var link in links.Split(';'))
            {
                var q = (JObject)pack["quests"].First(t => (string)t["id"] == link.Substring(0, 1));
                // The whole eligibility object is replaced, so a quest given twice would keep only
                // its last link.
                q["eligibility"] = new JObject { ["requiresCompleted"] = new JArray(link.Substring(2)) };
            }
            folder.Write("g.json", pack.ToString());

            // For b in the three-quest cycle, the reason still spells the cycle from a. d only
            // requires a, and its null reason expects d to stay available.
            AssertReason(folder.Load(), quest, reason);
        }

        /// <summary>
        /// Without a catalog the unknown Troll passes, since references are then not checked. With
        /// one, each unknown prefab, global key or place id withholds q1 with a reason naming the
        /// stage and objective, or the reward.
        /// </summary>
        [Theory]
        [InlineData("", true, null)]
        [InlineData(E + "target='Troll'", false, null)]
        [InlineData(E + "target='Troll'", true, "s1.o1: creature prefab 'Troll' not found")]
        [InlineData(E + "type='Gather';" + E + "target='Stone'", true, "s1.o1: item prefab 'Stone' not found")]
        [InlineData(E + "type='Build';" + E + "target='Stone'", true, "s1.o1: piece prefab 'Stone' not found")]
        [InlineData(E + "type='BossMilestone';" + E + "scope='World';" + E + "target='defeated_x'", true, "s1.o1: no boss sets global key 'defeated_x'")]
        [InlineData(R + "prefab='Gold'", true, "reward r1: item prefab 'Gold' not found")]
        [InlineData(Q + "stages=[{'id':'s1','next':'s2','objectives':[{'id':'o1','type':'Kill','target':'Boar','required':1}]},"
            + "{'id':'s2','objectives':[{'id':'o2','type':'ReachSite','target':'nowhere','required':1}]}]", true, "ReachSite 'nowhere': no place opportunity with that id")]
        public void Missing_game_references_and_places_withhold_a_quest(string edits, bool withCatalog, string reason)
        {
            folder.Write("r.json", PackFolder.Edit(edits).ToString());

            // Passing null loads without a catalog, so ReferencesValidated stays false.
            var registry = folder.Load(withCatalog ? new FakeCatalog() : null);

            // In every case the load gives no issues; a missing reference only withholds the
            // quest.
            Assert.Empty(registry.Issues);
            Assert.Equal(withCatalog, registry.ReferencesValidated);
            AssertReason(registry, "q1", reason);
        }

        /// <summary>
        /// Checks availability and reason together. A null reason means the quest must be
        /// available; any other reason means it must be withheld and list that reason.
        /// </summary>
        private static void AssertReason(ContentRegistry registry, string quest, string reason)
        {
            Assert.Equal(reason == null, registry.IsAvailable(quest));
            if (reason != null) Assert.Contains(reason, registry.GetUnavailableReasons(quest));
        }
    }
}
