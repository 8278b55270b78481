/*
 * Supports the tests with three pieces: a temporary pack folder, a fake game catalog and a
 * recording engine sink. Edit builds pack text from a base pack, Write stores it, and Load reads
 * the folder into a fresh ContentRegistry under fixed settings; Dispose removes the folder.
 * FakeCatalog knows only the prefabs that the packs name, and FakeSink keeps every notice text and
 * issued reward for assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Tests
{
    /// <summary>A temp folder of pack files, each a valid base pack changed by "path=json" edits (';'-separated).</summary>
    internal sealed class PackFolder : IDisposable
    {
        /// <summary>
        /// A minimal valid quest: one stage needing two Boar kills, with a 5-coin item reward.
        /// </summary>
        public const string Quest = "{'id':'q1','revision':1,'category':'Side','titleKey':'$t_q1','stages':[{'id':'s1','objectives':"
            + "[{'id':'o1','type':'Kill','target':'Boar','required':2}]}],'rewards':[{'id':'r1','type':'Item','prefab':'Coins','amount':5,'quality':1}]}";
        public const string Opportunity = "{'id':'cave','titleKey':'$t_cave','kinds':['DungeonEntrance'],'targets':['Cave*']}";
        public const string Base = "{'schemaVersion':1,'packId':'test_pack','revision':1,'quests':[" + Quest + "],'opportunities':[" + Opportunity + "]}";

        /// <summary>
        /// Each instance gets its own newly created directory with a unique name.
        /// </summary>
        public string Dir { get; } = Directory.CreateTempSubdirectory("wow-tests").FullName;

        public static JObject Edit(string edits, string json = Base)
        {
            var root = JObject.Parse(json);
            // An empty edit string leaves the parsed JSON unchanged.
            foreach (var edit in edits.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // The last '.' before '=' splits the parent's JSON path from the property name,
                // and searching back from '=' ignores any dots in the value. For
                // "quests[0].revision=2", the parent is quests[0], the name is revision and the
                // value is 2.
                int eq = edit.IndexOf('='), dot = edit.LastIndexOf('.', eq);
                // With no dot, the property is set on the root.
                var parent = dot < 0 ? root : (JObject)root.SelectToken(edit.Substring(0, dot));
                // The value is parsed as JSON, so string values need their own quotes.
                parent[edit.Substring(dot + 1, eq - dot - 1)] = JToken.Parse(edit.Substring(eq + 1));
            }
            return root;
        }

        public void Write(string name, string text) => File.WriteAllText(Path.Combine(Dir, name), text);

        /// <summary>
        /// Fixed limits: schema 1, files up to 64 KiB, reward amounts up to 200, and only the
        /// listed biomes and skills.
        /// </summary>
        public static ContentLoadSettings Settings() => new ContentLoadSettings
        {
            SupportedSchema = 1,
            MaxFileBytes = 64 * 1024,
            MaxRewardAmount = 200,
            KnownBiomes = new[] { "Meadows", "BlackForest", "Swamp" },
            KnownSkills = new[] { "Clubs", "Bows" },
            Allowlist = new HashSet<string>(),
        };

        public ContentRegistry Load(IGameCatalog catalog = null, ContentLoadSettings settings = null)
        {
            var registry = new ContentRegistry();
            // The only source is the folder itself, labelled "global"; a null catalog is passed on
            // as is.
            registry.Reload(new[] { new PackSource(Dir, "global") }, settings ?? Settings(), catalog);
            return registry;
        }

        public void Dispose() => Directory.Delete(Dir, true);
    }

    /// <summary>The game's prefabs as the tests' packs name them.</summary>
    internal sealed class FakeCatalog : IGameCatalog
    {
        /// <summary>
        /// Maps prefab names to localization tokens, so a claim can name either one.
        /// </summary>
        private readonly Dictionary<string, string> creatures = new Dictionary<string, string> { ["Boar"] = "$enemy_boar" };
        private readonly Dictionary<string, string> items = new Dictionary<string, string>
            { ["Coins"] = "$item_coins", ["Wood"] = "$item_wood", ["Club"] = "$item_club" };
        private readonly Dictionary<string, string> pieces = new Dictionary<string, string> { ["workbench"] = "$piece_workbench" };

        public bool IsReady => true;
        public bool IsItem(string prefabName) => items.ContainsKey(prefabName);
        public bool IsCreature(string prefabName) => creatures.ContainsKey(prefabName);
        public bool IsPiece(string prefabName) => pieces.ContainsKey(prefabName);
        /// <summary>
        /// Only this key counts as a boss key.
        /// </summary>
        public bool IsBossKey(string globalKey) => globalKey == "defeated_eikthyr";
        /// <summary>
        /// Unknown names give null.
        /// </summary>
        public string GetItemToken(string prefabName) => items.GetValueOrDefault(prefabName);
        public string GetCreatureToken(string prefabName) => creatures.GetValueOrDefault(prefabName);
        public string GetPieceToken(string prefabName) => pieces.GetValueOrDefault(prefabName);
    }

    internal sealed class FakeSink : IQuestEngineSink
    {
        public readonly List<string> Notices = new List<string>();
        public readonly List<LedgerEntry> Rewards = new List<LedgerEntry>();

        public void PlayerChanged(long playerId) { }
        /// <summary>
        /// Only the text is kept; the player, placement and progress flag are ignored.
        /// </summary>
        public void Notice(long playerId, string text, bool center, bool progress = false) => Notices.Add(text);
        public void RewardIssued(LedgerEntry entry) => Rewards.Add(entry);
    }
}
