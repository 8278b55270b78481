/*
 * Drives a fresh host per test by typing console lines and checking the text each wow_ command
 * prints: status, packs, offers, places, memory, quests and the catalog export. HostRun.Type
 * returns what the typed lines showed, and All returns the whole log. DataDir is the folder where
 * the host writes config and exports, and passing it to a new HostRun starts again on the same
 * files. Typed lines mix console commands with player actions such as kill, goto, sleep, wait and
 * click, given in the order a player would do them.
 */
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WhisperOfTheWorld.Tests
{
    public class ConsoleCommandTests
    {
        [Fact]
        public void StatusReportsTheAuthorityAndTheLocalPlayer()
        {
            using var run = new HostRun();
            string shown = run.Type("wow_status");
            Assert.Contains("authority: True", shown);
            Assert.Contains("Day 1, progression tier 0", shown);
            // The local player line gives name, id and current biome, and a fresh run puts Hilde
            // in the Meadows.
            Assert.Contains("[local] Hilde id=4242 biome=Meadows", shown);
        }

        [Fact]
        public void StartLogsConfigTextsPacksCatalogAndLoadAndReadsAnEditedConfigAtTheNextStart()
        {
            string data;
            // The first run is disposed before the edit, so the changed value can only reach the
            // game through the next start.
            using (var first = new HostRun())
            {
                data = first.DataDir;
                string log = first.All;
                // The config sits at config/codex.whisperoftheworld.cfg under the data folder, and
                // a missing file is created with defaults on the first start.
                Assert.Contains("[Info   :BepInEx] Config file created with defaults: " + Path.Combine(data, "config", "codex.whisperoftheworld.cfg"), log);
                Assert.Matches(@"\[Info   :Jotunn\] Loaded \d+ English texts", log);
                Assert.Contains("Content (game catalog ready): 1 pack(s)", log);
                Assert.Contains("Game catalog ready: ", log);
                Assert.Contains("Whisper of the World 0.9.0 loaded", log);
            }

            string cfg = Path.Combine(data, "config", "codex.whisperoftheworld.cfg");
            // Replace needs the exact text 'OfferTtlDays = 1' followed by a bare newline. If that
            // text were absent or ended in CRLF, nothing would change and the 48 h check below
            // would fail.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("OfferTtlDays = 1\n", "OfferTtlDays = 2\n"));
            using var second = new HostRun(data);
            // The file now exists, so the second start reads it and does not write defaults again.
            Assert.DoesNotContain("Config file created", second.All);
            // Two days of offer lifetime show as about 2 × 24 = 48 hours in the offer window.
            Assert.Contains("Expires in ~48h", second.Type("wow_offer main_eikthyr", "wait 1", "screen"));
        }

        [Fact]
        public void OfferWindowAndJournalShowEnglishWithNoTokenLeft()
        {
            using var run = new HostRun();
            string offer = run.Type("wow_offer main_eikthyr", "wait 1", "screen");
            Assert.Contains("The Stag of Thunder", offer);
            Assert.Contains("• Kill Deer  0/3", offer);
            // Accepting and then one Deer kill give 1 of the 3 required kills. The screen after J
            // and after each E press is part of the checked text.
            string journal = run.Type("click Accept", "kill Deer", "key J", "screen", "key E", "screen", "key E", "screen", "key E", "screen");
            Assert.Contains("Quest accepted: The Stag of Thunder", journal);
            Assert.Contains("The Stag of Thunder: 1/3", journal);
            Assert.Contains("First steps into the Meadows.", journal);
            // A '$' anywhere in the offer or journal text would be a localization token left
            // unreplaced by English.
            Assert.DoesNotContain("$", offer + journal);
        }

        [Fact]
        public void PacksListsTheBundledPackWithEveryTemplateOk()
        {
            using var run = new HostRun();
            string shown = run.Type("wow_packs");
            Assert.Contains("whisper_core r1 (bundled: whisper_core.json) — 21 quest(s)", shown);
            // Each template prints one line ending 'r1 — ok', so exactly 21 matches means all 21
            // quests of the bundled pack passed. A template with an issue would lower the count.
            Assert.Equal(21, Regex.Matches(shown, @"r1 — ok").Count);
            Assert.DoesNotContain("Issues", shown);
        }

        [Fact]
        public void ReloadReadsAnAddedAndAChangedUserPack()
        {
            using var run = new HostRun();
            // User packs are read from config/WhisperOfTheWorld/packs under the data folder.
            string file = Path.Combine(run.DataDir, "config", "WhisperOfTheWorld", "packs", "my_pack.json");
            // The edited base pack keeps its one quest and drops its opportunities, so my_pack
            // adds one template: 21 bundled plus 1 gives 22.
            var pack = PackFolder.Edit("packId='my_pack';opportunities=[]");
            File.WriteAllText(file, pack.ToString());
            Assert.Contains("Reloaded: 2 pack(s), 22 template(s), 0 error(s).", run.Type("wow_reload"));
            Assert.Contains("my_pack r1 (config: my_pack.json) — 1 quest(s)", run.Type("wow_packs"));

            // Raising the revision in the same file shows up as r2 after the next reload, so
            // reload reads changed files as well as added ones.
            pack["revision"] = 2;
            File.WriteAllText(file, pack.ToString());
            run.Type("wow_reload");
            Assert.Contains("my_pack r2 (config: my_pack.json)", run.Type("wow_packs"));
        }

        [Fact]
        public void OfferForcesTheChosenOrTheBestTemplate()
        {
            using var run = new HostRun();
            // With no template id the host picks the best one, here main_eikthyr, and numbers the
            // offer q1.
            Assert.Contains("OK: offered main_eikthyr as q1", run.Type("wow_offer"));
            // Only one offer can wait for an answer at a time, even when a different template is
            // asked for.
            Assert.Contains("No offer: an offer is already waiting for an answer", run.Type("wow_offer side_supplies"));
            // After Ignore the next offer is numbered q2, so an ignored offer still uses up its
            // id.
            Assert.Contains("OK: offered side_supplies as q2", run.Type("wait 1", "click Ignore", "wow_offer side_supplies"));
        }

        [Fact]
        public void OfferDebugExplainsEveryTemplate()
        {
            using var run = new HostRun();
            string shown = run.Type("wow_offer_debug");
            // A '+' line is an offerable template with its chance, and a '-' line gives the reason
            // a template is left out.
            Assert.Contains("+ main_eikthyr: 100 %", shown);
            Assert.Contains("- main_elder: needs biome BlackForest (player in Meadows)", shown);
            // Place quests never come as ordinary offers; they start only when their place is
            // accepted.
            Assert.Contains("- place_dolmen: place quest (started only by accepting its place)", shown);
        }

        [Fact]
        public void SitesListsThePlacesWithinTheRadius()
        {
            using var run = new HostRun();
            run.Type("goto -62 152");
            // A number sets the search radius in metres. Without one, a wider default is used that
            // reaches the arch 8.1 m away.
            string near = run.Type("wow_sites 5"), wide = run.Type("wow_sites");
            Assert.Contains("Places within 5 m of (-62,152):", near);
            // The pillar at 2.8 m is inside the 5 m radius and its trigger range, while the arch
            // at 8.1 m falls outside 5 m.
            Assert.Contains("Structure stone_pillar — 2.8 m (in trigger range)", near);
            Assert.DoesNotContain("stone_arch", near);
            Assert.Contains("Structure stone_arch — 8.1 m", wide);
            Assert.Contains("opportunity 'standing_stones'; can be offered", wide);
        }

        [Fact]
        public void SiteInfoListsThePlacesSpawnersAndCreatures()
        {
            using var run = new HostRun();
            // enter puts the player inside the Crypt2 dungeon at the goto position. Site info
            // needs this, as the refusal case at the end shows.
            string shown = run.Type("goto 896 -320", "enter", "wow_site_info");
            // The location id joins the prefab name with the coordinates typed to goto, 896 and
            // -320.
            Assert.Contains("Location Crypt2 (id Crypt2:896:-320), you are inside its dungeon", shown);
            Assert.Contains("Creature spawners: 2", shown);
            Assert.Contains("Creatures here now: Skeleton x2", shown);
        }

        [Fact]
        public void MemoryCountsDaysAsStatusDoes()
        {
            using var run = new HostRun();
            // Sleeping moves the world to day 2 before goto 0 900 reaches the Black Forest, so
            // that biome's first visit is recorded as day 2, the same day status reports.
            string shown = run.Type("kill Boar", "sleep", "goto 0 900", "wait 3", "wow_memory", "wow_status");
            // Memory keys the kill by the creature's localization token and counts the single
            // Boar.
            Assert.Contains("kill: $enemy_boar=1", shown);
            Assert.Contains("biomes: Meadows (day 1), BlackForest (day 2)", shown);
            Assert.Contains("Day 2, progression tier 0", shown);
        }

        [Fact]
        public void QuestsListsTheSavedQuestsWithTheirObjectives()
        {
            using var run = new HostRun();
            string shown = run.Type("wow_offer main_eikthyr", "wait 1", "click Accept", "kill Deer", "wow_quests");
            // Quest ids follow offer order, and the listing shows category, template id and
            // status.
            Assert.Contains("q1 [Main] main_eikthyr — Active", shown);
            // Objectives show their English text, the target token in brackets and their progress.
            Assert.Contains("Kill Deer ($enemy_deer): 1/3", shown);
        }

        [Fact]
        public void ForgetMakesACompletedQuestOfferableAgain()
        {
            using var run = new HostRun();
            // Crafting a Bow completes the quest, after which it cannot be offered again.
            run.Type("wow_offer side_first_weapon", "wait 1", "click Accept", "craft Bow");
            Assert.Contains("No offer", run.Type("wow_offer side_first_weapon"));
            // wow_forget clears the template's completion and any cooldown, which lets the next
            // offer succeed.
            Assert.Contains("Forgot completion/cooldown of 'side_first_weapon'.", run.Type("wow_forget side_first_weapon"));
            Assert.Contains("OK: offered side_first_weapon", run.Type("wow_offer side_first_weapon"));
        }

        [Fact]
        public void ExportCatalogWritesTheCatalogAndTheWorldData()
        {
            using var run = new HostRun();
            string shown = run.Type("wow_export_catalog");
            string dir = Path.Combine(run.DataDir, "config", "WhisperOfTheWorld");
            // The export prints its counts and writes catalog-export.json and world-data.json into
            // config/WhisperOfTheWorld.
            Assert.Contains("Exported 32 items, 14 creatures, 7 pieces to " + Path.Combine(dir, "catalog-export.json"), shown);
            var catalog = JObject.Parse(File.ReadAllText(Path.Combine(dir, "catalog-export.json")));
            var world = JObject.Parse(File.ReadAllText(Path.Combine(dir, "world-data.json")));
            // The catalog maps each prefab name to its localization token, in the same way for
            // items, creatures and pieces.
            Assert.Equal("$item_coins", (string)catalog["items"]["Coins"]);
            Assert.Equal("$enemy_eikthyr", (string)catalog["creatures"]["Eikthyr"]);
            Assert.Equal("$piece_workbench", (string)catalog["pieces"]["piece_workbench"]);
            // World data lists spawns, drops per creature, recipes and locations, each entry
            // naming its prefab.
            Assert.Contains(world["spawns"], s => (string)s["prefab"] == "Boar");
            Assert.Contains(world["drops"]["Deer"], d => (string)d["item"] == "TrophyDeer");
            Assert.Contains(world["recipes"], r => (string)r["prefab"] == "Club");
            Assert.Contains(world["locations"], l => (string)l["prefab"] == "Crypt2");
        }

        /// <summary>
        /// Each case types one line and expects its refusal text: a missing argument, an unknown
        /// template, nothing to forget, or site info outside any place.
        /// </summary>
        [Theory]
        [InlineData("wow_forget", "usage: wow_forget <templateId>")]
        [InlineData("wow_forget nope", "Nothing to forget for 'nope'.")]
        [InlineData("wow_offer nope", "No offer: unknown template 'nope'")]
        [InlineData("wow_site_info", "You are not inside any location (area or dungeon).")]
        public void CommandsRefuseAsTheirCodeWrites(string line, string refusal)
        {
            using var run = new HostRun();
            Assert.Contains(refusal, run.Type(line));
        }
    }
}
