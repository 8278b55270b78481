/*
 * Plays quests from the first offer to the reward, using the same session host as the place tests.
 * Play strips log lines from the typed output, so the assertions see only the hud, windows and
 * command replies. Offers are forced through the wow_offer command, and the commands wow_quests,
 * wow_memory and wow_offer_debug expose state for the checks. The last test opens several sessions
 * in turn on one data folder to check what is saved, reloaded and restored from backup.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WhisperOfTheWorld.Tests
{
    /// <summary>A quest played through in the stand-in host, from the offer to the reward, and kept across restarts.</summary>
    public class PlayThroughTests
    {
        /// <summary>No offer comes by itself (the interval is far longer than any test), so only forced offers open windows.</summary>
        private const string Quiet = "[1 - Server]\nOfferIntervalMinutes = 600\nMainQuestDelaySeconds = 0\n";

        /// <summary>
        /// Builds the console command that forces the quest template with this id to be offered.
        /// </summary>
        private static string Offer(string id) => "wow_offer " + id;

        /// <summary>Types the lines; returns what the player sees, without the log's lines.</summary>
        private static string Play(HostRun run, params string[] lines) =>
            Regex.Replace(run.Type(lines).Replace("\r", ""), @"^\[(Debug|Info|Message|Warning|Error) *:[^\n]*\n", "", RegexOptions.Multiline);

        /// <summary>
        /// The first offer arrives by itself after 15 s with the default timing, and the next one
        /// after the offer interval. Each window can be answered by mouse click, by key or by
        /// gamepad button, and Later and Ignore lead to different states.
        /// </summary>
        [Fact]
        public void OffersComeByThemselvesAndAreAnsweredByButtonKeyAndPad()
        {
            // Default offer timing; an ignored quest may come back at once, so the one that comes by itself can be ignored.
            using var run = new HostRun(HostRun.NewData("[1 - Server]\nIgnoreCooldownDays = 0\n"));
            // Return accepts the open offer, as the "Quest accepted" hud line confirms.
            string first = Play(run, "wait 15", "screen", "key Return");
            Assert.Contains("[hud center] The story goes on: a new chapter awaits in your journal.", first);
            Assert.Contains("| A quest is offered\n| The Stag of Thunder\n| Story\n| Deer graze where the thunder once walked.", first);
            Assert.Contains("| • Kill Deer  0/3\n| • Carry deer trophies for the altar  0/2\n| 1 more stage(s) follow.\n| Rewards: Coins x50,", first);
            Assert.Contains("| Expires in ~24h\n| [Accept]\n| [Later]\n| [Ignore]", first);
            Assert.Contains("[hud] Quest accepted: The Stag of Thunder", first);

            // The next one waits for the offer interval (5 in-game minutes = 300 s).
            Assert.DoesNotContain("[hud]", Play(run, "wait 200"));
            // 200 s plus 120 s makes 320 s, which passes the 300 s interval, so the second offer's
            // hud line appears only in this call.
            Assert.Contains("[hud] Someone has a task for you. Open your journal to answer.", Play(run, "wait 120"));
            Play(run, "pad Y");

            // Escape, pad X, pad B and Later each leave the offer as "Offered (later)". Ignore
            // removes side_supplies, and pad A and Accept take their quests.
            string answers = Play(run,
                Offer("side_homestead"), "wait 2", "key Escape", Offer("side_first_night"), "wait 2", "pad X",
                Offer("side_boar_hunt"), "wait 2", "pad B", Offer("dyn_greyling_raid"), "wait 2", "screen", "click Later",
                Offer("side_supplies"), "wait 2", "click Ignore", Offer("side_neck_hunt"), "wait 2", "pad A",
                Offer("side_first_weapon"), "wait 2", "click Accept", "wow_quests");
            Assert.Contains("| [Accept (A)]\n| [Later (X)]\n| [Ignore (Y)]", answers);
            Assert.Contains("[hud] Quest accepted: Shore Snappers", answers);
            Assert.Contains("[hud] Quest accepted: A Weapon of Your Own", answers);
            foreach (string later in new[] { "side_homestead", "side_first_night", "side_boar_hunt", "dyn_greyling_raid" })
                Assert.Contains($"{later} — Offered (later)", answers);
            Assert.DoesNotContain("side_supplies — Offered", answers);

            // Accepted quests have filled the Side active limit, so a new side_supplies offer is
            // refused. wow_offer_debug lists the reason each template fails.
            string limits = Play(run, Offer("side_supplies"), "wow_offer_debug");
            Assert.Contains("No offer: no eligible template: side_supplies: Side active limit reached", limits);
            Assert.Contains("  - main_elder: needs biome BlackForest (player in Meadows)", limits);
            Assert.Contains("  - side_boar_renown: memory kill:Boar = 0 (needs >= 5)", limits);
        }

        /// <summary>
        /// The journal lists six Side entries across two pages, and keys, clicks and pad buttons
        /// turn its tabs and pages. Selecting an offer and pressing Return opens it again, and
        /// abandoning a quest needs a second confirming press.
        /// </summary>
        [Fact]
        public void TheJournalOpensTurnsTabsAndPagesSelectsAnswersAndAbandons()
        {
            using var run = new HostRun(HostRun.NewData(Quiet));
            // Four offers are left pending and two are accepted, which gives the six Side entries
            // that the tab shows.
            Play(run, Offer("side_homestead"), "wait 2", "key Escape", Offer("side_first_night"), "wait 2", "key Escape",
                Offer("side_boar_hunt"), "wait 2", "key Escape", Offer("dyn_greyling_raid"), "wait 2", "key Escape",
                Offer("side_first_weapon"), "wait 2", "key Return", Offer("side_supplies"), "wait 2", "key Return");

            // Two presses of J open and close the journal, so nothing is left open.
            Assert.Equal("No window is open.\n", Play(run, "key J", "key J", "screen"));
            string pages = Play(run, "key J", "screen", "key RightArrow", "screen", "click Previous", "screen");
            Assert.Contains("| [> Side (6) <] (disabled)", pages);
            Assert.Contains("| Offers\n| A Place to Rest  [Side]  Expires in ~24h\n| [Answer]", pages);
            Assert.Contains("| Page 1/2\n| [Next]", pages);
            Assert.Contains("| Wood and Stone  [Side]\n|    • Gather Wood  0/20", pages);
            Assert.Contains("| Page 2/2\n| [Previous]", pages);
            Assert.EndsWith("| Page 1/2\n| [Next]\n| J or Esc: close   E/Q or Tab: tabs   Left/Right: pages   Up/Down: select   Enter: answer\n| [Close]\n+------------\n", pages);

            // E goes right and Q goes left, Tab goes right and Shift+Tab goes left. The tabs wrap
            // from Main round to Chronicle, and the active tab is drawn disabled.
            string tabs = Play(run, "key E", "screen", "key Q", "key Tab", "key Tab", "screen", "key LeftShift+Tab", "key LeftShift+Tab", "key LeftShift+Tab", "screen", "click Done", "screen", "click Side");
            Assert.Contains("| [> Done (0) <] (disabled)", tabs);
            Assert.Contains("| [> Chronicle <] (disabled)", tabs);
            Assert.Contains("| [> Main (0) <] (disabled)", tabs);
            Assert.Contains("You click [Done (0)].", tabs);
            Assert.EndsWith("| [> Done (0) <] (disabled)\n| [Chronicle]\n| Nothing here yet.\n| J or Esc: close   E/Q or Tab: tabs   Left/Right: pages   Up/Down: select   Enter: answer\n| [Close]\n+------------\nYou click [Side (6)].\n", tabs);

            // Two down presses select The First Night, the third entry, and Return reopens its
            // offer window.
            string answered = Play(run, "key DownArrow", "key DownArrow", "screen", "key Return", "screen", "click Ignore", "wait 1");
            Assert.Contains("| > The First Night  [Side]", answered);
            Assert.Contains("| A quest is offered\n| The First Night", answered);

            // Abandon only shows the confirm button, and Confirm abandons the quest, which drops
            // Side from 5 to 4.
            string abandoned = Play(run, "key J", "click Abandon", "screen", "click Confirm", "wait 1", "screen", "click Close", "screen");
            Assert.Contains("| [Confirm abandon]", abandoned);
            Assert.Contains("[hud] Quest abandoned: A Weapon of Your Own", abandoned);
            Assert.Contains("| [> Side (4) <] (disabled)", abandoned);
            Assert.EndsWith("No window is open.\n", abandoned);

            // LB+Down is sent as one chord before the journal is open. The checks are on the pad
            // hint line, the selection of Wood and Stone, and abandon confirmed by pressing Y
            // twice.
            string pad = Play(run, "pad LB+Down", "pad RB", "pad LB", "pad Down", "pad Down", "pad Down", "pad Y", "screen", "pad Y", "wait 1", "pad B", "screen");
            Assert.Contains("| B: close   LB/RB: tabs   D-pad left/right: pages   D-pad up/down: select   A: answer   Y: abandon", pad);
            Assert.Contains("| > Wood and Stone  [Side]", pad);
            Assert.Contains("| [Confirm abandon (Y)]", pad);
            Assert.Contains("[hud] Quest abandoned: Wood and Stone", pad);
            Assert.EndsWith("No window is open.\n", pad);
        }

        /// <summary>
        /// Each kind of objective advances a quest: kills, carried items, a boss, crafting,
        /// building, entering a biome and surviving a night watch. The Done tab then counts all
        /// five finished quests.
        /// </summary>
        [Fact]
        public void PlayingKillingGatheringCraftingBuildingExploringAndSurvivingFinishesQuests()
        {
            using var run = new HostRun(HostRun.NewData(Quiet));
            // Three deer kills and two carried trophies finish stage 1 of 2 of the main quest, and
            // the Eikthyr kill finishes stage 2.
            string main = Play(run, Offer("main_eikthyr"), "wait 2", "key Return", "wait 1",
                "kill Deer", "kill Deer", "kill Deer", "pickup TrophyDeer 2", "wait 1", "key J", "screen", "key J", "kill Eikthyr");
            Assert.Contains("[hud] The Stag of Thunder: 1/3", main);
            Assert.Contains("[hud] The Stag of Thunder: 2/3", main);
            Assert.Contains("[hud] New stage: The Stag of Thunder", main);
            Assert.Contains("| The Stag of Thunder  (2/2)\n|    • Defeat Eikthyr  0/1", main);
            Assert.Contains("[hud center] Quest completed: The Stag of Thunder", main);

            string side = Play(run, Offer("side_first_weapon"), "wait 2", "key Return", "wait 1", "craft Bow",
                Offer("side_homestead"), "wait 2", "key Return", "wait 1", "build piece_workbench", "build fire_pit", "build bed", "build piece_chest_wood",
                Offer("side_forest_edge"), "wait 2", "key Return", "wait 1", "goto 1000 0", "wait 3", "goto 0 0");
            Assert.Contains("[hud center] Quest completed: A Weapon of Your Own", side);
            Assert.Contains("[hud] New stage: A Place to Rest", side);
            Assert.Contains("[hud center] Quest completed: A Place to Rest", side);
            Assert.Contains("[hud center] Quest completed: The Forest's Edge", side);

            // The first 900 s wait reaches the night, when the watch begins. The second 900 s wait
            // lets the night pass and finishes the quest.
            string night = Play(run, Offer("side_first_night"), "wait 2", "key Return", "wait 900", "key J", "screen", "key J", "wait 900");
            Assert.Contains("[hud] The night watch begins: The First Night", night);
            Assert.Contains("|    • Survive the night  0/1  (watching tonight)", night);
            Assert.Contains("[hud center] Quest completed: The First Night", night);

            string done = Play(run, "key J", "key E", "key E", "screen");
            Assert.Contains("| [> Done (5) <] (disabled)\n", done);
            Assert.Contains("| The Forest's Edge  [Side] — Completed", done);
            Assert.Contains("| The Stag of Thunder  [Story] — Completed", done);
        }

        /// <summary>
        /// Rewards go into the inventory until it is full, and the rest drops at the player's feet.
        /// Skill rewards go to the skills the character uses, and the Bows result shows that a
        /// weapon skill is chosen over the maxed Wood Cutting.
        /// </summary>
        [Fact]
        public void RewardsFillTheInventoryDropWhenFullAndFollowTheSkills()
        {
            // A character who fights with a bow and has mastered woodcutting, a club in hand.
            string data = HostRun.NewData(Quiet);
            // world.json is copied from the test output folder, given the new skills, and saved in
            // this data folder. The session is then pointed at the copy through its options.
            var world = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json")));
            world["player"]["skills"] = new JObject { ["Bows"] = 20, ["WoodCutting"] = 100 };
            string worldPath = Path.Combine(data, "world.json");
            File.WriteAllText(worldPath, world.ToString());
            using var run = new HostRun(data, o => o.WorldPath = worldPath);

            string supplies = Play(run, Offer("side_supplies"), "wait 2", "key Return", "wait 1", "pickup Wood 20", "pickup Stone 10", "wait 1", "inv");
            Assert.Contains("[hud] Reward: Bows +1 level(s)", supplies);
            Assert.Contains("[hud] Reward: Resin x10", supplies);
            Assert.Contains("Inventory: Club x1 (in hand), Torch x1, Wood x20, Stone x10, Resin x10\nSkills: Bows 21, Wood Cutting 100", supplies);

            // One slot left: the crafted club takes it, and the coins lie at the player's feet.
            string full = Play(run, "pickup Stone 1340", Offer("side_first_weapon"), "wait 2", "key Return", "wait 1", "craft Club", "wait 1", "inv");
            Assert.Contains("[hud] Reward: Coins x15\n[hud] Your inventory is full: the rest lies at your feet.", full);
            // Only the text after "Inventory:" is searched, because the hud line earlier in the
            // output does name the coins.
            Assert.DoesNotContain("Coins", full.Substring(full.IndexOf("Inventory:", StringComparison.Ordinal)));

            string boss = Play(run, "kill Eikthyr", Offer("side_boar_hunt"), "wait 2", "key Return", "wait 1",
                "kill Boar", "kill Boar", "kill Boar", "kill Boar", "kill Boar", "wait 1", "inv");
            // The first Eikthyr kill pays Clubs, the skill of the club in hand, while the boss
            // quest's half level still goes to Bows.
            Assert.Contains("[hud center] Eikthyr falls to you for the first time!\n[hud] Reward: Clubs +1 level(s)\n[hud] Reward: Bows +0.5 level(s)", boss);
            Assert.Contains("[hud center] Quest completed: Boar Trouble\n[hud] Reward: Bows +1 level(s)", boss);
            Assert.Contains("Skills: Bows 22, Clubs 3, Wood Cutting 100", boss);
            // run.All holds the whole session, so this proves the supplies reward was paid exactly
            // once.
            Assert.Single(Regex.Matches(run.All, @"Reward: Resin x10"));
        }

        /// <summary>
        /// The first Eikthyr kill pays a tiered skill reward, and later kills pay less and less.
        /// The Black Forest only opens to a character once it has finished its own Eikthyr quest,
        /// even if the world already holds the boss key.
        /// </summary>
        [Fact]
        public void BossKillsPayByTierAndOpenTheBiomeOnlyAfterTheCharactersOwnBossQuest()
        {
            using var run = new HostRun(HostRun.NewData(Quiet));
            // The player enters the Black Forest, is turned back, kills Eikthyr, and then tries
            // again to force an offer that lives in that biome.
            string locked = Play(run, "goto 1000 0", "wait 3", "goto 0 0", "kill Eikthyr", "goto 1000 0", "wait 3", Offer("side_forest_vigil"));
            Assert.Contains("[hud center] The Black Forest is not open to you yet: defeat Eikthyr first.", locked);
            Assert.Contains("[hud center] Eikthyr falls to you for the first time!\n[hud] Reward: Clubs +1 level(s)\n[hud] Reward: Clubs +0.5 level(s)", locked);
            // The world's key is set, yet this character has not walked the boss quest.
            Assert.Contains("No offer: biome BlackForest locked until 'defeated_eikthyr'", locked);

            // The 31 s waits separate the boss kills. The assertions below show the payout falling
            // with each repeat kill, from 0.3 + 0.1 to 0.1 + 0.1.
            string quest = Play(run, "goto 0 0", "wait 31", Offer("main_eikthyr"), "wait 2", "key Return", "wait 1",
                "kill Deer", "kill Deer", "kill Deer", "pickup TrophyDeer 2", "wait 1", "kill Eikthyr", "wait 31", "kill Eikthyr");
            Assert.Contains("[hud center] Quest completed: The Stag of Thunder", quest);
            Assert.Contains("You kill Eikthyr.\n[hud] Reward: Clubs +0.3 level(s)\n[hud] Reward: Clubs +0.1 level(s)", quest);
            Assert.Contains("You kill Eikthyr.\n[hud] Reward: Clubs +0.1 level(s)\n[hud] Reward: Clubs +0.1 level(s)", quest);

            // After the character's own boss quest the biome is open, so the same forced offer now
            // works.
            Assert.Contains("OK: offered side_forest_vigil", Play(run, "goto 1000 0", "wait 3", Offer("side_forest_vigil")));
        }

        /// <summary>
        /// With OfferTtlDays, IgnoreCooldownDays and AbandonCooldownDays at 0.1, a 200 s wait is
        /// enough for offers to expire and for ignored or abandoned quests to be offered again.
        /// </summary>
        [Fact]
        public void OffersExpireAndIgnoredOrAbandonedQuestsComeBackAfterTheirCooldown()
        {
            using var run = new HostRun(HostRun.NewData(Quiet + "OfferTtlDays = 0.1\nIgnoreCooldownDays = 0.1\nAbandonCooldownDays = 0.1\n"));
            // The offer shows "Expires in ~3h". After 200 s it has expired, closed its window, and
            // moved to the Done tab, two presses of Q to the left.
            string expired = Play(run, Offer("side_neck_hunt"), "wait 2", "screen", "wait 200", "screen", "key J", "key Q", "key Q", "screen", "key Escape");
            Assert.Contains("| Shore Snappers\n| Side", expired);
            Assert.Contains("| Expires in ~3h", expired);
            Assert.Contains("No window is open.", expired);
            Assert.Contains("| Shore Snappers  [Side] — Expired", expired);

            // An offer made straight after Ignore is refused for cooldown. After 200 s a new offer
            // is made under a new instance id.
            string ignored = Play(run, Offer("side_supplies"), "wait 2", "click Ignore", Offer("side_supplies"), "wait 200", Offer("side_supplies"));
            Assert.Contains("No offer: no eligible template: side_supplies: on cooldown", ignored);
            Assert.Contains("OK: offered side_supplies as q3", ignored);

            string abandoned = Play(run, "wait 2", "click Accept", "key J", "key Q", "click Abandon", "click Confirm", "key Escape",
                Offer("side_supplies"), "wait 200", Offer("side_supplies"));
            Assert.Contains("[hud] Quest abandoned: Wood and Stone", abandoned);
            Assert.Contains("No offer: no eligible template: side_supplies: on cooldown", abandoned);
            Assert.Contains("OK: offered side_supplies as q4", abandoned);

            // A completed quest that is not repeatable is refused until wow_forget drops it from
            // the records. After that it can be offered again, as q6.
            string forgotten = Play(run, "wait 2", "click Later", Offer("side_first_weapon"), "wait 2", "click Accept", "wait 1", "craft Club",
                Offer("side_first_weapon"), "wow_forget side_first_weapon", Offer("side_first_weapon"));
            Assert.Contains("No offer: no eligible template: side_first_weapon: already completed (not repeatable)", forgotten);
            Assert.Contains("OK: offered side_first_weapon as q6", forgotten);
        }

        /// <summary>
        /// Kills, crafts, builds, deaths and newly entered biomes are stored as counters, shown raw
        /// by wow_memory and as a summary in the journal's Chronicle tab.
        /// </summary>
        [Fact]
        public void KillsBiomesCraftsBuildsAndDeathsAreRemembered()
        {
            using var run = new HostRun(HostRun.NewData(Quiet));
            // Starting from the journal's first tab, Q wraps left round to the Chronicle.
            string shown = Play(run, "kill Boar", "kill Boar", "craft Club", "build fire_pit", "goto 1000 0", "wait 3", "goto 0 0", "die fall",
                "wow_memory", "key J", "key Q", "screen");
            // Each category keeps an "any" total next to its counter for each target. A kill is
            // counted under the creature's name key, such as $enemy_boar, and not under its prefab
            // name.
            Assert.Contains("  build: any=1, fire_pit=1\n  craft: Club=1, any=1\n  death: Meadows=1, any=1\n  kill: $enemy_boar=2, any=2", shown);
            Assert.Contains("  biomes: Meadows (day 1), BlackForest (day 1)", shown);
            Assert.Contains("| Kills: 2    Bosses: 0    Quests: 0\n| Places seen: 0    Places cleared: 0    Deaths: 1\n| Built: 1    Crafted: 1", shown);
            Assert.Contains("| Biomes: Meadows, Black Forest\n| Most hunted: Boar (2)", shown);
            Assert.Contains("| Day 1  First steps into the Black Forest.", shown);
        }

        /// <summary>
        /// A pack can require crafts and builds in its eligibility. Each condition reads the
        /// counters that crafting and building add to.
        /// </summary>
        [Fact]
        public void APacksCraftAndBuildMemoryConditionsReadWhatWasRemembered()
        {
            using var run = new HostRun(HostRun.NewData(Quiet));
            // The edited pack keeps only its first quest, q1, and gives it two memory conditions:
            // one crafted Club and one built wood_wall.
            var pack = PackFolder.Edit("packId='my_pack';opportunities=[];quests[0].eligibility={'memory':[{'key':'craft:Club','min':1},{'key':'build:wood_wall','min':1}]}");
            File.WriteAllText(Path.Combine(run.DataDir, "config", "WhisperOfTheWorld", "packs", "my_pack.json"), pack.ToString());
            Play(run, "wow_reload");
            // Lines starting "-" in wow_offer_debug show a template that fails and its reason.
            Assert.Contains("  - q1: memory craft:Club = 0 (needs >= 1)", Play(run, "wow_offer_debug"));
            Assert.Contains("  - q1: memory build:wood_wall = 0 (needs >= 1)", Play(run, "craft Club", "wow_memory", "wow_offer_debug"));
            // After both counters reach 1, q1 is listed with "+", which means it can be offered.
            Assert.Contains("  + q1: ", Play(run, "build wood_wall", "wow_memory", "wow_offer_debug"));
        }

        /// <summary>
        /// Quest state, progress, memory and delivered rewards are saved when a session quits and
        /// loaded by the next one on the same data folder. An unreadable save is kept aside and
        /// replaced from the backup.
        /// </summary>
        [Fact]
        public void QuestsProgressMemoryAndRewardsSurviveARestartAndACorruptSave()
        {
            string data = HostRun.NewData(Quiet);
            using (var run = new HostRun(data))
            {
                // One Neck kill leaves the neck hunt at 1/3, while crafting a Club completes the
                // weapon quest and pays its coins. "quit" ends the session so the save is written.
                string played = Play(run, Offer("side_neck_hunt"), "wait 2", "key Return", "wait 1", "kill Neck",
                    Offer("side_first_weapon"), "wait 2", "key Return", "wait 1", "craft Club", "wait 1", "inv", "quit");
                Assert.Contains("Inventory: Club x1 (in hand), Torch x1, Club x1, Coins x15", played);
            }

            const string Quests = "  q1 [Side] side_neck_hunt — Active\n      Kill Neck ($enemy_neck): 1/3\n  q2 [Side] side_first_weapon — Completed";
            using (var run = new HostRun(data))
            {
                string back = Play(run, "wait 2", "wow_quests", "wow_memory", "inv", "quit");
                Assert.Contains(Quests, back);
                Assert.Contains("  kill: $enemy_neck=1, any=1", back);
                Assert.Contains("Inventory: Club x1 (in hand), Torch x1, Club x1, Coins x15\n", back);
                // A reloaded session must not pay a reward a second time for the quest it
                // completed before.
                Assert.DoesNotContain("Reward:", back);
                Assert.Contains("Quest save loaded: 1 player(s), 1 ledger entr(ies).", run.All);
            }

            string save = Path.Combine(data, "worlds_local", "Midgard.wotw.json");
            // Writes text that is not valid JSON over the save before the third session starts.
            File.WriteAllText(save, "{ broken");
            using (var run = new HostRun(data))
            {
                // run.All is read before Play, so the load messages printed at startup appear in
                // the checked text along with the quest list.
                string restored = run.All + Play(run, "wait 2", "wow_quests");
                Assert.Contains("Kept a copy of the unreadable file: " + save + ".corrupt-", restored);
                Assert.Contains("Quest save restored from backup.", restored);
                Assert.Contains(Quests, restored);
            }
            // The folder holds exactly one copy of the unreadable save, so startup kept it once.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(save), "Midgard.wotw.json.corrupt-*"));
        }
    }
}
