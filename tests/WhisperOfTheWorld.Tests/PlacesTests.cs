/*
 * Plays places, place quests, contracts, echoes and rumors through a scripted session: each test
 * starts a HostRun on a fresh data folder, types commands, and checks the text the session prints.
 * Most tests use Quiet, which turns off generated quests and biome locks and sets
 * SiteMinGapSeconds to zero, so only the feature under test can open a window. Calls inside one
 * test share that session's world, clock and journal, so each step relies on the position, time
 * and quest state left by the steps before it.
 */
using System.IO;
using Xunit;

namespace WhisperOfTheWorld.Tests
{
    /// <summary>Places, place quests, contracts, echoes and rumors, played through the stand-in host.</summary>
    public class PlacesTests
    {
        /// <summary>No generated offers, so only places, echoes and rumors open windows.</summary>
        private const string Quiet = "[1 - Server]\nEnableMainQuests = false\nEnableSideQuests = false\nEnableDynamicQuests = false\n" +
                                     "[7 - Progression]\nEnforceBiomeProgression = false\n[6 - Places]\nSiteMinGapSeconds = 0\n";

        /// <summary>A session on a fresh data folder whose config file holds these lines.</summary>
        private static HostRun Start(string config) => new HostRun(HostRun.NewData(config));

        /// <summary>
        /// Walking near a site opens a small prompt, J opens the full offer, and Accept records it
        /// in the journal. A structure the player builds never becomes a place, and "Not now" puts
        /// the site on a cooldown that wow_sites reports.
        /// </summary>
        [Fact]
        public void WalkingByAPlaceOffersItAndWalkingAwayWithdrawsIt()
        {
            using var run = Start(Quiet);
            // The player arrives at (-62, 152) and waits 3 s so the site check can run before the
            // first screen capture.
            string stones = run.Type("goto -62 152", "wait 3", "screen", "key J", "screen", "click Accept", "key J", "screen", "key Escape");
            Assert.Contains("| A place of note\n| Standing Stones\n| Press J to look closer.", stones);
            Assert.Contains("| Stones raised by hands long gone. Worth remembering.\n| Accepting records this place in your journal.\n| [Accept]\n| [Not now]", stones);
            Assert.Contains("[hud center] Place recorded in your journal: Standing Stones", stones);
            Assert.Contains("| Standing Stones  [Structure]\n|    Recorded. Nothing to do here yet.", stones);

            // A stone pillar built at (30, 30) must not register as a site: no window opens and
            // nothing lies within 5 m.
            string built = run.Type("goto 30 30", "build stone_pillar", "wait 3", "screen", "wow_sites 5");
            Assert.Contains("No window is open.", built);
            Assert.Contains("Places within 5 m of (30,30):\n  nothing", built);

            string declined = run.Type("goto 120 60", "wait 3", "key J", "screen", "click Not now", "wow_sites");
            Assert.Contains("| Old Dolmen\n| Location", declined);
            Assert.Contains("key Location:Dolmen01:128:64; opportunity 'dolmen'; declined recently (cooldown)", declined);

            // wow_sites and wow_site_info report Dolmen02 before the prompt shows. Moving 40 m
            // south, from z 440 to z 400, leaves the trigger range, so the pending prompt is taken
            // back with a hud line.
            string away = run.Type("goto -320 440", "wow_sites", "wow_site_info", "wait 3", "screen", "goto -320 400", "wait 3", "screen");
            Assert.Contains("Location Dolmen02 — 0.0 m (in trigger range)\n      key Location:Dolmen02:-320:448; opportunity 'dolmen'; can be offered; holds 1 creature(s), 1 full chest(s)", away);
            Assert.Contains("Creature spawners: 1\n  Skeleton x1", away);
            Assert.Contains("Creatures here now: Skeleton x1", away);
            Assert.Contains("| Old Dolmen\n| Press J to look closer.", away);
            Assert.Contains("[hud] You moved on. The place can wait.\nDay 1", away);
            // The withdrawn prompt must leave no window open, so the output ends on this line.
            Assert.EndsWith("No window is open.\n", away);
        }

        /// <summary>
        /// A dolmen quest counts kills, chests and loot taken at the place. It then asks the player
        /// to walk away, and it fails if the player leaves before a later stage begins.
        /// </summary>
        [Fact]
        public void PlaceQuestsCountThePlaceAndFailWhenLeftTooSoon()
        {
            // SiteRepeatDays = 0.1 lets a cleared place be offered again within the long waits at
            // the end of this test.
            using var run = Start(Quiet + "SiteRepeatDays = 0.1\n");
            // After the three objectives are met, moving from x 120 to x 200 satisfies the final
            // "Walk away from the stones" objective.
            string dolmen = run.Type("goto 120 60", "wait 3", "key J", "click Accept", "wait 5", "key J", "screen", "key Escape",
                "kill Skeleton", "pickup Coins 8", "pickup Amber", "pickup Resin", "wait 2", "key J", "screen", "key Escape", "goto 200 60", "wait 5");
            Assert.Contains("|    • Kill Skeleton at this place  0/1\n|    • Open the chests at this place  0/1\n|    • Take what the place holds  0/1", dolmen);
            Assert.Contains("You take Coins x8 from the chest.", dolmen);
            Assert.Contains("| Secrets of the Dolmen  (3/3)\n|    • Walk away from the stones  0/1", dolmen);
            Assert.Contains("[hud center] Quest completed: Secrets of the Dolmen", dolmen);

            // After 1 s outside the place the quest has not failed yet. The failure only shows
            // after the next 5 s wait, so leaving is judged after a delay.
            string failed = run.Type("goto -320 440", "wait 3", "key J", "click Accept", "wait 2", "goto -320 380", "wait 1");
            Assert.DoesNotContain("Quest failed", failed);
            Assert.Contains("[hud center] You left too soon. Quest failed: Secrets of the Dolmen", run.Type("wait 5"));

            // Three skeleton kills and five bone fragments complete two objectives. Opening the
            // chest inside the chambers completes the third, and the quest finishes after the
            // exit.
            string crypt = run.Type("kill Eikthyr", "goto -640 -1214", "wait 3", "key J", "click Accept", "enter", "wait 5", "key J", "screen", "key Escape",
                "kill Skeleton", "kill Skeleton", "kill Skeleton", "pickup BoneFragments 5", "goto -640 -1200", "open", "wait 3", "exit", "wait 5");
            Assert.Contains("| Into the Burial Chambers  (2/3)\n|    • Kill Skeleton at this place  0/3\n|    • Open the chests at this place  0/1\n|    • Take Bone fragments  0/5", crypt);
            Assert.Contains("[hud] Into the Burial Chambers: 2/3", crypt);
            Assert.Contains("[hud center] Quest completed: Into the Burial Chambers", crypt);

            // After completion the dolmen stays completed. Its creatures and chests are not
            // refilled, so on return it only greets the player as a known place.
            string back = run.Type("wait 200", "goto 120 60", "wait 3", "wow_sites", "goto 180 60", "wait 400", "goto 120 60", "wait 3", "screen");
            Assert.Contains("opportunity 'dolmen'; completed; not refilled yet (0/1 creatures+chests)", back);
            Assert.Contains("| You return to a place you know\n| Old Dolmen", back);
        }

        /// <summary>
        /// A contract looks for the nearest matching place within ContractMaxDistance (300 m).
        /// Killing three Greydwarfs ends the first stage, and the quest then either pins the place
        /// or goes cold.
        /// </summary>
        [Fact]
        public void AContractRevealsTheNearestPlaceOrTheTrailGoesCold()
        {
            using var run = Start("[1 - Server]\nEnableMainQuests = false\nEnableDynamicQuests = false\nOfferIntervalMinutes = 600\n" +
                                  "[7 - Progression]\nEnforceBiomeProgression = false\nContractMaxDistance = 300\n");
            // From (0, 1500) no Burial Chambers lies within 300 m, so the trail goes cold and no
            // pin is set.
            string cold = run.Type("goto 0 1500", "wow_offer side_crypt_contract", "wait 2", "click Accept", "kill Greydwarf", "kill Greydwarf", "kill Greydwarf", "wait 3", "map");
            Assert.Contains("[hud center] The trail has gone cold: The Burial Contract", cold);
            Assert.Contains("The map has no pins.", cold);

            // From (750, -450) the chambers at (896, -320) lie about 196 m away: the offsets are
            // 146 and 130, and √(146² + 130²) ≈ 195.5. That is within 300 m, so the place is
            // pinned.
            string found = run.Type("goto 750 -450", "wow_offer side_crypt_contract", "wait 2", "click Accept", "kill Greydwarf", "kill Greydwarf", "kill Greydwarf", "wait 3", "map");
            Assert.Contains("[hud center] A place is marked on your map: Burial Chambers", found);
            Assert.Contains("[pin] The Burial Contract at (896, -320)", found);

            // Moving within 2 m of the pin and waiting 6 s completes the find objective and moves
            // the quest to the kill stage at the place.
            string reached = run.Type("key J", "screen", "key Escape", "goto 896 -318", "wait 6", "key J", "screen");
            Assert.Contains("|    • Find Burial Chambers (marked on your map)  0/1", reached);
            Assert.Contains("[hud] New stage: The Burial Contract", reached);
            Assert.Contains("| The Burial Contract  (3/3)\n|    • Kill Skeleton at this place  0/2", reached);
        }

        /// <summary>
        /// Echoes are reminders of places the player cleared and of spots where the player died.
        /// Both wait for their cooldown or delay, and a creature kill leads to a Rematch with the
        /// creature that killed the player.
        /// </summary>
        [Fact]
        public void EchoesBringBackClearedPlacesAndFalls()
        {
            using var run = Start(Quiet + "[8 - Echoes]\nPlaceEchoCooldownDays = 0.1\nFallEchoDelayMinutes = 1\n");
            // Clears the Old Dolmen first, so there is a cleared place for the place echo to
            // recall.
            run.Type("goto 120 60", "wait 3", "key J", "click Accept", "wait 5", "kill Skeleton", "wait 4", "open", "pickup Resin", "goto 200 60", "wait 5");

            // This falls within PlaceEchoCooldownDays and soon after the death, so neither the
            // fall echo nor the place echo may fire yet.
            string early = run.Type("goto 60 60", "die fall", "wait 20", "goto 60 62", "wait 3", "goto 125 60", "wait 3");
            Assert.DoesNotContain("You stand where you once fell", early);
            Assert.DoesNotContain("You remember", early);
            // After 200 s both echoes fire. The fall echo starts Remembrance, which the crafted
            // Torch completes.
            string later = run.Type("wait 200", "goto 60 62", "wait 3", "craft Torch");
            Assert.Contains("[hud] You remember Old Dolmen (1 days since you cleared it) It lies quiet.", later);
            Assert.Contains("[hud center] You stand where you once fell. A reunion begins: Remembrance", later);
            Assert.Contains("[hud center] Quest completed: Remembrance", later);

            // Returning to the death spot shows the Neck marked as the killer, and killing that
            // Neck completes the Rematch.
            string rematch = run.Type("goto -50 -50", "die Neck", "wait 20", "goto -50 -45", "wait 3", "kill Neck");
            Assert.Contains("You see: Neck [your killer].", rematch);
            Assert.Contains("[hud center] The one that felled you is still here: Neck! A reunion begins: Rematch", rematch);
            Assert.Contains("[hud center] Quest completed: Rematch", rematch);

            // The player moves 50 m away and kills a Boar, and after 12 s the marked foe counts as
            // gone. From then on any Boar finishes the Rematch.
            string lost = run.Type("goto 50 -50", "die Boar", "wait 20", "goto 50 -45", "wait 3", "goto 50 -95", "kill Boar", "wait 12", "kill Boar");
            Assert.Contains("[hud] Your marked foe is gone. Any of its kind will do now: Boar", lost);
            Assert.Contains("[hud center] Quest completed: Rematch", lost);

            // A reunion whose Killer objective waits in a later stage still needs only the one marked foe.
            var pack = PackFolder.Edit("packId='my_pack';opportunities=[];quests=[{'id':'echo_ambush','revision':1,'category':'Side','echoOnly':true,'echoCauses':['Creature'],"
                + "'titleKey':'$wow_q_echo_rematch','eligibility':{'biomes':['Meadows']},'stages':[{'id':'torch','next':'rematch','objectives':[{'id':'torch','type':'Craft',"
                + "'target':'Torch','required':1}]},{'id':'rematch','objectives':[{'id':'killer','type':'Kill','target':'Killer','required':3}]}],"
                + "'rewards':[{'id':'r1','type':'Item','prefab':'Coins','amount':5,'quality':1}]}]");
            // The pack file is written into this session's packs folder, and wow_reload on the
            // next line loads it before the death.
            File.WriteAllText(Path.Combine(run.DataDir, "config", "WhisperOfTheWorld", "packs", "my_pack.json"), pack.ToString());
            // The Killer objective needs 3 and sits in the second stage, yet one kill of the
            // marked Neck completes the quest.
            string staged = run.Type("wow_reload", "goto -50 50", "die Neck", "wait 20", "goto -50 55", "wait 3", "craft Torch", "kill Neck");
            Assert.Contains("[hud] New stage: Rematch", staged);
            Assert.Contains("[hud center] Quest completed: Rematch", staged);
        }

        /// <summary>
        /// Clearing a place of one kind leads, after RumorIntervalDays, to a rumor that pins
        /// another place of that kind. The pin lasts for RumorLifetimeDays, and finding the place
        /// writes a Chronicle entry.
        /// </summary>
        [Fact]
        public void RumorsPinAnotherPlaceOfAClearedKind()
        {
            using var run = Start(Quiet + "[8 - Echoes]\nRumorIntervalDays = 0.1\nRumorLifetimeDays = 0.5\n");
            run.Type("goto 120 60", "wait 3", "key J", "click Accept", "wait 5", "kill Skeleton", "wait 4", "open", "pickup Resin", "goto 200 60");
            string heard = run.Type("wait 200", "map");
            // The rumor is judged from (200, 60), where the player last stood. The dolmen at
            // (-320, 448) lies 520 west and 388 north, and √(520² + 388²) ≈ 649, which prints as
            // ~650 m.
            Assert.Contains("[hud center] A rumor speaks of Old Dolmen — north-west, ~650 m (marked on your map)", heard);
            Assert.Contains("[pin] Rumor: Old Dolmen at (-320, 448)", heard);
            // After 1000 s more the rumor has outlived its lifetime and its pin is gone.
            Assert.Contains("The map has no pins.", run.Type("wait 1000", "map"));

            // Arriving at the rumored dolmen counts as finding it even if its offer is turned
            // down, and the Chronicle tab lists the entry.
            string found = run.Type("goto -320 440", "wait 3", "key J", "click Not now", "key J", "click Chronicle", "screen");
            Assert.Contains("| Day 2  Found the rumored Old Dolmen.\n| Day 1  Heard a rumor of Old Dolmen.", found);
        }
    }
}
