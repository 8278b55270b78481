using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.GameAdapter
{
    /// <summary>
    /// Gives a revealed reward once, on the recipient's client only. Replicating item mutations
    /// through another player's ZDO is not safe, so the server hands the grant down and each client
    /// applies it to its own character. The ledger keeps RPC retries and restarts from giving twice.
    /// </summary>
    internal static class RewardApplier
    {
        /// <summary>
        /// Applied ledger keys are kept here as one '|'-joined string, so a key containing '|'
        /// would read back as two entries.
        /// </summary>
        private const string AppliedKey = "wotw.ledger";
        private const string BossWeaponKey = "wotw.bossweapon";
        /// <summary>
        /// Only the newest 200 keys are kept; a grant whose key has been trimmed away is applied
        /// again if it arrives again.
        /// </summary>
        private const int MaxRemembered = 200;
        /// <summary>
        /// A skill at or above this level counts as maxed, both for the grant itself and for
        /// choosing a redirect target.
        /// </summary>
        private const float MaxSkillLevel = 100f;

        /// <summary>
        /// Remembers that the boss in front of this client was killed, and with what — for
        /// <see cref="KillingWeaponOrBest"/>.
        /// Only boss kills count: a bear does not make the axe chosen at a boss the trophy.
        /// </summary>
        public static void RecordBossKill(string enemyToken, IEnumerable<BossInfo> bosses)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null || string.IsNullOrEmpty(enemyToken))
            {
                return;
            }

            // Checked against the live boss list: a name token alone is no proof of a boss.
            bool isABoss = bosses.Any(b => string.Equals(b.NameToken, enemyToken, StringComparison.Ordinal));
            if (!isABoss)
            {
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // No weapon, or one without shared data, counts as Unarmed and then goes through the
            // combat-skill check like any other skill.
            Skills.SkillType used = weapon?.m_shared != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed;

            // A kill with a non-combat tool is not a weapon worth rewarding.
            if (!ValheimGameCatalog.CombatSkills.Contains(used))
            {
                Log.Info($"Boss {enemyToken} killed holding a non-combat tool ({used}); not recorded.");
                return;
            }

            // Stored as "skill|token|seconds" with the invariant culture, which
            // RecentKillingWeapon parses back. Each boss kill overwrites the last, so only the
            // latest one is remembered.
            player.m_customData[BossWeaponKey] = $"{used}|{enemyToken}|{WorldReader.WorldTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            Log.Info($"Boss {enemyToken} killed with {used}; remembered for the boss reward.");
        }

        /// <summary>The weapon <see cref="RecordBossKill"/> remembered, while it is still news.</summary>
        private static Skills.SkillType RecentKillingWeapon(Player player)
        {
            if (player.m_customData == null || !player.m_customData.TryGetValue(BossWeaponKey, out var recorded))
            {
                return Skills.SkillType.None;
            }

            string[] parts = recorded.Split('|');
            // A record without exactly three parts, for example one whose token contains '|',
            // reads as no weapon.
            if (parts.Length != 3 || !Enum.TryParse(parts[0], out Skills.SkillType weapon))
            {
                return Skills.SkillType.None;
            }

            double killedAt;
            if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out killedAt))
            {
                return Skills.SkillType.None;
            }

            // The config's minutes, in seconds. A kill long enough ago is no longer "the weapon".
            double memory = (WhisperPlugin.Instance?.Settings.KillingWeaponMemoryMinutes.Value ?? 10) * 60.0;
            double age = WorldReader.WorldTimeSeconds() - killedAt;
            // Example: killed at 1000 s with 600 s of memory gives the weapon at 1500 s and None
            // at 1700 s. A negative age, where world time is earlier than the record, also gives
            // None.
            return age >= 0 && age <= memory ? weapon : Skills.SkillType.None;
        }

        /// <returns>true if the grant was applied or had already been applied.</returns>
        public static bool Apply(RewardGrantMessage grant)
        {
            Player player = Player.m_localPlayer;
            // This is the only path that returns false: no local player, or no key to record the
            // grant under.
            if (player == null || string.IsNullOrEmpty(grant.LedgerKey))
            {
                return false;
            }

            List<string> applied = ReadApplied(player);
            // A grant already in the ledger does nothing and still reports success, so a repeated
            // grant is harmless.
            if (applied.Contains(grant.LedgerKey))
            {
                return true;
            }

            if (grant.Type == RewardType.Skill)
            {
                ApplySkill(player, grant);
                // Recorded even when ApplySkill skipped the grant (unknown skill, or maxed with
                // nothing to redirect to), so it is not attempted again.
                Remember(player, applied, grant.LedgerKey);
                return true;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(grant.Prefab) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Log.Warning($"Reward {grant.LedgerKey}: item '{grant.Prefab}' does not exist; reward skipped.");
                Remember(player, applied, grant.LedgerKey); // do not retry a reward that can never succeed
                return true;
            }

            // A zero or negative amount still gives one item. Quality is kept within 1..4.
            int remaining = Mathf.Clamp(grant.Amount, 1, 9999);
            int quality = Mathf.Clamp(grant.Quality, 1, 4);

            // Full stacks first, one stack at a time; what the bag cannot take is dropped at the
            // player's feet.
            int maxStack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            Inventory inventory = player.GetInventory();
            int droppedTotal = 0;
            while (remaining > 0)
            {
                int thisStack = Math.Min(remaining, maxStack);
                bool hadRoom = inventory.CanAddItem(prefab, thisStack);
                ItemDrop.ItemData added = hadRoom ? inventory.AddItem(grant.Prefab, thisStack, quality, 0, 0L, string.Empty, false, true) : null;
                if (hadRoom && added != null)
                {
                    remaining -= thisStack;
                    continue;
                }

                DropAtFeet(player, drop, thisStack, quality);
                droppedTotal += thisStack;
                // Both paths use up the stack, so the loop runs once per stack whether the stack
                // fits or not.
                remaining -= thisStack;
            }

            // Written only after every stack has been placed in the bag or dropped.
            Remember(player, applied, grant.LedgerKey);
            WhisperOfTheWorld.Presentation.Ui.ShowMessage($"$wow_msg_reward {drop.m_itemData.m_shared.m_name} x{grant.Amount}");
            if (droppedTotal > 0)
            {
                WhisperOfTheWorld.Presentation.Ui.ShowMessage("$wow_msg_reward_dropped");
            }

            Log.Info($"Reward applied: {grant.Prefab} x{grant.Amount} ({grant.LedgerKey}){(droppedTotal > 0 ? $", {droppedTotal} dropped (inventory full)" : string.Empty)}.");
            return true;
        }

        private static void ApplySkill(Player player, RewardGrantMessage grant)
        {
            Skills.SkillType type = ResolveSkill(player, grant.Skill, grant.FallbackSkill, grant.ExcludeSkill);
            if (type == Skills.SkillType.None)
            {
                Log.Warning($"Reward {grant.LedgerKey}: unknown skill '{grant.Skill}'; skipped.");
                return;
            }

            Skills skills = player.GetSkills();
            if (skills.GetSkillLevel(type) >= MaxSkillLevel)
            {
                // A maxed skill cannot take the reward; it goes to the best combat skill that still can.
                Skills.SkillType redirect = WhisperPlugin.Instance == null || WhisperPlugin.Instance.Settings.RedirectMaxedSkillRewards.Value
                    ? BestCombatBelowMax(player, Skills.SkillType.None)
                    : Skills.SkillType.None;
                if (redirect == Skills.SkillType.None)
                {
                    WhisperOfTheWorld.Presentation.Ui.ShowMessage($"$skill_{type.ToString().ToLowerInvariant()} $wow_msg_skill_maxed");
                    Log.Info($"Skill reward {grant.LedgerKey}: {type} is already at {MaxSkillLevel}; nothing to redirect to, skipped.");
                    return;
                }

                Log.Info($"Skill reward {grant.LedgerKey}: {type} is maxed; redirected to {redirect}.");
                type = redirect;
            }

            float before = skills.GetSkillLevel(type);
            player.RaiseSkill(type, 0f);

            // RaiseSkill fills an accumulator; each call is paced so that it levels at most once,
            // while the paced total equals Levels.
            Skills.Skill def = skills.GetSkillList().FirstOrDefault(s => s.m_info != null && s.m_info.m_skill == type);
            // The increase step is used as a divisor below, so a zero or negative step is rejected
            // here.
            if (def == null || def.m_info.m_increseStep <= 0f)
            {
                Log.Warning($"Reward {grant.LedgerKey}: skill {type} has no data; skipped.");
                return;
            }

            // At most 10 levels per grant. Steps are of at most one level, so 10 passes suffice
            // and the safety limit of 20 is never the binding one.
            float remaining = Mathf.Clamp(grant.Levels, 0f, 10f);
            int safety = 0;
            while (remaining > 0.0001f && def.m_level < MaxSkillLevel && safety++ < 20)
            {
                float step = Mathf.Min(1f, remaining);
                // A partial step adds that fraction of the next level's full requirement,
                // regardless of what is already accumulated. At level 4 the requirement is about
                // 6.09, so half a level adds about 3.05.
                float need = Mathf.Max(0f, NextLevelRequirement(def.m_level) * step);
                if (step >= 1f)
                {
                    // A whole level: top the accumulator up to exactly what the next level needs.
                    need = Mathf.Max(0f, NextLevelRequirement(def.m_level) - def.m_accumulator);
                }
                player.RaiseSkill(type, need / def.m_info.m_increseStep);
                remaining -= step;
            }
            float after = skills.GetSkillLevel(type);

            WhisperOfTheWorld.Presentation.Ui.ShowMessage($"$wow_msg_reward $skill_{type.ToString().ToLowerInvariant()} +{grant.Levels:0.#} $wow_levels");
            Log.Info($"Skill reward applied: {type} +{grant.Levels} level(s) ({before:0.##} -> {after:0.##}) ({grant.LedgerKey}).");
        }

        /// <summary>
        /// The accumulator a skill needs to reach its next level: `Pow(floor(level + 1), 1.5) * 0.5 + 0.5`.
        /// </summary>
        private static float NextLevelRequirement(float level)
        {
            // Example: level 0 needs 1.0; level 9.4 needs floor(10.4)=10, so 10^1.5*0.5+0.5, about
            // 16.31.
            return Mathf.Pow(Mathf.Floor(level + 1f), 1.5f) * 0.5f + 0.5f;
        }

        private static Skills.SkillType ResolveSkill(Player player, string skill, string fallback, string exclude = null)
        {
            Skills.SkillType resolved = Skills.SkillType.None;
            // The special names are matched case-insensitively. Only these names use the fallback.
            if (Is(skill, "BestCombat"))
            {
                resolved = BestCombatBelowMax(player, Skills.SkillType.None);
            }
            else if (Is(skill, "KillingWeapon"))
            {
                resolved = KillingWeaponOrBest(player);
            }
            else if (Is(skill, "SecondBestCombat"))
            {
                // An explicit exclude wins over the killing or best weapon. If nothing else is
                // below the cap, the excluded skill itself is used.
                Skills.SkillType first = string.IsNullOrEmpty(exclude) ? KillingWeaponOrBest(player) : Parse(exclude);
                resolved = BestCombatBelowMax(player, first);
                if (resolved == Skills.SkillType.None)
                {
                    resolved = first;
                }
            }
            else
            {
                // A plain skill name is returned as parsed: None if it is unknown, with the
                // fallback left unused.
                return Parse(skill);
            }

            return resolved == Skills.SkillType.None ? Parse(fallback) : resolved;
        }

        /// <summary>The weapon the player just killed the boss with, else the best weapon they own.</summary>
        private static Skills.SkillType KillingWeaponOrBest(Player player)
        {
            Skills.SkillType killing = RecentKillingWeapon(player);
            return killing != Skills.SkillType.None ? killing : BestCombatBelowMax(player, Skills.SkillType.None);
        }

        private static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        private static Skills.SkillType Parse(string skill)
        {
            // Case-insensitive. "All" is rejected because it is not a single skill, and a null or
            // unknown name gives None.
            return Enum.TryParse(skill, true, out Skills.SkillType type) && type != Skills.SkillType.All
                ? type
                : Skills.SkillType.None;
        }

        /// <summary>Highest combat skill below the cap, never the given one. None if everything is maxed.</summary>
        private static Skills.SkillType BestCombatBelowMax(Player player, Skills.SkillType exclude)
        {
            Skills skills = player.GetSkills();
            Skills.SkillType best = Skills.SkillType.None;
            float bestLevel = 0f;
            foreach (Skills.SkillType type in ValheimGameCatalog.CombatSkills)
            {
                if (type == exclude)
                {
                    continue;
                }

                float level = skills.GetSkillLevel(type);
                // Because bestLevel starts at 0, a skill at level 0 is never chosen. On a tie the
                // earlier skill in catalog order is kept.
                if (level >= MaxSkillLevel || level <= bestLevel)
                {
                    continue;
                }

                best = type;
                bestLevel = level;
            }

            return best;
        }

        private static void DropAtFeet(Player player, ItemDrop template, int amount, int quality)
        {
            // A clone of the prefab's item data keeps its shared data; a fresh ItemData would not have it.
            ItemDrop.ItemData itemData = template.m_itemData.Clone();
            itemData.m_dropPrefab = template.gameObject;
            itemData.m_stack = amount;
            itemData.m_quality = quality;
            // Dropped items start at their prefab's full durability.
            itemData.m_durability = itemData.m_shared.m_maxDurability;
            itemData.m_pickedUp = true;
            Transform origin = player.transform;
            // Placed 0.8 forward and 1 up from the player's position, facing the player's way.
            ItemDrop.DropItem(itemData, amount, origin.position + origin.forward * 0.8f + Vector3.up, origin.rotation);
        }

        private static List<string> ReadApplied(Player player)
        {
            // An empty ledger or missing custom data gives an empty list. Empty entries are
            // dropped.
            return player.m_customData != null && player.m_customData.TryGetValue(AppliedKey, out string raw) && !string.IsNullOrEmpty(raw)
                ? raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                : new List<string>();
        }

        private static void Remember(Player player, List<string> applied, string key)
        {
            // Without custom data nothing is persisted, yet Apply still reports success.
            if (player.m_customData == null)
            {
                return;
            }

            applied.Add(key);
            if (applied.Count > MaxRemembered)
            {
                // Trims the oldest entries; for example, 201 entries keep the last 200.
                applied = applied.Skip(applied.Count - MaxRemembered).ToList();
            }

            player.m_customData[AppliedKey] = string.Join("|", applied);
        }
    }
}
