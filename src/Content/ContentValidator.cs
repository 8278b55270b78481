/*
 * Checks quest packs read from content files, in up to three passes, and reports problems instead
 * of throwing. ValidateStructure walks one pack's quests and then its opportunities. Each helper
 * reports through an err callback that adds an Error ContentIssue carrying the file and a path
 * such as "quests[2:wolf_hunt].stages[0].id". ValidateReferences later checks objective targets
 * and item rewards against an IGameCatalog. ValidateUnlockGraph looks at the whole set of
 * templates keyed by id. It reports requiresCompleted links that point nowhere and links that form
 * cycles. The only shared state is the compiled regexes and the limit constants, so any of these
 * calls can be made from any thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Content
{
    /// <summary>
    /// Two validation layers:
    ///  * structure: runs anywhere, no game references.
    ///  * references: checks prefab names and boss keys against the game
    ///    catalog when the catalog is ready.
    /// Invalid content yields diagnostics.
    /// </summary>
    public static class ContentValidator
    {
        /// <summary>
        /// Requires a first character from [a-z0-9] and then 2 to 63 more from [a-z0-9_.-], which
        /// gives 3 to 64 characters in total. For example "my.pack" matches, while "ab" (too short)
        /// and "My.pack" (uppercase) fail.
        /// </summary>
        private static readonly Regex PackIdPattern = new Regex("^[a-z0-9][a-z0-9_.\\-]{2,63}$", RegexOptions.Compiled);
        /// <summary>
        /// Allows 1 to 96 characters. The same pattern is used for quest, opportunity, stage,
        /// objective and reward ids, for requiresCompleted entries, and for an opportunity's quest
        /// link.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^[a-z0-9][a-z0-9_.\\-]{0,95}$", RegexOptions.Compiled);
        /// <summary>
        /// Requires a leading '$' and then 1 to 127 characters, with mixed case allowed. For
        /// example "$wolf_title" matches and "wolf_title" fails.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex("^\\$[A-Za-z0-9_.\\-]{1,127}$", RegexOptions.Compiled);

        /// <summary>
        /// Accepted only where CheckBiomes gets allowAny, which is only for Survive targets;
        /// Explore targets and biome lists must name a real biome.
        /// </summary>
        public const string AnyBiome = "Any";
        /// <summary>
        /// This and the following limits are checked in ValidateStructure and its helpers; going
        /// over one adds an error, but validation still goes on to the rest of the pack.
        /// </summary>
        public const int MaxQuestsPerPack = 500;
        public const int MaxStagesPerQuest = 16;
        public const int MaxObjectivesPerStage = 8;
        public const int MaxRewardsPerQuest = 8; // rewards + rewardPicks combined
        public const int MaxRewardPool = 32;
        /// <summary>
        /// Upper bound of objective.required for every type; Survive objectives are further capped
        /// by MaxSurviveNights.
        /// </summary>
        public const int MaxObjectiveRequired = 10000;
        public const int MaxSurviveNights = 30; // Survive counts nights, not seconds
        /// <summary>
        /// EnterSite and LeaveSite targets must equal one of these two values exactly, with case
        /// counted.
        /// </summary>
        public const string SiteTargetInterior = "Interior";
        public const string SiteTargetArea = "Area";
        // Objective.Target magic tokens.
        public const string LootAny = "Any";            // Loot target: any chest
        /// <summary>
        /// Needs "atSite" and "scaleToSite" both true on the objective. ValidateReferences skips
        /// its catalog lookup.
        /// </summary>
        public const string KillAnyAtSite = "AnyAtSite"; // Kill target: any living creature at the current site
        /// <summary>
        /// Allowed only when the quest is EchoOnly and its echoCauses list holds exactly the
        /// creature cause. ValidateReferences also skips it.
        /// </summary>
        public const string KillTheKiller = "Killer";    // Kill target: echo quests, the creature that killed the traveler
        // Reward.Skill magic tokens, resolved per player.
        public const string BestCombatSkill = "BestCombat";         // highest combat skill
        public const string KillingWeaponSkill = "KillingWeapon";   // skill of the weapon that made the kill
        public const string SecondBestCombatSkill = "SecondBestCombat";
        // Skill rewards, sanity ceiling.
        public const float MaxDeclaredSkillLevels = 10f;

        /// <summary>
        /// Case-insensitive match against the three adaptive tokens; a null skill gives false.
        /// Adaptive skills skip the known-skill check and instead must carry a fallbackSkill.
        /// </summary>
        public static bool IsAdaptiveSkill(string skill) =>
            string.Equals(skill, BestCombatSkill, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(skill, KillingWeaponSkill, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(skill, SecondBestCombatSkill, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Caps on a pack's opportunities list and on each opportunity's targets, both checked in
        /// ValidateOpportunities.
        /// </summary>
        public const int MaxOpportunitiesPerPack = 200;
        public const int MaxTargetsPerOpportunity = 32;

        /// <summary>
        /// Returns every problem found in one run instead of stopping at the first. A null
        /// knownSkills turns off skill-name checks, and maxRewardAmount is the upper bound for item
        /// reward amounts.
        /// </summary>
        public static List<ContentIssue> ValidateStructure(
            QuestPack pack, string file, int supportedSchema, IReadOnlyCollection<string> knownBiomes, int maxRewardAmount,
            IReadOnlyCollection<string> knownSkills = null)
        {
            var issues = new List<ContentIssue>();
            // Every Error goes through this closure, which captures the file name; the only
            // Warnings come from the lambda passed to ValidateGeneration.
            void err(string path, string msg) => issues.Add(new ContentIssue(IssueSeverity.Error, file, path, msg));
            // Left null when no skills are given, so CheckSkill returns without checking;
            // otherwise names match ignoring case.
            var skills = knownSkills == null ? null : new HashSet<string>(knownSkills, StringComparer.OrdinalIgnoreCase);
            // A null pack gives a single error at the root path "$".
            if (pack == null)
            {
                err("$", "Empty pack.");
                return issues;
            }
            // A schema mismatch is reported, but checking goes on so the author sees the other
            // errors too.
            if (pack.SchemaVersion != supportedSchema)
                err("schemaVersion", $"Unsupported schemaVersion {pack.SchemaVersion}; this build supports {supportedSchema}.");
            if (string.IsNullOrEmpty(pack.PackId) || !PackIdPattern.IsMatch(pack.PackId))
                err("packId", "packId must be 3-64 chars of [a-z0-9_.-].");
            if (pack.Revision < 1)
                err("revision", "revision must be >= 1.");
            if (pack.Opportunities == null)
                err("opportunities", "opportunities cannot be null (omit it instead).");
            // A pack may have an empty quests list if it has at least one opportunity; a null
            // quests list is always an error.
            if (pack.Quests == null || (pack.Quests.Count == 0 && (pack.Opportunities == null || pack.Opportunities.Count == 0)))
                err("quests", "Pack has no quests and no opportunities.");
            if (pack.Quests != null && pack.Quests.Count > MaxQuestsPerPack)
                err("quests", $"More than {MaxQuestsPerPack} quests.");
            if (issues.Count > 0 && pack.Quests == null) return issues;

            // A null knownBiomes gives an empty set, so every biome the pack names is then
            // reported as unknown.
            var biomes = new HashSet<string>(knownBiomes ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (var qi = 0; qi < pack.Quests.Count; qi++)
            {
                var t = pack.Quests[qi];
                // The path holds only the index until the entry is known to be non-null, and then
                // adds the id. For example "quests[3]" becomes "quests[3:wolf_hunt]", or
                // "quests[3:]" when the id is null.
                var qp = $"quests[{qi}]";
                if (t == null) { err(qp, "Null quest entry."); continue; }
                qp = $"quests[{qi}:{t.Id}]";
                // Duplicates are tracked only for well-formed ids, so a malformed id is reported
                // once and is not also counted as a duplicate.
                if (string.IsNullOrEmpty(t.Id) || !IdPattern.IsMatch(t.Id))
                    err(qp + ".id", "id must match [a-z0-9_.-], max 96 chars.");
                else if (!ids.Add(t.Id))
                    err(qp + ".id", $"Duplicate quest id '{t.Id}'.");
                if (t.Revision < 1)
                    err(qp + ".revision", "revision must be >= 1.");
                // Enum.IsDefined catches numeric values that parse but have no named category.
                if (!Enum.IsDefined(typeof(QuestCategory), t.Category))
                    err(qp + ".category", "Unknown category.");
                // The title token is required and the description token is optional.
                CheckToken(t.TitleKey, qp + ".titleKey", true, err);
                CheckToken(t.DescriptionKey, qp + ".descriptionKey", false, err);
                ValidateEligibility(t.Eligibility, qp + ".eligibility", biomes, err);
                // Passes a second callback so ValidateGeneration can add Warning issues into the
                // same list.
                ValidateGeneration(t, qp + ".generation", err, (path, msg) => issues.Add(new ContentIssue(IssueSeverity.Warning, file, path, msg)));
                ValidateTextArgs(t, qp + ".textArgs", err);
                if (t.EchoOnly && t.SiteOnly)
                    err(qp + ".echoOnly", "A quest is either a place quest or an echo quest, not both.");
                // Quest-level null checks like this one report the null and skip only the checks
                // that depend on that member.
                if (t.EchoCauses == null)
                    err(qp + ".echoCauses", "echoCauses cannot be null (omit it instead).");
                else
                {
                    if (t.EchoCauses.Count > 0 && !t.EchoOnly)
                        err(qp + ".echoCauses", "echoCauses only applies to echo quests (\"echoOnly\": true).");
                    // Each cause missing from QuestEngine.EchoCauses is reported separately, with
                    // the list of allowed causes.
                    foreach (var c in t.EchoCauses.Where(c => !QuestEngine.EchoCauses.Contains(c)))
                        err(qp + ".echoCauses", $"Unknown cause '{c}'; use: {string.Join(", ", QuestEngine.EchoCauses)}.");
                }
                // Kill "Killer" needs an echo quest that answers only creature deaths.
                if (t.Stages != null && t.Stages.Any(s => s?.Objectives != null &&
                    s.Objectives.Any(o => o != null && o.Target == KillTheKiller)) &&
                    !(t.EchoOnly && t.EchoCauses != null && t.EchoCauses.Count == 1 && t.EchoCauses[0] == QuestEngine.EchoCauseCreature))
                    err(qp, "Kill \"Killer\" needs an echo quest answering only \"Creature\" deaths (\"echoCauses\": [\"Creature\"]).");
                // The ?. chain makes a null eligibility count as "no biomes" here; the null itself
                // is reported by ValidateEligibility.
                if (t.EchoOnly)
                {
                    if (t.Eligibility?.Biomes == null || t.Eligibility.Biomes.Count == 0)
                        err(qp + ".eligibility.biomes", "An echo quest names the biome(s) of the falls it answers.");
                }
                // Stage and reward checks run last for each quest and report into the same list.
                ValidateStages(t, qp, biomes, err);
                ValidateRewards(t, qp, maxRewardAmount, skills, err);
            }
            // Opportunities are checked once, after all quests, and report only errors.
            ValidateOpportunities(pack, err);
            return issues;
        }

        /// <summary>
        /// A null list was already reported in ValidateStructure, so it is skipped quietly here.
        /// Ids must be unique only among opportunities, because they use their own set separate
        /// from quest ids.
        /// </summary>
        private static void ValidateOpportunities(QuestPack pack, Action<string, string> err)
        {
            if (pack.Opportunities == null) return;
            if (pack.Opportunities.Count > MaxOpportunitiesPerPack)
                err("opportunities", $"More than {MaxOpportunitiesPerPack} opportunities.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < pack.Opportunities.Count; i++)
            {
                var o = pack.Opportunities[i];
                // Same path pattern as for quests: index first, then index and id once the entry
                // is non-null.
                var op = $"opportunities[{i}]";
                if (o == null) { err(op, "Null opportunity."); continue; }
                op = $"opportunities[{i}:{o.Id}]";
                if (string.IsNullOrEmpty(o.Id) || !IdPattern.IsMatch(o.Id))
                    err(op + ".id", "id must match [a-z0-9_.-], max 96 chars.");
                else if (!ids.Add(o.Id))
                    err(op + ".id", $"Duplicate opportunity id '{o.Id}'.");

                CheckToken(o.TitleKey, op + ".titleKey", true, err);
                CheckToken(o.DescriptionKey, op + ".descriptionKey", false, err);
                // At least one kind is required, and each must be a defined SiteKind value.
                if (o.Kinds == null || o.Kinds.Count == 0)
                    err(op + ".kinds", "At least one kind (Location, DungeonEntrance, Structure).");
                else if (o.Kinds.Any(k => !Enum.IsDefined(typeof(SiteKind), k)))
                    err(op + ".kinds", "Unknown kind.");
                // Each target is checked by SiteMatcher.IsValidPattern, and every failing one gets
                // its own error.
                if (o.Targets == null || o.Targets.Count == 0)
                    err(op + ".targets", "At least one prefab name (or \"*\").");
                else
                {
                    if (o.Targets.Count > MaxTargetsPerOpportunity)
                        err(op + ".targets", $"More than {MaxTargetsPerOpportunity} targets.");
                    foreach (var t in o.Targets.Where(t => !SiteMatcher.IsValidPattern(t)))
                        err(op + ".targets", $"Invalid target '{t}': a prefab name, optionally ending in '*' (no other wildcards).");
                }
                // Global keys are only checked for blank entries here, not against any list of
                // known keys.
                CheckStringList(o.RequiredGlobalKeys, op + ".requiredGlobalKeys", err);
                // Only the id format of the linked quest is checked, not whether such a quest
                // exists in the pack.
                if (o.Quest != null && !IdPattern.IsMatch(o.Quest))
                    err(op + ".quest", "quest must be a quest id.");
                // A Structure kind anywhere in the list rejects the link, even when Location or
                // DungeonEntrance is listed too.
                if (o.Quest != null && o.Kinds != null && o.Kinds.Contains(SiteKind.Structure))
                    err(op + ".quest", "Place quests need a location (Location/DungeonEntrance); Structure places can only be recorded.");
                // NaN is tested on its own because every comparison with NaN is false, so NaN
                // would otherwise pass the range test.
                if (o.CooldownDays.HasValue && (float.IsNaN(o.CooldownDays.Value) || o.CooldownDays.Value < 0f || o.CooldownDays.Value > 1000f))
                    err(op + ".cooldownDays", "Must be in [0, 1000].");
            }
        }

        /// <summary>
        /// Cross-checks a pack's prefab references against the live game.
        /// Skips silently if the catalog is not ready yet. Returns per-quest problems.
        /// </summary>
        public static Dictionary<string, List<string>> ValidateReferences(IEnumerable<QuestTemplate> templates, IGameCatalog catalog)
        {
            // Returns an empty map when there is no catalog or it is not ready, so an empty result
            // can mean "not checked" as well as "no problems".
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (catalog == null || !catalog.IsReady) return result;
            // Expects templates that passed ValidateStructure: stages, objectives and the rewards
            // list are used without null checks.
            foreach (var t in templates)
            {
                var problems = new List<string>();
                foreach (var stage in t.Stages)
                    foreach (var o in stage.Objectives)
                    {
                        var where = $"{stage.Id}.{o.Id}";
                        // Only the listed types are looked up in the catalog; other objective
                        // types, such as Explore, Survive and the site objectives, are not.
                        switch (o.Type)
                        {
                            case ObjectiveType.Kill:
                                // The two Kill tokens name no prefab, so they skip the creature
                                // lookup.
                                if (o.Target != KillAnyAtSite && o.Target != KillTheKiller && !catalog.IsCreature(o.Target))
                                    problems.Add($"{where}: creature prefab '{o.Target}' not found");
                                break;
                            case ObjectiveType.Gather:
                            case ObjectiveType.Craft:
                                if (!catalog.IsItem(o.Target)) problems.Add($"{where}: item prefab '{o.Target}' not found");
                                break;
                            case ObjectiveType.Build:
                                if (!catalog.IsPiece(o.Target)) problems.Add($"{where}: piece prefab '{o.Target}' not found");
                                break;
                            case ObjectiveType.BossMilestone:
                                if (!catalog.IsBossKey(o.Target)) problems.Add($"{where}: no boss sets global key '{o.Target}'");
                                break;
                            // Loot's "Any" is compared ignoring case here; any other target must
                            // be a known item.
                            case ObjectiveType.Loot:
                                if (!string.Equals(o.Target, LootAny, StringComparison.OrdinalIgnoreCase) && !catalog.IsItem(o.Target))
                                    problems.Add($"{where}: item prefab '{o.Target}' not found");
                                break;
                        }
                    }
                // Fixed rewards and pool entries are checked together, and a null pool counts as
                // empty. Only Item rewards have a prefab to look up.
                foreach (var r in t.Rewards.Concat(t.RewardPool ?? new List<RewardDefinition>()))
                    if (r.Type == RewardType.Item && !catalog.IsItem(r.Prefab))
                        problems.Add($"reward {r.Id}: item prefab '{r.Prefab}' not found");
                // Only quests with at least one problem get an entry in the result.
                if (problems.Count > 0) result[t.Id] = problems;
            }
            return result;
        }

        /// <summary>
        /// Pack-level unlock graph checks (requires ValidateStructure of all templates
        /// first): missing references and cycles. Returns problems per quest.
        /// </summary>
        public static Dictionary<string, List<string>> ValidateUnlockGraph(IReadOnlyDictionary<string, QuestTemplate> templates)
        {
            // Maps quest id to its list of problem strings; err creates the list the first time an
            // id is reported.
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            void err(string id, string reason)
            {
                if (!result.TryGetValue(id, out var l)) result[id] = l = new List<string>();
                l.Add(reason);
            }

            // Each missing dependency is reported on the quest that names it.
            foreach (var t in templates.Values)
                foreach (var dep in t.Eligibility.RequiresCompleted)
                    if (!templates.ContainsKey(dep)) err(t.Id, $"requiresCompleted '{dep}' does not exist");

            // Cycle detection: DFS with a path.
            var state = new Dictionary<string, int>(StringComparer.Ordinal); // 0 new, 1 visiting, 2 done
            // Each id not yet visited starts a new walk with an empty path, so every disconnected
            // part of the graph gets checked.
            foreach (var id in templates.Keys)
                if (!state.ContainsKey(id)) Dfs(id, new Stack<string>());

            // Marks the node as visiting (1) while its dependencies are explored, and as done (2)
            // afterwards. Depth-first recursion, so the call depth equals the longest
            // requiresCompleted chain.
            void Dfs(string id, Stack<string> path)
            {
                state[id] = 1;
                path.Push(id);
                foreach (var dep in templates[id].Eligibility.RequiresCompleted)
                {
                    // Missing dependencies were already reported above, so they are skipped here.
                    if (!templates.ContainsKey(dep)) continue;
                    // A dependency that is still visiting lies on the current path, which means a
                    // cycle. When TryGetValue finds no entry, s is 0, so the else branch below
                    // walks an unvisited dependency; a done node (2) is left alone.
                    if (state.TryGetValue(dep, out var s) && s == 1)
                    {
                        // Cycle from dep ... id: members are the path from dep to id.
                        var cycle = path.Reverse().SkipWhile(x => x != dep).ToList();
                        foreach (var member in cycle)
                            err(member, "unlock cycle: " + string.Join(" -> ", cycle) + " -> " + dep);
                    }
                    else if (s == 0) Dfs(dep, path);
                }
                // Popping before marking the node done keeps the path equal to the chain of nodes
                // still being visited.
                path.Pop();
                state[id] = 2;
            }
            return result;
        }

        /// <summary>
        /// A null eligibility is reported and ends the check; the biome list here does not accept
        /// "Any".
        /// </summary>
        private static void ValidateEligibility(Eligibility e, string path, HashSet<string> biomes, Action<string, string> err)
        {
            if (e == null)
            {
                err(path, "eligibility cannot be null (omit it instead).");
                return;
            }
            if (e.MinProgressionTier < 0)
                err(path + ".minProgressionTier", "Must be >= 0.");
            // maxProgressionTier is optional; when it is given it must be at least the minimum.
            if (e.MaxProgressionTier.HasValue && e.MaxProgressionTier.Value < e.MinProgressionTier)
                err(path + ".maxProgressionTier", "Must be >= minProgressionTier.");
            CheckBiomes(e.Biomes, path + ".biomes", biomes, false, err);
            // requiresCompleted entries get a format check only; whether they exist is checked
            // later by ValidateUnlockGraph.
            CheckIdList(e.RequiresCompleted, path + ".requiresCompleted", err);
            CheckStringList(e.RequiredGlobalKeys, path + ".requiredGlobalKeys", err);
            CheckStringList(e.ForbiddenGlobalKeys, path + ".forbiddenGlobalKeys", err);
            CheckStringList(e.PrerequisitesWaivedBy, path + ".prerequisitesWaivedBy", err);
            // The overlap test ignores case, so "KeyA" required and "keya" forbidden counts as a
            // conflict.
            if (e.RequiredGlobalKeys != null && e.ForbiddenGlobalKeys != null &&
                e.RequiredGlobalKeys.Intersect(e.ForbiddenGlobalKeys, StringComparer.OrdinalIgnoreCase).Any())
                err(path, "A global key is both required and forbidden.");
            // The memory list is checked last, because a null list returns early.
            if (e.Memory == null)
            {
                err(path + ".memory", "memory cannot be null (omit it instead).");
                return;
            }
            for (var i = 0; i < e.Memory.Count; i++)
            {
                var mc = e.Memory[i];
                var mp = $"{path}.memory[{i}]";
                if (mc == null)
                {
                    err(mp, "condition cannot be null.");
                    continue;
                }
                // A null key gives -1 and fails below without reaching Length. A colon at index 0
                // or at the end means an empty namespace or target. For example "kill:Troll" has
                // its colon at 4, which gives the namespace "kill".
                var colon = mc.Key?.IndexOf(':') ?? -1;
                if (colon <= 0 || colon == mc.Key.Length - 1)
                    err(mp + ".key", "Use 'namespace:target', e.g. 'kill:Troll' or 'clear:site.dungeon.troll_cave'.");
                else if (!MemoryKeys.Namespaces.Contains(mc.Key.Substring(0, colon)))
                    err(mp + ".key", $"Unknown namespace; use one of: {string.Join(", ", MemoryKeys.Namespaces)}.");
                // At least one bound is needed, and both must be non-negative. When both are given
                // they must be ordered, so min 3 with max 1 fails.
                if (!mc.Min.HasValue && !mc.Max.HasValue)
                    err(mp, "Give min, max or both.");
                if ((mc.Min.HasValue && mc.Min.Value < 0) || (mc.Max.HasValue && mc.Max.Value < 0))
                    err(mp, "min/max must be >= 0.");
                if (mc.Min.HasValue && mc.Max.HasValue && mc.Max.Value < mc.Min.Value)
                    err(mp, "max must be >= min.");
            }
        }

        /// <summary>
        /// Template texts may carry a few named args filled with player memory,
        /// written {name}. The template declares what each name is filled with:
        /// a memory key, or an '@' source.
        /// </summary>
        private static void ValidateTextArgs(QuestTemplate quest, string path, Action<string, string> err)
        {
            // A null map is reported and ends the check; an empty one passes.
            if (quest.TextArgs == null)
            {
                err(path, "textArgs cannot be null (omit it instead).");
                return;
            }
            // Too many entries is one error, but every entry is still checked.
            if (quest.TextArgs.Count > 8)
                err(path, "At most 8 text arguments.");
            foreach (var kv in quest.TextArgs)
            {
                // The name must be letters, digits or '_'; char.IsLetterOrDigit also accepts
                // non-ASCII letters. The triple braces in the message produce a literal "{name}".
                if (string.IsNullOrEmpty(kv.Key) || !kv.Key.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                    err(path, $"'{kv.Key}': use letters, digits or '_' (it is written {{{kv.Key}}} in the text).");
                // A null value becomes empty, which then fails the memory-key check because no
                // colon is found.
                var src = kv.Value ?? string.Empty;
                // An '@' value must appear in QuestTemplate.TextArgSources. Any other value must
                // be a namespace:target memory key, checked the same way as eligibility memory
                // keys.
                if (src.StartsWith("@", StringComparison.Ordinal))
                {
                    if (!QuestTemplate.TextArgSources.Contains(src))
                        err($"{path}.{kv.Key}", $"Unknown source; use a memory key or one of: {string.Join(", ", QuestTemplate.TextArgSources)}.");
                }
                else
                {
                    var colon = src.IndexOf(':');
                    if (colon <= 0 || colon == src.Length - 1 || !MemoryKeys.Namespaces.Contains(src.Substring(0, colon)))
                        err($"{path}.{kv.Key}", "Use a memory key ('kill:Troll', 'clear:site.cave.troll', ...) or an '@' source.");
                }
            }
        }

        /// <summary>
        /// Range errors go through err; the one case where a value is only ignored goes through
        /// warn.
        /// </summary>
        private static void ValidateGeneration(QuestTemplate quest, string path, Action<string, string> err, Action<string, string> warn)
        {
            var g = quest.Generation;
            if (g == null)
            {
                err(path, "generation cannot be null (omit it instead).");
                return;
            }
            // Weight must be above 0 and at most 100, and cooldown must lie in [0, 1000]; NaN
            // fails both.
            if (float.IsNaN(g.Weight) || g.Weight <= 0f || g.Weight > 100f)
                err(path + ".weight", "Must be in (0, 100].");
            if (float.IsNaN(g.CooldownDays) || g.CooldownDays < 0f || g.CooldownDays > 1000f)
                err(path + ".cooldownDays", "Must be in [0, 1000].");
            // An out-of-range expiry on a Main quest gets both the range error and the warning.
            if (g.ExpiresAfterDays.HasValue)
            {
                if (float.IsNaN(g.ExpiresAfterDays.Value) || g.ExpiresAfterDays.Value <= 0f || g.ExpiresAfterDays.Value > 1000f)
                    err(path + ".expiresAfterDays", "Must be in (0, 1000].");
                // Main quests never expire, so the value is ignored: a warning, not an error.
                if (quest.Category == QuestCategory.Main)
                    warn(path + ".expiresAfterDays", "Main quests never expire; value ignored.");
            }
            // Main quests may not repeat, whatever else is set in generation.
            if (quest.Category == QuestCategory.Main && g.Repeatable)
                err(path + ".repeatable", "Main quests cannot be repeatable.");
        }

        /// <summary>
        /// Stage-level problems are reported under the quest path, and the chain of next links is
        /// walked at the end.
        /// </summary>
        private static void ValidateStages(QuestTemplate quest, string qp, HashSet<string> biomes, Action<string, string> err)
        {
            if (quest.Stages == null || quest.Stages.Count == 0)
            {
                err(qp + ".stages", "At least one stage is required.");
                return;
            }
            if (quest.Stages.Count > MaxStagesPerQuest)
                err(qp + ".stages", $"More than {MaxStagesPerQuest} stages.");
            var stageIds = new HashSet<string>(StringComparer.Ordinal);
            // Index of the first stage that holds a ReachSite objective, or -1 when there is none.
            // With stages [gather, reach, loot] it is 1. A Loot objective at index 2 passes, but
            // at index 0 or 1 it fails unless the quest is siteOnly.
            var firstReachSite = quest.Stages.FindIndex(st => st != null && (st.Objectives?.Any(x => x != null && x.Type == ObjectiveType.ReachSite) ?? false));
            for (var si = 0; si < quest.Stages.Count; si++)
            {
                var st = quest.Stages[si];
                var sp = $"{qp}.stages[{si}]";
                if (st == null)
                {
                    err(sp, "Null stage.");
                    continue;
                }
                // Stage ids must be unique within the quest; a malformed id is left out of
                // stageIds, so a next link pointing to it is reported as unknown.
                if (string.IsNullOrEmpty(st.Id) || !IdPattern.IsMatch(st.Id))
                    err(sp + ".id", "Invalid stage id.");
                else if (!stageIds.Add(st.Id))
                    err(sp + ".id", $"Duplicate stage id '{st.Id}'.");
                if (st.Objectives == null || st.Objectives.Count == 0)
                    err(sp + ".objectives", "At least one objective is required.");
                else
                {
                    if (st.Objectives.Count > MaxObjectivesPerStage)
                        err(sp + ".objectives", $"More than {MaxObjectivesPerStage} objectives.");
                    // Objective ids only need to be unique within their own stage.
                    var objIds = new HashSet<string>(StringComparer.Ordinal);
                    for (var oi = 0; oi < st.Objectives.Count; oi++)
                    {
                        var o = st.Objectives[oi];
                        var op = $"{sp}.objectives[{oi}]";
                        if (o == null)
                        {
                            err(op, "Null objective.");
                            continue;
                        }
                        if (string.IsNullOrEmpty(o.Id) || !IdPattern.IsMatch(o.Id))
                            err(op + ".id", "Invalid objective id.");
                        else if (!objIds.Add(o.Id))
                            err(op + ".id", $"Duplicate objective id '{o.Id}'.");
                        if (!Enum.IsDefined(typeof(ObjectiveType), o.Type))
                            err(op + ".type", "Unknown objective type.");
                        if (!Enum.IsDefined(typeof(ObjectiveScope), o.Scope))
                            err(op + ".scope", "Unknown scope.");
                        // Required applies to every type; Survive is further limited below.
                        if (o.Required < 1 || o.Required > MaxObjectiveRequired)
                            err(op + ".required", $"Must be in [1, {MaxObjectiveRequired}].");
                        // Every objective type needs a non-blank target, including tokens such as
                        // "Any" and "Interior".
                        if (string.IsNullOrWhiteSpace(o.Target))
                            err(op + ".target", "Target is required.");
                        CheckToken(o.DescriptionKey, op + ".descriptionKey", false, err);
                        CheckBiomes(o.Biomes, op + ".biomes", biomes, false, err);
                        // An Explore target must be a known biome. A Survive target may also be
                        // "Any", and because Survive counts nights it is capped at
                        // MaxSurviveNights.
                        if (o.Type == ObjectiveType.Explore && !string.IsNullOrEmpty(o.Target))
                            CheckBiomes(new List<string> { o.Target }, op + ".target", biomes, false, err);
                        if (o.Type == ObjectiveType.Survive && !string.IsNullOrEmpty(o.Target))
                        {
                            CheckBiomes(new List<string> { o.Target }, op + ".target", biomes, true, err);
                            if (o.Required > MaxSurviveNights)
                                err(op + ".required", $"Survive counts nights: must be in [1, {MaxSurviveNights}].");
                        }
                        // These types always refer to the current place, so they get the same
                        // place rule as atSite objectives.
                        var siteObjective = o.Type == ObjectiveType.EnterSite || o.Type == ObjectiveType.LeaveSite ||
                                            o.Type == ObjectiveType.Loot || o.Type == ObjectiveType.OpenChests;
                        // OpenChests is per site: only Target "Any" exists.
                        if (o.Type == ObjectiveType.OpenChests && o.Target != LootAny)
                            err(op + ".target", "OpenChests target must be \"Any\".");
                        if (siteObjective || o.AtSite)
                        {
                            // Without siteOnly, the objective must come after the first ReachSite
                            // stage. A ReachSite in the same stage does not count, since si must
                            // be greater than firstReachSite.
                            if (!quest.SiteOnly && (firstReachSite < 0 || si <= firstReachSite))
                                err(op, "EnterSite/LeaveSite/Loot and atSite need a place quest (\"siteOnly\": true) or an earlier ReachSite stage.");
                        }
                        // ReachSite must be the single objective of a stage that is not the first,
                        // must have required 1, and is not allowed in place quests.
                        if (o.Type == ObjectiveType.ReachSite)
                        {
                            if (quest.SiteOnly) err(op, "A place quest is already at its place; ReachSite is for contracts.");
                            if (o.Required != 1) err(op + ".required", "ReachSite: required must be 1.");
                            if (st.Objectives.Count != 1) err(op, "ReachSite must be the only objective of its stage.");
                            if (si == 0) err(op, "ReachSite cannot be the first stage: a contract reveals its place after a first task.");
                        }
                        if (o.Type == ObjectiveType.EnterSite || o.Type == ObjectiveType.LeaveSite)
                        {
                            if (!string.Equals(o.Target, SiteTargetInterior, StringComparison.Ordinal) &&
                                !string.Equals(o.Target, SiteTargetArea, StringComparison.Ordinal))
                                err(op + ".target", "EnterSite/LeaveSite target must be \"Interior\" or \"Area\".");
                        }
                        // AnyAtSite needs both flags; checking scaleToSite below then also needs
                        // atSite on the Kill.
                        if (o.Type == ObjectiveType.Kill && o.Target == KillAnyAtSite)
                        {
                            if (!o.AtSite || !o.ScaleToSite)
                                err(op + ".target", "AnyAtSite needs \"atSite\": true and \"scaleToSite\": true (the place decides what to kill).");
                        }
                        if (o.ScaleToSite && o.Type != ObjectiveType.OpenChests && !(o.Type == ObjectiveType.Kill && o.AtSite))
                            err(op + ".scaleToSite", "scaleToSite needs OpenChests, or a Kill objective with \"atSite\": true.");
                        // maxRequired is optional; when it is given it must lie between required
                        // and 100. This means a required above 100 can never have a valid
                        // maxRequired.
                        if (o.MaxRequired.HasValue && (o.MaxRequired.Value < o.Required || o.MaxRequired.Value > 100))
                            err(op + ".maxRequired", "Must be in [required, 100].");
                        // atSite is allowed only on Kill and Gather. An atSite Kill or Gather also
                        // falls under the place rule above.
                        if (o.AtSite && o.Type != ObjectiveType.Kill && o.Type != ObjectiveType.Gather)
                            err(op + ".atSite", "atSite applies to Kill and Gather (EnterSite/LeaveSite/Loot are always about the place).");
                        if (o.Type == ObjectiveType.BossMilestone && o.Scope == ObjectiveScope.Party)
                            err(op + ".scope", "BossMilestone is a world fact; use Personal or World.");
                    }
                }
            }
            // Next links are resolved against the stage ids collected above, and the path names
            // the stage by its id instead of its index.
            foreach (var s in quest.Stages.Where(x => x != null && !string.IsNullOrEmpty(x.Next)))
                if (!stageIds.Contains(s.Next)) err($"{qp}.stages[{s.Id}].next", $"Unknown stage '{s.Next}'.");

            // Cycle guard: walk the chain.
            var byId = quest.Stages.Where(x => x != null && x.Id != null).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());
            var seen = new HashSet<string>();
            // The walk starts at the first stage and stops at an empty next or at an unknown id,
            // because TryGetValue then sets current to null. Worked case: s1 -> s2 -> s1 adds s1
            // and s2, then fails to add s1 again and reports a loop. Stages not reachable from the
            // first stage are not walked.
            var current = quest.Stages[0];
            while (current != null && !string.IsNullOrEmpty(current.Next))
            {
                if (!seen.Add(current.Id))
                {
                    err(qp + ".stages", "Stage chain loops forever.");
                    break;
                }
                byId.TryGetValue(current.Next, out current);
            }
        }

        private static void ValidateRewards(QuestTemplate quest, string qp, int maxRewardAmount, HashSet<string> skills, Action<string, string> err)
        {
            // A null rewards or rewardPool list ends the check, so a null pool also skips the
            // per-entry checks of the fixed rewards.
            if (quest.Rewards == null) { err(qp + ".rewards", "rewards cannot be null (omit it instead)."); return; }
            if (quest.Rewards.Count > MaxRewardsPerQuest)
                err(qp + ".rewards", $"More than {MaxRewardsPerQuest} rewards.");
            if (quest.RewardPool == null) { err(qp + ".rewardPool", "rewardPool cannot be null (omit it instead)."); return; }
            if (quest.RewardPool.Count > MaxRewardPool)
                err(qp + ".rewardPool", $"More than {MaxRewardPool} pool entries.");
            // Picks may not exceed the pool size. The sum of fixed rewards and picks is capped
            // too: 6 rewards with 3 picks gives 9, which is more than 8 and is an error.
            if (quest.RewardPicks < 0 || quest.RewardPicks > quest.RewardPool.Count)
                err(qp + ".rewardPicks", $"Must be in [0, {quest.RewardPool.Count}] (rewardPool size).");
            if (quest.Rewards.Count + quest.RewardPicks > MaxRewardsPerQuest)
                err(qp + ".rewardPicks", $"rewards + rewardPicks exceed {MaxRewardsPerQuest}.");
            // Reward ids must be unique across fixed rewards and pool entries together; each path
            // names its list and index.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var entries = quest.Rewards.Select((x, i) => (Reward: x, Path: $"{qp}.rewards[{i}]"))
                .Concat(quest.RewardPool.Select((x, i) => (Reward: x, Path: $"{qp}.rewardPool[{i}]")))
                .ToList();
            foreach (var (r, path) in entries)
            {
                if (r == null) { err(path, "Null reward."); continue; }
                if (string.IsNullOrEmpty(r.Id) || !IdPattern.IsMatch(r.Id))
                    err(path + ".id", "Invalid reward id.");
                else if (!ids.Add(r.Id))
                    err(path + ".id", $"Duplicate reward id '{r.Id}'.");
                // An unknown type skips the type-specific checks; types other than Item and Skill
                // get only the id check.
                if (!Enum.IsDefined(typeof(RewardType), r.Type))
                {
                    err(path + ".type", "Reward type not allowlisted.");
                    continue;
                }
                // Item rewards need a prefab, an amount in [1, maxRewardAmount] and a quality in
                // [1, 4], and may not name a skill.
                if (r.Type == RewardType.Item)
                {
                    if (string.IsNullOrWhiteSpace(r.Prefab))
                        err(path + ".prefab", "Item rewards need a prefab.");
                    if (r.Amount < 1 || r.Amount > maxRewardAmount)
                        err(path + ".amount", $"Must be in [1, {maxRewardAmount}] (MaxRewardAmount).");
                    if (r.Quality < 1 || r.Quality > 4)
                        err(path + ".quality", "Must be in [1, 4].");
                    if (!string.IsNullOrEmpty(r.Skill)) err(path + ".skill", "Only Skill rewards take 'skill'.");
                }
                else if (r.Type == RewardType.Skill)
                {
                    if (!string.IsNullOrEmpty(r.Prefab))
                        err(path + ".prefab", "Skill rewards do not take a prefab.");
                    if (float.IsNaN(r.Levels) || r.Levels <= 0f || r.Levels > MaxDeclaredSkillLevels)
                        err(path + ".levels", $"Must be in (0, {MaxDeclaredSkillLevels}].");
                    // An adaptive token skips the known-skill check but needs a fallbackSkill. A
                    // fallbackSkill that is given is checked against the known skills even when
                    // the skill is not adaptive.
                    var adaptive = IsAdaptiveSkill(r.Skill);
                    if (string.IsNullOrWhiteSpace(r.Skill))
                        err(path + ".skill", "Skill rewards need 'skill' (a skill name, BestCombat, KillingWeapon or SecondBestCombat).");
                    else if (!adaptive) CheckSkill(r.Skill, path + ".skill", skills, err);
                    if (adaptive && string.IsNullOrWhiteSpace(r.FallbackSkill))
                        err(path + ".fallbackSkill", $"{r.Skill} needs a fallbackSkill (used when adaptive rewards are off).");
                    else if (!string.IsNullOrWhiteSpace(r.FallbackSkill))
                        CheckSkill(r.FallbackSkill, path + ".fallbackSkill", skills, err);
                }
            }
        }

        /// <summary>Checks a skill name against the known skills, if any were given.</summary>
        private static void CheckSkill(string skill, string path, HashSet<string> skills, Action<string, string> err)
        {
            // Returns at once when ValidateStructure got no skill list; otherwise the set matches
            // ignoring case.
            if (skills == null) return; // no skill list given
            if (!skills.Contains(skill))
                err(path, $"Unknown skill '{skill}'. Known: {string.Join(", ", skills)}.");
        }

        /// <summary>
        /// An empty token passes when optional and is an error when required; a non-empty token
        /// must match TokenPattern.
        /// </summary>
        private static void CheckToken(string token, string path, bool required, Action<string, string> err)
        {
            if (string.IsNullOrEmpty(token))
            {
                if (required) err(path, "Localization token is required.");
                return;
            }
            if (!TokenPattern.IsMatch(token)) err(path, "Localization token must look like $some_token.");
        }

        /// <summary>
        /// An empty list passes. Each unknown or empty entry gets its own error, and the message
        /// lists every known biome.
        /// </summary>
        private static void CheckBiomes(List<string> list, string path, HashSet<string> biomes, bool allowAny, Action<string, string> err)
        {
            if (list == null) { err(path, "Cannot be null (omit it instead)."); return; }
            foreach (var b in list)
            {
                if (allowAny && string.Equals(b, AnyBiome, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(b) || !biomes.Contains(b))
                    err(path, $"Unknown biome '{b}'. Known: {string.Join(", ", biomes)}.");
            }
        }

        /// <summary>
        /// Checks the id format only; whether the ids exist is checked by ValidateUnlockGraph.
        /// </summary>
        private static void CheckIdList(List<string> list, string path, Action<string, string> err)
        {
            if (list == null) { err(path, "Cannot be null (omit it instead)."); return; }
            foreach (var s in list)
                if (string.IsNullOrEmpty(s) || !IdPattern.IsMatch(s))
                    err(path, $"Invalid quest id '{s}'.");
        }

        /// <summary>
        /// Reports a null list, and at most one error per list however many entries are blank.
        /// </summary>
        private static void CheckStringList(List<string> list, string path, Action<string, string> err)
        {
            if (list == null) { err(path, "Cannot be null (omit it instead)."); return; }
            if (list.Any(string.IsNullOrWhiteSpace)) err(path, "Empty entry.");
        }
    }
}
