using HarmonyLib;
using System;
using System.Globalization;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Network;

namespace WhisperOfTheWorld.GameAdapter
{
    /// <summary>
    /// Game events -> claim events.
    ///
    /// The prefix captures what is about to be destroyed, where only an in-flight
    /// value names it; the postfix acts only when the result confirms the event.
    /// The claim goes to the host, which is the only place a world is changed.
    /// Kept out of LocalObjectiveTracker: that class is compiled into the dedicated
    /// server, where these game types do not exist.
    /// </summary>
    static class ObjectiveHooks
    {
        // Plugin hands over the seams. Report is the send point; KillRegistered
        // reports every kill made without cheats.
        internal static Action<ClaimKind, string, int, bool> Report;
        /// <summary>
        /// Raised only for kills made without cheats; the Kill claim itself goes out either way.
        /// </summary>
        internal static Action<string> KillRegistered;
        /// <summary>
        /// Filled by DeathPrefix and handed to DeathPostfix through Harmony's __state, since the
        /// character is gone by the time the postfix runs.
        /// </summary>
        internal sealed class BossDeathState
        {
            public string Token;
            public UnityEngine.Vector3 Position;
            /// <summary>
            /// Stays 0, with a default skill, when the creature is not a boss or the last hit was
            /// not from a player.
            /// </summary>
            public long KillerPlayerId;
            public Skills.SkillType KillerSkill;

            /// <summary>False for every ordinary creature; only a boss raises
            /// <see cref="BossDied"/>.</summary>
            public bool IsBoss;

            /// <summary>The dying creature itself, for creature-report participation.
            /// Captured in the prefix.</summary>
            public string CreatureId;
        }
        /// <summary>
        /// BossDied fires only for bosses; CreatureDied fires for every captured death, bosses
        /// included.
        /// </summary>
        internal static Action<BossDeathState> BossDied;
        internal static Action<BossDeathState> CreatureDied;
        internal static Action<Container> ChestOpened;
        /// <summary>
        /// Set to null for the rest of the session after its first exception.
        /// </summary>
        internal static Func<Character, bool> IsMarked;

        /// <summary>
        /// Boss participation zones need the place of death and the killing blow. That
        /// means a hook on Character.OnDeath, which destroys the character
        /// and child objects a plain postfix could not read after the fact.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                // Patched directly rather than through PatchSafely because it needs a prefix as
                // well as a postfix.
                var death = AccessTools.Method(typeof(Character), "OnDeath");
                harmony.Patch(death,
                    prefix: new HarmonyMethod(typeof(ObjectiveHooks), nameof(DeathPrefix)),
                    postfix: new HarmonyMethod(typeof(ObjectiveHooks), nameof(DeathPostfix)));
            }
            catch (Exception ex)
            {
                // Not fatal: every other objective still works, only boss participation
                // zones do not.
                Log.Error("Failed to hook Character.OnDeath; boss participation zones will not work", ex);
            }

            // Each target can be missing in a given game version; one that is missing must
            // not cost the others, and its objective type simply never fires.
            PatchSafely(harmony, typeof(Player), "OnDeath", nameof(PlayerDeathPostfix));
            // Harmony binds postfix parameters by name, so enemyName and cheatsUsed must match the
            // target's parameter names. The same holds for the craft and build postfixes.
            PatchSafely(harmony, typeof(Game), "RPC_RegisterKill", nameof(KillPostfix));
            PatchSafely(harmony, typeof(Character), nameof(Character.GetHoverName), nameof(HoverNamePostfix));
            PatchSafely(harmony, typeof(InventoryGui), nameof(InventoryGui.Show), nameof(ChestShownPostfix));

            try
            {
                // Prefix and postfix share PickupState through __state, so this target is also
                // patched by hand.
                var pickup = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Pickup));
                harmony.Patch(pickup,
                    prefix: new HarmonyMethod(typeof(ObjectiveHooks), nameof(WorldPickupPrefix)),
                    postfix: new HarmonyMethod(typeof(ObjectiveHooks), nameof(WorldPickupPostfix)));
            }
            catch (Exception ex)
            {
                Log.Error("Failed to hook Humanoid.Pickup; gather objectives will not progress", ex);
            }

            PatchSafely(harmony, typeof(PlayerProfile), "IncrementStatItemCraft", nameof(CraftPostfix));
            PatchSafely(harmony, typeof(PlayerProfile), "IncrementStatBuildPiecePlaced", nameof(BuildPostfix));
        }

        /// <summary>Attach a postfix to the named method; a missing target is logged and
        /// skipped so the other hooks still apply.</summary>
        static void PatchSafely(Harmony harmony, Type type, string method, string postfix)
        {
            try
            {
                var target = AccessTools.Method(type, method);
                if (target == null)
                {
                    Log.Error("Hook target " + type.Name + "." + method + " not found; " +
                        "that objective type will not progress.");
                    return;
                }

                harmony.Patch(target,
                    postfix: new HarmonyMethod(typeof(ObjectiveHooks), postfix));

                Log.Debug(() => $"Hooked {type.Name}.{method}.");
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to hook {type.Name}.{method}", ex);
            }
        }

        static void Send(ClaimKind kind, string target, float amount, bool cheated)
        {
            try
            {
                // Amounts are rounded and raised to at least 1: 0.4 sends 1 and 2.6 sends 3.
                // Math.Round rounds halves to even, so 2.5 sends 2. Exceptions from Report are
                // logged and never reach the game method.
                Report?.Invoke(kind, target, Math.Max(1, (int)Math.Round(amount)), cheated);
            }
            catch (Exception ex)
            {
                Log.Error("Objective hook (" + kind + ") failed", ex);
            }
        }

        // ----- Kills: RPC_RegisterKill(string enemyName, bool cheatsUsed) -----

        static void KillPostfix(string enemyName, bool cheatsUsed)
        {
            // The claim carries the cheat flag, and the receiver decides whether a cheated kill
            // counts.
            Send(ClaimKind.Kill, enemyName, 1, cheatsUsed);

            // Every registered kill, not only quest claims, unless cheats were used.
            if (cheatsUsed)
            {
                return;
            }

            try
            {
                KillRegistered?.Invoke(enemyName);
            }
            catch (Exception ex)
            {
                Log.Error("Kill registration hook failed", ex);
            }
        }

        // ----- Boss zones: Character.OnDeath(), capture needs the destroyed object -----

        static void DeathPrefix(Character __instance, ZNetView ___m_nview, HitData ___m_lastHit,
            out BossDeathState __state)
        {
            // A null state makes the postfix do nothing whenever this prefix returns early or
            // throws.
            __state = null;
            try
            {
                if (__instance == null || __instance.IsPlayer() || __instance.IsTamed())
                {
                    return; // a dying pet is not a boss kill for anyone
                }

                if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
                {
                    return; // only the owning instance resolves the death
                }

                // CreatureId is null when the view has no ZDO.
                __state = new BossDeathState
                {
                    Token = __instance.m_name,
                    Position = __instance.transform.position,
                    IsBoss = __instance.IsBoss(),
                    CreatureId = ___m_nview.GetZDO()?.m_uid.ToString(),
                };

                // A non-boss state still reaches CreatureDied, with no killer recorded.
                if (!__state.IsBoss)
                {
                    return; // only bosses record the killer
                }

                // Only a player landing the last hit is recorded; environment or creature kills
                // leave the killer empty.
                if (___m_lastHit != null && ___m_lastHit.GetAttacker() is Player killer)
                {
                    __state.KillerPlayerId = killer.GetPlayerID();
                    __state.KillerSkill = ___m_lastHit.m_skill;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Boss death capture failed", ex);
            }
        }

        /// <summary>
        /// Reads only the captured state, because the character may already be destroyed.
        /// </summary>
        static void DeathPostfix(BossDeathState __state)
        {
            if (__state == null)
            {
                return;
            }

            if (__state.IsBoss)
            {
                try { BossDied?.Invoke(__state); }
                catch (Exception ex) { Log.Error("Boss death report failed", ex); }
            }

            try { CreatureDied?.Invoke(__state); }
            catch (Exception ex) { Log.Error("Creature death report failed", ex); }
        }

        // ----- Chest inspection: InventoryGui.Show() while that chest is the open one -----

        static void ChestShownPostfix(Container container)
        {
            if (container == null)
            {
                return;
            }

            // One open can fire Show several times: dedupe belongs to the receiver,
            // not to this hook.
            try { ChestOpened?.Invoke(container); }
            catch (Exception ex) { Log.Error("Chest open report failed", ex); }
        }

        // ----- Death: a postfix, so the claim goes out after the character is down -----

        static void PlayerDeathPostfix(Player __instance)
        {
            // Only the local player's own death is claimed; any other player's death seen here is
            // ignored.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Send(ClaimKind.Death, DeathCause(__instance), 1, false);
            }
        }

        // ----- Revenge tag: hover name of a marked character -----

        /// <summary>
        /// Appends the revenge tag to the hover name of a character the provider marks.
        /// Any failure disables the provider: hover naming must never break because
        /// this mod asked a question.
        /// </summary>
        static void HoverNamePostfix(Character __instance, ref string __result)
        {
            try
            {
                if (IsMarked != null && IsMarked(__instance))
                {
                    // The tag is appended after a space to whatever name the game produced.
                    __result = __result + " " + Localization.instance.Localize("$wow_revenge_tag");
                }
            }
            catch (Exception ex)
            {
                // Clearing the provider stops the same failure from repeating on every hover.
                IsMarked = null;
                Log.Error("Revenge tag failed; disabled for this session", ex);
            }
        }

        // The killing blow: what finished the character is
        // recovered from the last hit at the moment of death.
        static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>
        /// Returns "Player", "Other", a hazard name, or "Creature:prefab:name:maxHealth:id". Max
        /// health prints with no decimals in invariant culture, so 599.6 gives 600.
        /// </summary>
        internal static string DeathCause(Player player)
        {
            try
            {
                var hit = LastHit(player);
                if (hit == null)
                {
                    return "Other";
                }

                var attacker = hit.GetAttacker();
                // A self-inflicted hit falls through to the hit type.
                if (attacker != null && attacker != player)
                {
                    if (attacker.IsPlayer())
                    {
                        return "Player";
                    }

                    string prefab = Utils.GetPrefabName(attacker.gameObject);
                    string name = attacker.m_name;
                    float max = attacker.GetMaxHealth();
                    // Colons in the ZDO id become dots so the colon-separated fields stay
                    // splittable. A "-" stands in when there is no view or ZDO.
                    string creatureId = attacker.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString().Replace(':', '.') ?? "-";
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Creature:{0}:{1}:{2:0}:{3}", prefab, name, max, creatureId);
                }

                // Several hit types share one cause name, and any unlisted type is "Other".
                switch (hit.m_hitType)
                {
                    case HitData.HitType.Fall: return "Fall";
                    case HitData.HitType.Drowning:
                    case HitData.HitType.Water: return "Drowning";
                    case HitData.HitType.Burning:
                    case HitData.HitType.CinderFire: return "Burning";
                    case HitData.HitType.Freezing: return "Freezing";
                    case HitData.HitType.Poisoned: return "Poisoned";
                    case HitData.HitType.Impact:
                    case HitData.HitType.Tree:
                    case HitData.HitType.Structural:
                    case HitData.HitType.Stalagtite: return "Crushed";
                    default: return "Other";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not read the cause of death", ex);
                // A failed read still yields a cause, so the death claim is still sent.
                return "Other";
            }
        }

        // ----- Gather (only): taking an item out of the world -----

        // The ItemData is destroyed by the pickup itself; what is about to be collected
        // has to be named before the call, and counted after.
        static void WorldPickupPrefix(Humanoid __instance, UnityEngine.GameObject go,
            out PickupState __state)
        {
            __state = null;
            try
            {
                // Only the local player's pickups are counted.
                if (__instance == null || __instance != Player.m_localPlayer || go == null)
                {
                    return;
                }

                var drop = go.GetComponent<ItemDrop>();
                var item = drop == null ? null : drop.m_itemData;
                // Items already marked as picked up, or without shared data, send no claim.
                if (item == null || item.m_pickedUp || item.m_shared == null)
                {
                    return;
                }

                // The whole stack is claimed, so picking up a stack of 20 claims 20.
                __state = new PickupState
                {
                    Token = item.m_shared.m_name,
                    Stack = item.m_stack,
                    Cheated = item.m_cheated,
                };
            }
            catch (Exception ex)
            {
                Log.Error("Pickup capture failed", ex);
            }
        }

        static void WorldPickupPostfix(bool __result, PickupState __state)
        {
            // A refused pickup sends nothing.
            if (__result && __state != null)
            {
                Send(ClaimKind.Gather, __state.Token, __state.Stack, __state.Cheated);
            }
        }

        // ----- Craft / Build: stat increments carry the prefab name -----

        static void CraftPostfix(string name, float amount, bool cheated)
        {
            Send(ClaimKind.Craft, name, amount, cheated);
        }

        static void BuildPostfix(string name, float amount, bool cheated)
        {
            Send(ClaimKind.Build, name, amount, cheated);
        }

        internal sealed class PickupState
        {
            public string Token;
            public int Stack;
            public bool Cheated;
        }
    }
}
