/*
 * Declares every setting of the mod as a BepInEx config entry and holds each one as a get-only
 * property, all bound in the constructor from one ConfigFile. Two helpers do the binding.
 * BindServer marks an entry admin-only and labels it as server-synced, and BindClient labels it as
 * client-side. Both draw from one shared, descending counter, so each section lists its entries in
 * the order they are bound. Callers read the entries' Value directly, while a few methods
 * interpret values at call time: per-category switches and limits, the boss Global Key gating each
 * biome, first-kill skill levels by boss order, and the set of allowed pack ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using WhisperOfTheWorld.Content.Models;

namespace WhisperOfTheWorld.Core.Config
{
    /// <summary>
    /// Single place where the config layout is defined. Synced entries are
    /// flagged IsAdminOnly.
    /// </summary>
    internal sealed class WowConfig
    {
        /// <summary>
        /// Section names, together with each entry key, are what the .cfg file stores. The numeric
        /// prefixes keep an alphabetical sort of sections in this 1 to 8 sequence. Renaming a
        /// section moves all its entries, and values saved under the old name are no longer read.
        /// </summary>
        private const string ServerSection = "1 - Server";
        private const string ContentSection = "2 - Content";
        private const string ClientSection = "3 - Client";
        private const string RewardsSection = "4 - Rewards";
        private const string BossesSection = "5 - Bosses";
        private const string PlacesSection = "6 - Places";
        private const string ProgressionSection = "7 - Progression";
        private const string EchoesSection = "8 - Echoes";

        // Biomes the progression gate knows. Each value is a Global Key the
        // server sets when that boss dies. A biome not listed here is always open.
        public const string DefaultBiomeProgression =
            "BlackForest=defeated_eikthyr;Swamp=defeated_gdking;Mountain=defeated_bonemass;" +
            "Plains=defeated_dragon;Mistlands=defeated_goblinking;AshLands=defeated_queen;DeepNorth=defeated_fader";

        /// <summary>
        /// Display-order counter shared by BindServer and BindClient. Each bind takes the current
        /// value and lowers it by one, so the first entry gets 1000, the next 999, and so on.
        /// ConfigurationManager lists higher Order values first, so entries appear in the order
        /// they are bound, whichever helper binds them.
        /// </summary>
        private int nextOrder = 1000;

        /// <summary>
        /// Binds every entry in one pass. Moving a Bind call changes the Order it receives and so
        /// its place in its section, but not its saved value, which is looked up by section and
        /// key. Each range given here is attached to the description, so BepInEx clamps loaded or
        /// assigned values into it; for example, an OfferIntervalMinutes of 0 in the file is read
        /// as 1.
        /// </summary>
        public WowConfig(ConfigFile file)
        {
            // As the first bind, Enabled gets Order 1000 and is listed at the top of the Server
            // section.
            Enabled = BindServer(file, ServerSection, "Enabled", true,
                "Master switch. When false the world stops generating offers (existing state is kept).");
            EnableMainQuests = BindServer(file, ServerSection, "EnableMainQuests", true, "Allow Main (narrative arc) quests.");
            EnableSideQuests = BindServer(file, ServerSection, "EnableSideQuests", true, "Allow Side quests.");
            EnableDynamicQuests = BindServer(file, ServerSection, "EnableDynamicQuests", true, "Allow Dynamic (timed) quests.");
            WorldSnapshotIntervalSeconds = BindServer(file, ServerSection, "WorldSnapshotIntervalSeconds", 30,
                "How often the authority rebuilds the world context snapshot (bosses, players, biomes). Event " +
                "triggers also refresh it.", new AcceptableValueRange<int>(5, 600));
            OfferIntervalMinutes = BindServer(file, ServerSection, "OfferIntervalMinutes", 5,
                "Minimum in-game minutes between offers for the same player (world time; sleeping skips it).",
                new AcceptableValueRange<int>(1, 600));
            MainQuestDelaySeconds = BindServer(file, ServerSection, "MainQuestDelaySeconds", 60,
                "The next step of the main arc does not wait the whole OfferIntervalMinutes: it comes this many " +
                "in-game seconds after the last offer. 0 = main quests wait the normal interval.",
                new AcceptableValueRange<int>(0, 36000));
            MainQuestAnywhere = BindServer(file, ServerSection, "MainQuestAnywhere", true,
                "true: the next main quest is offered wherever you are (e.g. at your base), once its biome is " +
                "open for you. Side quests and omens are still only offered in their own biome.");
            // The generic type is inferred from the default value, so float entries need float
            // literals such as 1f. A plain 1 would bind a ConfigEntry<int>, which fits neither the
            // float range nor the float property.
            OfferTtlDays = BindServer(file, ServerSection, "OfferTtlDays", 1f,
                "In-game days an unanswered offer stays pending before it expires.", new AcceptableValueRange<float>(0.1f, 30f));
            IgnoreCooldownDays = BindServer(file, ServerSection, "IgnoreCooldownDays", 2f,
                "In-game days before an ignored quest can be offered again.", new AcceptableValueRange<float>(0f, 100f));
            AbandonCooldownDays = BindServer(file, ServerSection, "AbandonCooldownDays", 1f,
                "In-game days before an abandoned quest can be offered again.", new AcceptableValueRange<float>(0f, 100f));
            MaxActiveMain = BindServer(file, ServerSection, "MaxActiveMain", 1, "Active Main quests per player.",
                new AcceptableValueRange<int>(0, 10));
            MaxActiveSide = BindServer(file, ServerSection, "MaxActiveSide", 2, "Active Side quests per player.",
                new AcceptableValueRange<int>(0, 10));
            MaxActiveDynamic = BindServer(file, ServerSection, "MaxActiveDynamic", 1, "Active Dynamic quests per player.",
                new AcceptableValueRange<int>(0, 10));
            OfferActivityInfluence = BindServer(file, ServerSection, "OfferActivityInfluence", 0.5f,
                "How much Side/Dynamic offers lean toward what each player has been doing lately (hunting, " +
                "gathering, crafting, building, exploring, surviving). 0 = off (pure weights), 0.5 = a matching " +
                "quest is up to 2x more likely, 1 = up to 3x. Main quests always follow their arc.",
                new AcceptableValueRange<float>(0f, 2f));
            ActivityMemoryDays = BindServer(file, ServerSection, "ActivityMemoryDays", 2f,
                "Half-life, in in-game days, of the recent-activity memory used by OfferActivityInfluence " +
                "(older activity counts half after this many days).", new AcceptableValueRange<float>(0.25f, 30f));

            // Empty by default; GetPackAllowlist turns an empty value into an empty set.
            PackAllowlist = BindServer(file, ContentSection, "PackAllowlist", string.Empty,
                "Comma-separated pack ids allowed to load. Empty = every valid pack.");
            MaxPackFileSizeKb = BindServer(file, ContentSection, "MaxPackFileSizeKb", 512,
                "Packs larger than this are rejected before parsing.", new AcceptableValueRange<int>(16, 8192));
            MaxRewardAmount = BindServer(file, ContentSection, "MaxRewardAmount", 200,
                "Hard ceiling for a single item reward amount (declared in a pack or after ItemRewardMultiplier).",
                new AcceptableValueRange<int>(1, 9999));

            // First client entry. BindClient leaves IsAdminOnly unset, so this and the other
            // client entries carry the "[Client]" prefix instead of the server one.
            DebugLogging = BindClient(file, ClientSection, "DebugLogging", false, "Verbose diagnostics in BepInEx/LogOutput.log.");
            BiomeCheckIntervalSeconds = BindClient(file, ClientSection, "BiomeCheckIntervalSeconds", 2f,
                "How often the local player's biome/sector is sampled (cheap field read).",
                new AcceptableValueRange<float>(0.5f, 30f));
            // Enum defaults such as KeyCode are stored in the file by their enum name.
            JournalKey = BindClient(file, ClientSection, "JournalKey", KeyCode.J, "Opens/closes the quest journal.");
            ShowProgressMessages = BindClient(file, ClientSection, "ShowProgressMessages", true,
                "Show a top-left message when an objective progresses.");

            JournalGamepadHold = BindClient(file, ClientSection, "JournalGamepadHold", GamepadKey.LeftBumper,
                "Gamepad: button to HOLD while pressing JournalGamepadButton to open/close the journal (None = no hold needed).");
            JournalGamepadButton = BindClient(file, ClientSection, "JournalGamepadButton", GamepadKey.DPadDown,
                "Gamepad: button that opens/closes the journal (together with JournalGamepadHold). None = gamepad " +
                "cannot open it. Inside the windows: A = accept/answer, X or B = later/close, Y = ignore/abandon, " +
                "D-pad up/down = select, D-pad left/right = change page.");

            // The reward multipliers are ranged 0.1 to 10, so they can never reach zero or go
            // negative.
            ItemRewardMultiplier = BindServer(file, RewardsSection, "ItemRewardMultiplier", 1f,
                "Multiplies item reward amounts when a quest is offered (rounded, at least 1, capped by " +
                "MaxRewardAmount). Already-offered quests keep the reward they were offered with.",
                new AcceptableValueRange<float>(0.1f, 10f));
            EnableSkillRewards = BindServer(file, RewardsSection, "EnableSkillRewards", true,
                "Allow quests to reward skill experience. When off, skill rewards are dropped from new offers.");
            SkillRewardMultiplier = BindServer(file, RewardsSection, "SkillRewardMultiplier", 1f,
                "Multiplies skill rewards (in levels) when a quest is offered. The world's skill-gain rate still applies on top.",
                new AcceptableValueRange<float>(0.1f, 10f));
            MaxSkillLevelsPerReward = BindServer(file, RewardsSection, "MaxSkillLevelsPerReward", 2f,
                "Hard ceiling for one skill reward, in levels, after SkillRewardMultiplier.",
                new AcceptableValueRange<float>(0.1f, 10f));
            AdaptiveSkillRewards = BindServer(file, RewardsSection, "AdaptiveSkillRewards", true,
                "Adaptive skill rewards follow how each player actually fights: KillingWeapon = the weapon in " +
                "hand when the boss died, SecondBestCombat = the next best combat skill, BestCombat = the " +
                "highest combat skill. When off, every quest uses its fixed fallbackSkill instead.");
            KillingWeaponMemoryMinutes = BindServer(file, RewardsSection, "KillingWeaponMemoryMinutes", 10,
                "In-game minutes a boss kill's weapon is remembered for the KillingWeapon reward. Older (or " +
                "no) kill: the player's best combat skill is used.", new AcceptableValueRange<int>(1, 1440));

            // The key is "BossCreditMode" although the property is named BossCredit. The key is
            // what the file stores, so it must stay as is to keep saved values.
            BossCredit = BindServer(file, BossesSection, "BossCreditMode", BossCreditMode.Participation,
                "Participation: only players within BossParticipationRadius of the spot where the boss died complete " +
                "its quest and get its rewards; others online are told the boss fell. World: everyone with the " +
                "quest active gets credit.");
            BossParticipationRadius = BindServer(file, BossesSection, "BossParticipationRadius", 60f,
                "Radius in meters around the boss death spot that counts as taking part in the fight (horizontal " +
                "distance; player positions known to the server are approximate, so keep some margin).",
                new AcceptableValueRange<float>(10f, 300f));
            CountPreviousBossDefeats = BindServer(file, BossesSection, "CountPreviousBossDefeats", true,
                "If a boss quest starts after that boss is already dead in this world, complete it immediately. " +
                "When off, the player must take part in a new fight against that boss.");
            EnableBossKillRewards = BindServer(file, BossesSection, "EnableBossKillRewards", true,
                "Every boss kill gives skill experience to each player inside the participation zone, independent " +
                "of quests: the first kill of each boss pays BossFirstKillLevels, later kills only a fraction " +
                "(anti-farming).");
            // Stored as one plain string. FirstKillLevelsFor parses it on each call, so an edited
            // value applies at the next lookup.
            BossFirstKillLevels = BindServer(file, BossesSection, "BossFirstKillLevels", "1;2;3;4;5;6;7;8",
                "Skill levels for a player's FIRST kill of each boss, by boss order, separated by ';' (1st value = " +
                "order 1 = Eikthyr, then The Elder, Bonemass, Moder, Yagluth, The Queen, Fader, ...). Bosses beyond " +
                "the list use the last value. Example of a steeper curve: 1;5;10;15;20;25;30;35.");
            BossOtherFirstKillLevels = BindServer(file, BossesSection, "BossOtherFirstKillLevels", 1f,
                "First-kill levels for bosses without an order in the game data (e.g. order 0 bosses such as the Hive).",
                new AcceptableValueRange<float>(0f, 50f));
            BossSecondKillFraction = BindServer(file, BossesSection, "BossSecondKillFraction", 0.25f,
                "Second kill of the same boss pays this fraction of the first-kill value (0.25 = 25%).",
                new AcceptableValueRange<float>(0f, 1f));
            BossLaterKillFraction = BindServer(file, BossesSection, "BossLaterKillFraction", 0.10f,
                "Third and later kills of the same boss pay this fraction of the first-kill value (0.10 = 10%).",
                new AcceptableValueRange<float>(0f, 1f));
            BossSecondSkillShare = BindServer(file, BossesSection, "BossSecondSkillShare", 0.5f,
                "Besides the killing-weapon skill, the second best combat skill gets this share of the amount " +
                "(0 = none).", new AcceptableValueRange<float>(0f, 1f));
            BossKillMaxLevels = BindServer(file, BossesSection, "BossKillMaxLevels", 10f,
                "Hard ceiling, in levels, for one boss-kill skill reward (after all scaling).",
                new AcceptableValueRange<float>(0.1f, 50f));
            BossKillFallbackSkill = BindServer(file, BossesSection, "BossKillFallbackSkill", "Clubs",
                "Skill used for boss-kill rewards when AdaptiveSkillRewards is off (a vanilla skill name, " +
                "e.g. Swords, Bows, Clubs).");
            // Bound into the Rewards section after all the boss entries. Its Order is therefore
            // lower than that of every reward entry above, so it is listed last in Rewards.
            RedirectMaxedSkillRewards = BindServer(file, RewardsSection, "RedirectMaxedSkillRewards", true,
                "When the rewarded skill is already at level 100, give the experience to the player's best combat " +
                "skill that is still below 100 instead of wasting it. When off (or nothing is below 100), the " +
                "reward is skipped with a message.");

            EnableSiteOpportunities = BindServer(file, PlacesSection, "EnableSiteOpportunities", true,
                "When you come near a place a content pack describes (dungeon door, world location, ruin piece), a " +
                "notice offers an opportunity (J to see it). Accepting starts its place quest (enter, fight, loot, " +
                "leave) or, without a quest, records it in the journal. Walking away withdraws the offer. " +
                "Singleplayer and the host's own player only.");
            SiteDetectionRadius = BindServer(file, PlacesSection, "SiteDetectionRadius", 5f,
                "Meters. Dungeon doors and world structures: distance to them. Locations: distance to the edge of " +
                "the location area.", new AcceptableValueRange<float>(1f, 30f));
            DetectWorldStructures = BindServer(file, PlacesSection, "DetectWorldStructures", true,
                "Also react to building pieces generated by the world (never to pieces placed by players).");
            SiteDeclineCooldownDays = BindServer(file, PlacesSection, "SiteDeclineCooldownDays", 3f,
                "In-game days before a place you answered \"not now\" is offered again (a pack may set its own " +
                "cooldownDays). Accepted places are never offered again.",
                new AcceptableValueRange<float>(0f, 100f));
            SiteMinGapSeconds = BindServer(file, PlacesSection, "SiteMinGapSeconds", 120,
                "Minimum in-game seconds between two place popups (avoids a burst when several places are close together).",
                new AcceptableValueRange<int>(0, 3600));
            SiteRepeatDays = BindServer(file, PlacesSection, "SiteRepeatDays", 5f,
                "In-game days after a place quest is completed before that place can offer it again (0 = never " +
                "again). It also has to be refilled (SiteRefillShare) — e.g. by Location Restorer — so an " +
                "emptied place never offers an empty quest. Each new run draws different rewards from the " +
                "quest's rewardPool.", new AcceptableValueRange<float>(0f, 365f));
            SiteRefillShare = BindServer(file, PlacesSection, "SiteRefillShare", 0.5f,
                "How full a finished place must be again to come back: share of what it held last time " +
                "(hostile creatures alive or still to spawn + chests with items). 0.5 = half.",
                new AcceptableValueRange<float>(0f, 1f));
            SiteLeaveMargin = BindServer(file, PlacesSection, "SiteLeaveMargin", 5f,
                "Meters beyond a place's area that still count as being there. Walking further away with its quest " +
                "unfinished FAILS the quest (an open offer is withdrawn as soon as you leave SiteDetectionRadius).",
                new AcceptableValueRange<float>(0f, 50f));
            SiteLeaveGraceSeconds = BindServer(file, PlacesSection, "SiteLeaveGraceSeconds", 3f,
                "Real seconds you must stay outside before it counts as leaving (protects against zone reloads " +
                "and door teleports).", new AcceptableValueRange<float>(0f, 30f));

            EnforceBiomeProgression = BindServer(file, ProgressionSection, "EnforceBiomeProgression", true,
                "Quests (offers and places) only appear in a biome once the boss that leads into it is defeated " +
                "(BiomeProgression). Entering a locked biome shows which boss is missing.");
            // The default is DefaultBiomeProgression, the same format that RequiredKeyForBiome
            // parses.
            BiomeProgression = BindServer(file, ProgressionSection, "BiomeProgression", DefaultBiomeProgression,
                "Biome=global key pairs separated by ';'. A biome not listed (Meadows, Ocean) is always open. " +
                "Keys: defeated_eikthyr, defeated_gdking (The Elder), defeated_bonemass, defeated_dragon (Moder), " +
                "defeated_goblinking (Yagluth), defeated_queen, defeated_fader.");

            EnablePlaceEchoes = BindServer(file, EchoesSection, "EnablePlaceEchoes", true,
                "Passing by a place you cleared (place quest or contract) brings back a short memory on screen.");
            PlaceEchoCooldownDays = BindServer(file, EchoesSection, "PlaceEchoCooldownDays", 3f,
                "In-game days before the same place echoes again (and after clearing it, before its first echo).",
                new AcceptableValueRange<float>(0.1f, 100f));
            EnableFallEchoes = BindServer(file, EchoesSection, "EnableFallEchoes", true,
                "Where you died becomes an echo: coming back there later offers a short reunion quest (one per fall).");
            FallEchoDelayMinutes = BindServer(file, EchoesSection, "FallEchoDelayMinutes", 10,
                "In-game minutes after a death before its spot becomes an echo (so picking up your tombstone " +
                "does not trigger it).", new AcceptableValueRange<int>(1, 10000));
            EnableRumors = BindServer(file, EchoesSection, "EnableRumors", true,
                "Now and then the world mentions another place of a kind you have cleared and pins it on the map.");
            RumorIntervalDays = BindServer(file, EchoesSection, "RumorIntervalDays", 2f,
                "In-game days between rumours.", new AcceptableValueRange<float>(0.1f, 100f));
            RumorLifetimeDays = BindServer(file, EchoesSection, "RumorLifetimeDays", 5f,
                "In-game days a rumour stays pinned if you do not go there.", new AcceptableValueRange<float>(0.5f, 100f));
            RumorMaxDistance = BindServer(file, EchoesSection, "RumorMaxDistance", 2500f,
                "Rumours point at places up to this many metres away.", new AcceptableValueRange<float>(300f, 20000f));

            // Also bound out of section sequence. In Progression it lands after
            // EnforceBiomeProgression and BiomeProgression and before PerCharacterProgression.
            ContractMaxDistance = BindServer(file, ProgressionSection, "ContractMaxDistance", 3000f,
                "Living contracts: when a contract reveals a place (\"investigate the origin\"), it picks the " +
                "nearest place of that kind you have not finished, up to this many metres away. None that " +
                "close: the trail goes cold.", new AcceptableValueRange<float>(300f, 20000f));
            PerCharacterProgression = BindServer(file, ProgressionSection, "PerCharacterProgression", true,
                "true: every character walks the main arc themself. A biome opens for a character only after " +
                "THEY completed the boss quest that leads into it (the 4 preparations and a real kill of the " +
                "boss), even if the boss was already killed in this world by someone else. false: the world's " +
                "boss keys open biomes for everyone.");
            // A client entry inside the server-heavy Places section. Bound last of all, it has the
            // lowest Order and is listed at the bottom of Places.
            SiteScanIntervalSeconds = BindClient(file, PlacesSection, "SiteScanIntervalSeconds", 1f,
                "How often nearby places are checked (real seconds).",
                new AcceptableValueRange<float>(0.25f, 10f));
        }

        /// <summary>
        /// Reads the matching entry's Value at call time, so a changed setting applies to the next
        /// check without rebuilding this object.
        /// </summary>
        public bool IsCategoryEnabled(QuestCategory category)
        {
            switch (category)
            {
                case QuestCategory.Main: return EnableMainQuests.Value;
                case QuestCategory.Side: return EnableSideQuests.Value;
                case QuestCategory.Dynamic: return EnableDynamicQuests.Value;
                // Any category without its own switch counts as disabled.
                default: return false;
            }
        }

        /// <summary>
        /// Same mapping as IsCategoryEnabled, but for per-player limits; each limit is clamped to
        /// 0..10 by its range.
        /// </summary>
        public int MaxActive(QuestCategory category)
        {
            switch (category)
            {
                case QuestCategory.Main: return MaxActiveMain.Value;
                case QuestCategory.Side: return MaxActiveSide.Value;
                case QuestCategory.Dynamic: return MaxActiveDynamic.Value;
                // An unhandled category gets a limit of 0.
                default: return 0;
            }
        }

        /// <summary>
        /// Returns the Global Key that must exist before the biome opens, or null when nothing
        /// gates it. With the default list, "swamp" matches "Swamp=defeated_gdking" ignoring case
        /// and returns "defeated_gdking". "Meadows" matches no pair and returns null.
        /// </summary>
        public string RequiredKeyForBiome(string biome)
        {
            // With enforcement off, every biome is reported as open, whatever BiomeProgression
            // holds. A null or empty biome name is also treated as open.
            if (!EnforceBiomeProgression.Value || string.IsNullOrEmpty(biome))
            {
                return null;
            }

            // Also splits on ',', so "Swamp=defeated_gdking,Mountain=defeated_bonemass" works as
            // well as ';'. Empty pieces from doubled separators are dropped, and a null Value
            // counts as an empty list.
            string[] pairs = (BiomeProgression.Value ?? string.Empty).Split(new[] { ';', ',' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                int equals = pair.IndexOf('=');
                // Skips pieces with no '=' or nothing before it, such as "=defeated_queen".
                if (equals <= 0)
                {
                    continue;
                }

                // The first matching pair wins, so if a biome is listed twice the later pair is
                // ignored.
                if (string.Equals(pair.Substring(0, equals).Trim(), biome, StringComparison.OrdinalIgnoreCase))
                {
                    string key = pair.Substring(equals + 1).Trim();
                    // "Swamp=" yields an empty key, which comes back as null, so a biome listed
                    // without a key stays open.
                    return key.Length == 0 ? null : key;
                }
            }

            // A biome matched by no pair is open.
            return null;
        }

        // Bosses of one world in their proper order (Eikthyr, The Elder, Bonemass,
        // Moder, Yagluth, The Queen, Fader) for BossOrder 1..n; order 0 = not part
        // of the progression (the Hive).
        public float FirstKillLevelsFor(int bossOrder)
        {
            // Order 0 or below reads only BossOtherFirstKillLevels and never touches the list.
            if (bossOrder <= 0)
            {
                return BossOtherFirstKillLevels.Value;
            }

            var tokens = new List<float>();
            // Split on ';' only; the result is not cached, so nothing has to watch for setting
            // changes.
            string[] parts = (BossFirstKillLevels.Value ?? string.Empty).Split(';');
            foreach (string part in parts)
            {
                // Commas become dots, so "1,5" parses as 1.5 under invariant culture. Tokens that
                // fail to parse or are negative are dropped, which shifts later values forward:
                // "1;x;3" gives [1, 3], so order 2 gets 3.
                if (float.TryParse(part.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float parsed) && parsed >= 0f)
                {
                    // Each value is capped at 50, so "80" counts as 50.
                    tokens.Add(Math.Min(parsed, 50f));
                }
            }

            // Nothing usable in the string, whether empty or all invalid: fall back to
            // BossOtherFirstKillLevels.
            if (tokens.Count == 0)
            {
                return BossOtherFirstKillLevels.Value;
            }

            // Order n takes the nth value, and orders past the end take the last one. With the
            // default "1;2;3;4;5;6;7;8", order 3 gives index 2, which is 3. Order 10 gives index
            // Math.Min(10, 8) - 1 = 7, which is 8.
            return tokens[Math.Min(bossOrder, tokens.Count) - 1];
        }

        /// <summary>
        /// Builds a new case-insensitive set on every call from ids separated by ',' or ';',
        /// trimmed, with blanks removed and duplicates merged: " a, B;;b " gives {a, B}. A null or
        /// empty setting gives an empty set. Each call returns its own set, so changing it never
        /// touches the setting.
        /// </summary>
        public HashSet<string> GetPackAllowlist()
        {
            return new HashSet<string>(
                (PackAllowlist.Value ?? string.Empty).Split(new[] { ',', ';' },
                    StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Server entries get IsAdminOnly = true and the "[Server, synced]" description prefix. A
        /// null range leaves the entry unconstrained, as for the bool, string and enum entries
        /// here.
        /// </summary>
        private ConfigEntry<T> BindServer<T>(ConfigFile file, string section, string key, T value,
            string description, AcceptableValueBase range = null)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
            {
                IsAdminOnly = true,
                Order = nextOrder--
            };
            // The prefix changes only the displayed text; the section and key passed to Bind
            // identify the saved value.
            return file.Bind(section, key, value, new ConfigDescription("[Server, synced] " + description, range, attributes));
        }

        /// <summary>
        /// Client entries are not flagged admin-only, but they use the same counter, so client and
        /// server entries share one ordering.
        /// </summary>
        private ConfigEntry<T> BindClient<T>(ConfigFile file, string section, string key, T value,
            string description, AcceptableValueBase range = null)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
            {
                Order = nextOrder--
            };
            return file.Bind(section, key, value, new ConfigDescription("[Client] " + description, range, attributes));
        }

        /// <summary>
        /// Get-only properties, assigned only in the constructor, each holding a live ConfigEntry;
        /// callers read .Value to see the current setting.
        /// </summary>
        public ConfigEntry<bool> Enabled { get; }

        public ConfigEntry<bool> EnableMainQuests { get; }

        public ConfigEntry<bool> EnableSideQuests { get; }

        public ConfigEntry<bool> EnableDynamicQuests { get; }

        public ConfigEntry<int> WorldSnapshotIntervalSeconds { get; }

        public ConfigEntry<int> OfferIntervalMinutes { get; }

        public ConfigEntry<int> MainQuestDelaySeconds { get; }

        public ConfigEntry<bool> MainQuestAnywhere { get; }

        public ConfigEntry<float> OfferTtlDays { get; }

        public ConfigEntry<float> IgnoreCooldownDays { get; }

        public ConfigEntry<float> AbandonCooldownDays { get; }

        public ConfigEntry<int> MaxActiveMain { get; }

        public ConfigEntry<int> MaxActiveSide { get; }

        public ConfigEntry<int> MaxActiveDynamic { get; }

        public ConfigEntry<float> OfferActivityInfluence { get; }

        public ConfigEntry<float> ActivityMemoryDays { get; }

        /// <summary>
        /// GetPackAllowlist parses this into a set of ids.
        /// </summary>
        public ConfigEntry<string> PackAllowlist { get; }

        public ConfigEntry<int> MaxPackFileSizeKb { get; }

        public ConfigEntry<int> MaxRewardAmount { get; }

        public ConfigEntry<bool> DebugLogging { get; }

        public ConfigEntry<float> BiomeCheckIntervalSeconds { get; }

        public ConfigEntry<KeyCode> JournalKey { get; }

        public ConfigEntry<bool> ShowProgressMessages { get; }

        public ConfigEntry<GamepadKey> JournalGamepadHold { get; }

        public ConfigEntry<GamepadKey> JournalGamepadButton { get; }

        public ConfigEntry<float> ItemRewardMultiplier { get; }

        public ConfigEntry<bool> EnableSkillRewards { get; }

        public ConfigEntry<float> SkillRewardMultiplier { get; }

        public ConfigEntry<float> MaxSkillLevelsPerReward { get; }

        public ConfigEntry<bool> AdaptiveSkillRewards { get; }

        public ConfigEntry<bool> RedirectMaxedSkillRewards { get; }

        public ConfigEntry<int> KillingWeaponMemoryMinutes { get; }

        public ConfigEntry<BossCreditMode> BossCredit { get; }

        public ConfigEntry<float> BossParticipationRadius { get; }

        public ConfigEntry<bool> CountPreviousBossDefeats { get; }

        public ConfigEntry<bool> EnableBossKillRewards { get; }

        /// <summary>
        /// FirstKillLevelsFor parses this string into per-order levels.
        /// </summary>
        public ConfigEntry<string> BossFirstKillLevels { get; }

        public ConfigEntry<float> BossOtherFirstKillLevels { get; }

        public ConfigEntry<float> BossSecondKillFraction { get; }

        public ConfigEntry<float> BossLaterKillFraction { get; }

        public ConfigEntry<float> BossSecondSkillShare { get; }

        public ConfigEntry<float> BossKillMaxLevels { get; }

        public ConfigEntry<string> BossKillFallbackSkill { get; }

        public ConfigEntry<bool> EnableSiteOpportunities { get; }

        public ConfigEntry<float> SiteDetectionRadius { get; }

        public ConfigEntry<bool> DetectWorldStructures { get; }

        public ConfigEntry<float> SiteDeclineCooldownDays { get; }

        public ConfigEntry<int> SiteMinGapSeconds { get; }

        /// <summary>
        /// A client entry, although it sits among the server Places properties.
        /// </summary>
        public ConfigEntry<float> SiteScanIntervalSeconds { get; }

        public ConfigEntry<float> SiteRepeatDays { get; }

        public ConfigEntry<float> SiteRefillShare { get; }

        public ConfigEntry<float> SiteLeaveMargin { get; }

        public ConfigEntry<float> SiteLeaveGraceSeconds { get; }

        public ConfigEntry<bool> EnforceBiomeProgression { get; }

        /// <summary>
        /// RequiredKeyForBiome parses this, and only while EnforceBiomeProgression is true.
        /// </summary>
        public ConfigEntry<string> BiomeProgression { get; }

        public ConfigEntry<bool> PerCharacterProgression { get; }

        public ConfigEntry<float> ContractMaxDistance { get; }

        public ConfigEntry<bool> EnablePlaceEchoes { get; }

        public ConfigEntry<float> PlaceEchoCooldownDays { get; }

        public ConfigEntry<bool> EnableFallEchoes { get; }

        public ConfigEntry<int> FallEchoDelayMinutes { get; }

        public ConfigEntry<bool> EnableRumors { get; }

        public ConfigEntry<float> RumorIntervalDays { get; }

        public ConfigEntry<float> RumorLifetimeDays { get; }

        /// <summary>
        /// The order of these properties has no effect on display order, which comes only from the
        /// bind sequence in the constructor.
        /// </summary>
        public ConfigEntry<float> RumorMaxDistance { get; }
    }
}
