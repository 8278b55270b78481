/*
 * Hosts the quest engine on the world authority. Tick starts a QuestEngine from the current
 * world's save, and stops it with a final save when the world or the authority role changes. While
 * running, a pass every ten seconds handles expiry, survival and new offers. Client messages
 * arrive through the network's ServerReceived event and are routed through a per-sender Binding,
 * which only a Hello creates. The engine calls back through the sink methods, which queue players
 * whose views changed and send notices and reward grants. Queued views are flushed each tick to
 * every sender bound to that player, and saves follow a debounce, game world saves, stop, and
 * reward or place events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Core.Config;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Domain;
using WhisperOfTheWorld.Domain.Events;
using WhisperOfTheWorld.GameAdapter;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.Persistence;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.Quests
{
    /// <summary>
    /// Server-side quest host. Only the authority instantiates this service.
    /// </summary>
    internal sealed class AuthorityService : IQuestEngineSink
    {
        /// <summary>
        /// Maps one network sender key to the player id and display name it announced in Hello.
        /// HandleHello removes any older sender bound to the same id, so each player id normally
        /// has one sender.
        /// </summary>
        private sealed class Binding
        {
            public long PlayerId;
            public string Name;
        }

        private readonly WowConfig config;
        private readonly ContentRegistry content;
        private readonly ValheimGameCatalog catalog;
        private readonly QuestNetwork network;
        private readonly WorldAwarenessService world;
        private readonly string dataDirectory;

        /// <summary>
        /// Null means the authority is not running: IsRunning reads it, Start creates it and Stop
        /// clears it. Every message handler checks it first.
        /// </summary>
        private QuestEngine engine;
        private QuestRepository repository;
        /// <summary>
        /// World uid the engine was loaded for. Tick compares it with the live world uid to notice
        /// a world switch.
        /// </summary>
        private long runningWorldUid;
        /// <summary>
        /// Next time, in Tick's time base, for the expiry/survive/offer pass. It starts at zero, so
        /// the first running Tick does that pass at once.
        /// </summary>
        private float nextOfferCheck;
        /// <summary>
        /// The debounce only gates saves made from Tick. Persist calls from other paths neither
        /// wait for it nor move it.
        /// </summary>
        private float nextSave;
        private const float OfferCheckRealSeconds = 10f;
        private const float SaveDebounceRealSeconds = 30f;

        /// <summary>
        /// Keyed by network sender; QuestNetwork.LocalSender stands for the host's own player.
        /// ContextFor drops entries whose peer is gone.
        /// </summary>
        private readonly Dictionary<long, Binding> bindings = new Dictionary<long, Binding>();
        /// <summary>
        /// Player ids whose view must be resent. Being a set, several changes in one tick produce
        /// one view per player. FlushViews drains it.
        /// </summary>
        private readonly HashSet<long> changedPlayers = new HashSet<long>();
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        /// <summary>
        /// Last decline reason logged per player id. It is set to null after a successful offer, so
        /// the next decline is logged again.
        /// </summary>
        private readonly Dictionary<long, string> lastOfferReason = new Dictionary<long, string>();
        /// <summary>
        /// Boss name token mapped to the realtimeSinceStartup of the last accepted death report for
        /// that boss.
        /// </summary>
        private readonly Dictionary<string, float> recentBossDeaths = new Dictionary<string, float>();
        private const float BossDeathDedupeSeconds = 30f;

        public bool IsRunning { get { return engine != null; } }
        public QuestEngine Engine { get { return engine; } }
        /// <summary>
        /// Null whenever the authority is not running.
        /// </summary>
        public string SavePath { get { return repository?.FilePath; } }

        /// <summary>
        /// Events are hooked here rather than in Start, so they stay attached across world
        /// switches. OnMessage, OnProgression and OnWorldSave do nothing while the engine is null.
        /// </summary>
        public AuthorityService(WowConfig config, ContentRegistry content, ValheimGameCatalog catalog,
            QuestNetwork network, WorldAwarenessService world, EventBus bus, string dataDirectory)
        {
            this.config = config;
            this.content = content;
            this.catalog = catalog;
            this.network = network;
            this.world = world;
            this.dataDirectory = dataDirectory;

            network.ServerReceived += OnMessage;
            subscriptions.Add(bus.Subscribe<WorldProgressionChangedEvent>(OnProgression));
            ZNet.WorldSaveStarted += OnWorldSave;
        }

        public void Dispose()
        {
            // Stop comes before unhooking so the final save still runs against the live engine and
            // repository.
            Stop();
            network.ServerReceived -= OnMessage;
            ZNet.WorldSaveStarted -= OnWorldSave;
            foreach (var s in subscriptions) s.Dispose();
        }

        /// <summary>Drives startup/shutdown and periodic upkeep. Authority only.</summary>
        public void Tick(float now)
        {
            // The uid is read only when running is allowed, because ZNet.instance is only used in
            // that case; otherwise it is 0.
            bool shouldRun = GameState.InWorld && GameState.IsAuthority;
            long uid = shouldRun ? ZNet.instance.GetWorldUID() : 0L;
            // A world switch stops and then starts in the same tick. For example, running uid 111
            // and live uid 222 saves to the old repository first, then loads the save for 222.
            if (IsRunning && (!shouldRun || uid != runningWorldUid)) Stop();
            if (!shouldRun) return;
            if (!IsRunning) Start(uid);

            // Expiry, survival and offers in one pass all share a single world-time reading.
            if (now >= nextOfferCheck)
            {
                nextOfferCheck = now + OfferCheckRealSeconds;
                double worldNow = WorldReader.WorldTimeSeconds();
                engine.TickExpiry(worldNow);
                TickSurvive(worldNow);
                GenerateOffers(worldNow);
                // Echoes and rumors come due with time alone, so every bound player's view is refreshed.
                foreach (var b in bindings.Values) changedPlayers.Add(b.PlayerId);
            }

            // Flushing runs every tick, not just after the pass, so changes from intents, claims
            // and sink callbacks reach clients within one tick.
            FlushViews();
            // Example: the engine becomes dirty at now=5 with nextSave=0, so it saves and nextSave
            // becomes 35. Later changes wait until now reaches 35.
            if (engine.Dirty && now >= nextSave)
            {
                nextSave = now + SaveDebounceRealSeconds;
                Persist("debounce");
            }
        }

        /// <summary>
        /// The repository for the current world loads the save by uid and world name, and the
        /// engine is built over it. Sender keys from an earlier session are discarded, so clients
        /// must send Hello again before they receive views.
        /// </summary>
        private void Start(long worldUid)
        {
            runningWorldUid = worldUid;
            repository = QuestRepository.ForCurrentWorld(dataDirectory);
            var save = repository.Load(worldUid, ZNet.instance.GetWorldName());
            // Most settings are delegates, so config values are read at each use and changes apply
            // without a restart. Day-based values are multiplied by WorldReader.SecondsPerDay()
            // and minute values by 60. The boss fallback skill is trimmed and matched
            // case-insensitively against SkillNames, returning the catalog's spelling, or "Clubs"
            // when nothing matches.
            engine = new QuestEngine(content, catalog, new EngineSettings
            {
                Enabled = () => config.Enabled.Value,
                CategoryEnabled = config.IsCategoryEnabled,
                MaxActive = config.MaxActive,
                OfferIntervalSeconds = () => config.OfferIntervalMinutes.Value * 60.0,
                MainOfferDelaySeconds = () => config.MainQuestDelaySeconds.Value,
                MainOfferAnywhere = () => config.MainQuestAnywhere.Value,
                OfferTtlSeconds = () => config.OfferTtlDays.Value * WorldReader.SecondsPerDay(),
                IgnoreCooldownSeconds = () => config.IgnoreCooldownDays.Value * WorldReader.SecondsPerDay(),
                AbandonCooldownSeconds = () => config.AbandonCooldownDays.Value * WorldReader.SecondsPerDay(),
                SecondsPerDay = WorldReader.SecondsPerDay,
                ActivityInfluence = () => config.OfferActivityInfluence.Value,
                ActivityHalfLifeSeconds = () => config.ActivityMemoryDays.Value * WorldReader.SecondsPerDay(),
                SiteOpportunitiesEnabled = () => config.EnableSiteOpportunities.Value,
                SiteDeclineCooldownSeconds = () => config.SiteDeclineCooldownDays.Value * WorldReader.SecondsPerDay(),
                SiteMinGapSeconds = () => config.SiteMinGapSeconds.Value,
                BiomeRequiredKey = config.RequiredKeyForBiome,
                PerCharacterProgression = () => config.PerCharacterProgression.Value,
                IsBossToken = token => catalog.Bosses.Any(boss => string.Equals(boss.NameToken, token, StringComparison.Ordinal)),
                FindSite = FindNearestSite,
                CreatureExists = CreatureExists,
                ContractMaxDistance = () => config.ContractMaxDistance.Value,
                EchoPlacesEnabled = () => config.EnablePlaceEchoes.Value,
                EchoPlaceCooldownSeconds = () => config.PlaceEchoCooldownDays.Value * WorldReader.SecondsPerDay(),
                EchoFallsEnabled = () => config.EnableFallEchoes.Value,
                EchoFallDelaySeconds = () => config.FallEchoDelayMinutes.Value * 60.0,
                RumorsEnabled = () => config.EnableRumors.Value,
                RumorIntervalSeconds = () => config.RumorIntervalDays.Value * WorldReader.SecondsPerDay(),
                RumorTtlSeconds = () => config.RumorLifetimeDays.Value * WorldReader.SecondsPerDay(),
                RumorMaxDistance = () => config.RumorMaxDistance.Value,
                SiteRepeatSeconds = () => config.SiteRepeatDays.Value * WorldReader.SecondsPerDay(),
                SiteRepopulatedShare = () => config.SiteRefillShare.Value,
                ItemRewardMultiplier = () => config.ItemRewardMultiplier.Value,
                MaxRewardAmount = () => config.MaxRewardAmount.Value,
                SkillRewardsEnabled = () => config.EnableSkillRewards.Value,
                SkillRewardMultiplier = () => config.SkillRewardMultiplier.Value,
                MaxSkillLevelsPerReward = () => config.MaxSkillLevelsPerReward.Value,
                AdaptiveSkillRewards = () => config.AdaptiveSkillRewards.Value,
                BossCreditByParticipation = () => config.BossCredit.Value == BossCreditMode.Participation,
                CountPreviousBossDefeats = () => config.CountPreviousBossDefeats.Value,
                BossKillRewardsEnabled = () => config.EnableBossKillRewards.Value,
                BossFirstKillLevels = config.FirstKillLevelsFor,
                BossSecondKillFraction = () => config.BossSecondKillFraction.Value,
                BossLaterKillFraction = () => config.BossLaterKillFraction.Value,
                BossSecondSkillShare = () => config.BossSecondSkillShare.Value,
                BossKillMaxLevels = () => config.BossKillMaxLevels.Value,
                BossKillFallbackSkill = () => ValheimGameCatalog.SkillNames.FirstOrDefault(
                        s => string.Equals(s, (config.BossKillFallbackSkill.Value ?? string.Empty).Trim(),
                                           StringComparison.OrdinalIgnoreCase)) ?? "Clubs",
            }, this);
            // The logger is attached before Load so that messages raised while loading are logged
            // too.
            engine.Logger = message => Log.Info("Quest engine: " + message);
            engine.Load(save);
            bindings.Clear();
            changedPlayers.Clear();
            Log.Info($"Quest authority started for world uid {worldUid}. Save: {repository.FilePath}");
        }

        private void Stop()
        {
            // A second Stop is a no-op, which lets Tick and Dispose both call it.
            if (!IsRunning) return;
            // The engine is saved before it and the repository are released. After this, nothing
            // of this world's state remains in memory.
            Persist("stop");
            Log.Info("Quest authority stopped.");
            engine = null;
            repository = null;
            bindings.Clear();
            changedPlayers.Clear();
            runningWorldUid = 0;
        }

        private void OnWorldSave()
        {
            if (IsRunning) Persist("world save");
        }

        /// <summary>
        /// Saves only while running and passes the engine's Save method to the repository.
        /// </summary>
        public void Persist(string reason)
        {
            if (!IsRunning) return;
            // Dirty is cleared only when the repository reports success. A failed write leaves the
            // engine dirty, so the debounced save in Tick tries again.
            if (repository.Save(engine.Save))
            {
                engine.Dirty = false;
                Log.Debug(() => "Quest save written (" + reason + ").");
            }
        }

        // ---------------------------------------------------------------
        // Offers
        // ---------------------------------------------------------------

        private void GenerateOffers(double worldNow)
        {
            // One world snapshot is shared by every player in this pass.
            var snapshot = world.Current;
            // The bindings are copied because ContextFor removes the binding of a departed peer
            // during the loop.
            foreach (var pair in bindings.ToList())
            {
                var ctx = ContextFor(pair.Key, pair.Value);
                if (ctx == null) continue;
                // Not forced and no template id, so the engine applies its normal cadence and
                // picks its own template.
                bool offered = engine.TryOffer(ctx, snapshot, worldNow, false, null, out string reason);
                // Log the decline reason only when it changes, so "why isn't it offering"
                // is answerable without the console.
                lastOfferReason.TryGetValue(ctx.PlayerId, out string last);
                // Example: "max active" twice in a row is logged once. A successful offer is
                // always logged and resets the stored reason, so a following "max active" is
                // logged again.
                if (offered || last != reason)
                {
                    lastOfferReason[ctx.PlayerId] = offered ? null : reason;
                    Log.Info(offered
                        ? "Offer for " + ctx.Name + ": " + reason
                        : "No offer for " + ctx.Name + " yet: " + reason);
                }
            }
        }

        private void TickSurvive(double worldNow)
        {
            // There is no environment manager before the world environment exists, so no survive
            // checks are made then. The night flag is read once for all players.
            if (EnvMan.instance == null) return;
            bool night = EnvMan.IsNight();
            foreach (var pair in bindings.ToList())
            {
                var ctx = ContextFor(pair.Key, pair.Value);
                if (ctx != null) engine.TickSurvive(ctx, world.Current, night, worldNow);
            }
        }

        /// <summary>
        /// Offer a place opportunity from a scanner sighting, to the local player.
        /// Reports the decline reason via <paramref name="reason"/> when nothing is offered.
        /// </summary>
        public SiteRecord OfferSiteForLocal(SiteSighting sighting, out string reason)
        {
            reason = null;
            // LocalPlayerId fills the reason when it returns 0. Otherwise engine.OfferSite
            // overwrites the reason with its own.
            long playerId = LocalPlayerId(out reason);
            if (playerId == 0) return null;
            var record = engine.OfferSite(playerId, sighting, WorldReader.WorldTimeSeconds(), out reason, world.Current);
            if (record != null) Log.Info($"Place opportunity '{record.OpportunityId}' offered: {sighting}.");
            return record;
        }

        /// <summary>
        /// Re-evaluate one pending site offer against the spot it was made at.
        /// Returns why not when the player has walked away.
        /// </summary>
        public string CheckSiteForLocal(SiteSighting sighting, out OpportunityDefinition definition)
        {
            definition = null;
            long playerId = LocalPlayerId(out string reason);
            // A missing or unbound local player is reported as the reason, with no definition.
            if (playerId == 0) return reason;
            return engine.CheckSite(playerId, sighting, WorldReader.WorldTimeSeconds(), out definition, world.Current);
        }

        /// <summary>The player walked away — withdraw the offer silently.</summary>
        public void WithdrawSiteForLocal(string key)
        {
            long playerId = LocalPlayerId(out string reason);
            if (playerId == 0) return;
            // A null error means the engine withdrew the offer. Only then is the change saved.
            var error = engine.WithdrawSite(playerId, key, WorldReader.WorldTimeSeconds());
            if (error == null)
            {
                Log.Info("Place " + key + " offer withdrawn: the player walked away.");
                Persist("place withdrawn");
            }
            else Log.Debug(() => "Place withdraw " + key + ": " + error);
            // Views are flushed even when the withdraw was refused, so the client sees whatever
            // the engine now holds.
            FlushViews();
        }

        /// <summary>The player's answer to a proximity-confirmed place offer.</summary>
        public void AnswerSiteForLocal(string key, bool accept)
        {
            long playerId = LocalPlayerId(out string reason);
            if (playerId == 0) { Log.Warning("Place answer ignored: " + reason); return; }
            // A null error means the engine accepted the answer. Either way, the answer's changes
            // are flushed at the end.
            var error = engine.AnswerSite(playerId, key, accept, WorldReader.WorldTimeSeconds());
            if (error != null) Log.Warning("Place answer for " + key + " ignored: " + error);
            else
            {
                Log.Info("Place " + key + " " + (accept ? "accepted" : "declined (not now)") + ".");
                Persist("place answered");
            }
            FlushViews();
        }

        /// <summary>
        /// Returns 0 with a reason when the authority is down, there is no local player, or that
        /// player has not yet sent Hello. The binding is found by player id across all senders, not
        /// by the local sender key.
        /// </summary>
        private long LocalPlayerId(out string reason)
        {
            reason = null;
            if (!IsRunning) { reason = "authority not running"; return 0; }
            var player = Player.m_localPlayer;
            if (player == null) { reason = "no local player"; return 0; }
            // FirstOrDefault over the dictionary yields a default pair with a null Value when
            // nothing matches, which the next line checks.
            var binding = bindings.FirstOrDefault(b => b.Value.PlayerId == player.GetPlayerID());
            if (binding.Value == null) { reason = "local player not registered yet"; return 0; }
            return binding.Value.PlayerId;
        }

        /// <summary>Explain why nothing is offered to the local player, for diagnosing no-offers.</summary>
        public string DescribeOffersForLocal()
        {
            if (!IsRunning) return "authority not running";
            var player = Player.m_localPlayer;
            if (player == null) return "no local player";
            var binding = bindings.FirstOrDefault(b => b.Value.PlayerId == player.GetPlayerID());
            if (binding.Value == null) return "local player not registered yet (wait a few seconds after spawning)";
            // A fresh world snapshot is requested before the explanation is built from
            // world.Current.
            world.RequestRefresh("offer debug");
            return engine.DescribeOffers(ContextFor(binding.Key, binding.Value), world.Current,
                WorldReader.WorldTimeSeconds());
        }

        /// <summary>
        /// Offer one quest immediately, bypassing cadence (dev aid), optionally for a given template id.
        /// </summary>
        public string ForceOfferToLocal(string templateId)
        {
            if (!IsRunning) return "authority not running";
            var player = Player.m_localPlayer;
            if (player == null) return "no local player";
            var binding = bindings.FirstOrDefault(b => b.Value.PlayerId == player.GetPlayerID());
            if (binding.Value == null) return "local player not registered yet (wait a few seconds after spawning)";
            world.RequestRefresh("forced offer");
            // Passing true bypasses the offer cadence. A null or empty template id leaves the
            // choice to the engine.
            var ok = engine.TryOffer(ContextFor(binding.Key, binding.Value), world.Current,
                WorldReader.WorldTimeSeconds(), true, templateId, out string reason);
            FlushViews();
            return (ok ? "OK: " : "No offer: ") + reason;
        }

        /// <summary>
        /// Forget a template's completion/cooldown for the local player so it can be offered again.
        /// </summary>
        public string ForgetForLocal(string templateId)
        {
            if (!IsRunning) return "authority not running";
            var player = Player.m_localPlayer;
            if (player == null) return "no local player";
            if (string.IsNullOrEmpty(templateId)) return "usage: wow_forget <templateId>";
            // Uses the local player's id directly, so unlike the other local helpers this needs no
            // binding.
            bool forgot = engine.ForgetTemplate(player.GetPlayerID(), templateId);
            if (forgot) Persist("forget");
            return !forgot
                ? "Nothing to forget for '" + templateId + "'."
                : "Forgot completion/cooldown of '" + templateId + "'. It can be offered again (try wow_offer " + templateId + ").";
        }

        private PlayerContext ContextFor(long sender, Binding binding)
        {
            // For the host's own player the context comes from the live local player. Its id is
            // then replaced with the bound id so both paths report the Hello id.
            if (sender == QuestNetwork.LocalSender) // local player
            {
                var local = WorldReader.CaptureLocalPlayer();
                if (local != null) local.PlayerId = binding.PlayerId;
                return local;
            }
            var peer = ZNet.instance.GetPeer(sender);
            // A peer that has left loses its binding here as a side effect. Callers iterating
            // bindings therefore loop over a copy.
            if (peer == null) { bindings.Remove(sender); return null; } // peer left
            return WorldReader.CapturePeer(peer, binding.PlayerId, binding.Name);
        }

        // ---------------------------------------------------------------
        // Client messages
        // ---------------------------------------------------------------

        private void OnMessage(long sender, Envelope env)
        {
            // Messages arriving while stopped are dropped, not queued.
            if (!IsRunning) return;
            switch (env.Type)
            {
                case MessageType.Hello: HandleHello(sender, env.Read<HelloMessage>()); break;
                case MessageType.Intent: HandleIntent(sender, env.Read<IntentMessage>()); break;
                case MessageType.Claim: HandleClaim(sender, env.Read<ClaimMessage>()); break;
                case MessageType.RewardAck: HandleRewardAck(sender, env.Read<RewardAckMessage>()); break;
                case MessageType.BossDeath: HandleBossDeath(sender, env.Read<BossDeathMessage>()); break;
                case MessageType.Memory: HandleMemory(sender, env.Read<MemoryReportMessage>()); break;
                // Any other message type is only logged as a warning.
                default: Log.Warning($"Unexpected {env.Type} from {sender}."); break;
            }
        }

        private void HandleHello(long sender, HelloMessage hello)
        {
            // A Hello without a player id is ignored.
            if (hello == null || hello.PlayerId == 0) return;
            if (sender != QuestNetwork.LocalSender)
            {
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return;
                // For remote senders the announced id must equal the id the game holds for that
                // peer. A mismatch is rejected without binding.
                if (peer.m_playerID != hello.PlayerId)
                {
                    Log.Warning($"Peer {sender} claimed player {hello.PlayerId} but the game reports {peer.m_playerID}; rejected.");
                    return;
                }
            }

            // Other senders already bound to this player id are removed. Example: player 42 bound
            // via sender 7 reconnects as sender 9, so binding 7 is dropped and views and rewards
            // go only to 9.
            foreach (long stale in bindings.Where(b => b.Value.PlayerId == hello.PlayerId && b.Key != sender).Select(b => b.Key).ToList())
                bindings.Remove(stale);

            // An empty name falls back to the player id as text.
            string displayName = string.IsNullOrEmpty(hello.Name) ? hello.PlayerId.ToString() : hello.Name;
            bindings[sender] = new Binding { PlayerId = hello.PlayerId, Name = displayName };
            engine.GetOrCreatePlayer(hello.PlayerId, displayName);
            Log.Info($"Player bound: {displayName} ({hello.PlayerId}) via {(sender == QuestNetwork.LocalSender ? "local" : sender.ToString())}.");
            // Different content fingerprints only produce a warning, because the server's content
            // stays in use.
            if (!string.IsNullOrEmpty(hello.ContentFingerprint) && hello.ContentFingerprint != content.Fingerprint)
                Log.Warning(displayName + " has different content packs (" + hello.ContentFingerprint
                    + ") than the server (" + content.Fingerprint + "). Server content is used.");
            // The view is sent at once, not queued, so the client has state before any
            // re-delivered rewards arrive.
            SendView(sender, hello.PlayerId);

            // A reward issued offline must be re-delivered even when the player did nothing
            // after joining.
            foreach (var orphan in engine.PendingRewards(hello.PlayerId).ToList())
                Deliver(sender, orphan);
        }

        private void HandleIntent(long sender, IntentMessage intent)
        {
            // Intents from senders without a Hello binding are dropped.
            if (intent == null || !bindings.TryGetValue(sender, out var binding)) return;
            var error = engine.ApplyIntent(binding.PlayerId, intent, world.Current,
                ContextFor(sender, binding), WorldReader.WorldTimeSeconds());
            if (error != null)
                Log.Debug(() => $"Intent {intent.Action} {intent.InstanceId} from {binding.Name} refused: {error}");
            // The view is queued even when the intent is refused, so the client resynchronises
            // with the server's state.
            changedPlayers.Add(binding.PlayerId);
        }

        private void HandleClaim(long sender, ClaimMessage claim)
        {
            if (claim == null || !bindings.TryGetValue(sender, out var binding)) return;
            var ctx = ContextFor(sender, binding);
            // Biome claims must match where the server sees the player.
            if (sender != QuestNetwork.LocalSender && ctx?.Biome != null)
            {
                if (claim.Kind == ClaimKind.Explore &&
                    !string.Equals(claim.Target, ctx.Biome, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug(() => "Explore claim " + claim.Target + " from " + binding.Name + " rejected: server sees " + ctx.Biome + ".");
                    return;
                }
                claim.Biome = ctx.Biome;
            }
            // The claim is passed to the engine with the server-side context for the player.
            var error = engine.ApplyClaim(binding.PlayerId, claim, world.Current, ctx, WorldReader.WorldTimeSeconds());
            Log.Debug(() => $"Claim {claim.Kind} {claim.Target} x{claim.Amount} from {binding.Name}: {error ?? "applied"}");
        }

        /// <summary>
        /// Scans every zone location whose prefab matches an opportunity, first as a Location and
        /// then as a DungeonEntrance, keeping those whose opportunity id equals the one requested.
        /// Returns null when the zone system is missing, the id is empty, or no candidate passes
        /// accept.
        /// </summary>
        private SiteSighting FindNearestSite(string opportunityId, float x, float z, Func<SiteSighting, bool> accept)
        {
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null || string.IsNullOrEmpty(opportunityId)) return null;

            var candidates = new List<SiteSighting>();
            foreach (var location in zoneSystem.GetLocationList())
            {
                string prefab = location.m_location?.m_prefabName;
                if (string.IsNullOrEmpty(prefab)) continue;
                var definition = content.MatchOpportunity(SiteKind.Location, prefab)
                                 ?? content.MatchOpportunity(SiteKind.DungeonEntrance, prefab);
                if (definition == null || definition.Id != opportunityId) continue;

                var pos = location.m_position;
                // Distance is horizontal only. Example: dx=3 and dz=4 give 5.
                float dx = pos.x - x, dz = pos.z - z;
                candidates.Add(new SiteSighting
                {
                    Kind = SiteKind.Location,
                    Prefab = prefab,
                    X = pos.x,
                    Z = pos.z,
                    Distance = (float)Math.Sqrt(dx * dx + dz * dz),
                    Biome = WorldGenerator.instance != null
                        ? WorldGenerator.instance.GetBiome(pos.x, pos.z).ToString()
                        : null,
                });
            }
            // Nearest site accepted by the caller.
            return candidates.OrderBy(s => s.Distance).FirstOrDefault(accept);
        }

        /// <summary>
        /// Liveness check for creature walk quests. ZDOIDs are "userId:sequence";
        /// ZDOMan.GetZDO finds a live object and null for a dead or unloaded one.
        /// </summary>
        private static bool CreatureExists(string zdoid)
        {
            // Example: "123:45" gives split 3, user id 123 and sequence 45. A missing colon or an
            // empty user part makes split at most 0, and the method returns false.
            int split = zdoid?.IndexOf(':') ?? -1;
            if (split <= 0 || ZDOMan.instance == null) return false;
            if (!long.TryParse(zdoid.Substring(0, split), out long userId)) return false;
            if (!uint.TryParse(zdoid.Substring(split + 1), out uint sequence)) return false;
            // The id only counts as live when the ZDO manager returns an object for it.
            return ZDOMan.instance.GetZDO(new ZDOID(userId, sequence)) != null;
        }

        /// <summary>
        /// Merge a client-observed stats snapshot into the character's derived evidence.
        /// Only the sender's binding is validated here.
        /// </summary>
        private void HandleMemory(long sender, MemoryReportMessage report)
        {
            // Reports from unbound senders are dropped. The engine returns how many tallies it
            // accepted, which is logged against the number sent.
            if (report == null || !bindings.TryGetValue(sender, out var binding)) return;
            int applied = engine.ApplyMemory(binding.PlayerId, report, WorldReader.WorldTimeSeconds());
            Log.Debug(() => $"Memory report from {binding.Name}: {applied}/{report.Tallies?.Count ?? 0} tallies applied.");
        }

        /// <summary>Dev aid: what the server has learned about the local player.</summary>
        public string DescribeMemoryForLocal()
        {
            // Uses the local player's id, or 0 when there is no local player, without checking for
            // a binding.
            if (engine == null) return "the quest authority is not running here (only the host/server keeps the memory)";
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            return engine.DescribeMemory(playerId, WorldReader.WorldTimeSeconds(), WorldReader.SecondsPerDay());
        }

        /// <summary>A client reports a creature death; match configured bosses only.</summary>
        private void HandleBossDeath(long sender, BossDeathMessage msg)
        {
            // Reports need a token and a bound sender. The token must equal a catalog boss's
            // NameToken exactly, ordinal.
            if (msg == null || string.IsNullOrEmpty(msg.Token)) return;
            if (!bindings.ContainsKey(sender))
            {
                Log.Warning($"Ignored boss death report for '{msg.Token}' from {sender}: sender is not a bound player.");
                return;
            }
            var boss = catalog.Bosses.FirstOrDefault(b => string.Equals(b.NameToken, msg.Token, StringComparison.Ordinal));
            if (boss == null)
            {
                Log.Warning($"Ignored boss death report for '{msg.Token}' from {sender}: not a known boss.");
                return;
            }

            // Deduplication is per boss token and uses real time, not position. Example: reports
            // at 100 s and 104 s count once. One at 131 s is treated as a new kill and restarts
            // the window.
            float now = Time.realtimeSinceStartup;
            if (recentBossDeaths.TryGetValue(boss.NameToken, out float seen) && now - seen < BossDeathDedupeSeconds)
                return; // a second client on the same kill
            recentBossDeaths[boss.NameToken] = now;

            // The client may name a skill only if it is a real combat skill; anything else
            // degrades to the configured fallback, so the player still gets something.
            string killerSkill = msg.KillerPlayerId != 0 &&
                                 ValheimGameCatalog.CombatSkills.Any(s => s.ToString() == msg.KillerSkill)
                ? msg.KillerSkill
                : null;
            // Snapshotted holds every bound player with a context, and eligible is the subset
            // within the radius on x/z. Example: with a radius of 50, a player 30 m away is in and
            // one 80 m away is out unless they landed the killing blow.
            float radius = config.BossParticipationRadius.Value;
            var eligible = new HashSet<long>();
            var snapshotted = new HashSet<long>();
            var diagnostics = new List<string>();
            foreach (var pair in bindings.ToList())
            {
                var ctx = ContextFor(pair.Key, pair.Value);
                if (ctx == null) continue;
                snapshotted.Add(pair.Value.PlayerId);
                float dx = ctx.X - msg.X, dz = ctx.Z - msg.Z;
                float dist = (float)Math.Sqrt(dx * dx + dz * dz);
                bool killer = msg.KillerPlayerId != 0 && pair.Value.PlayerId == msg.KillerPlayerId;
                bool near = dist <= radius || killer; // the killer is present by definition
                if (near) eligible.Add(pair.Value.PlayerId);
                // The log line shows the client's raw skill name when the filter dropped it, so a
                // rejected name stays visible.
                diagnostics.Add($"{pair.Value.Name} {dist:0}m{(killer ? " (killing blow, " + (killerSkill ?? msg.KillerSkill) + ")" : near ? " (in)" : string.Empty)}");
            }

            // A refresh is requested because the defeat can change world progression before the
            // engine reads world.Current.
            world.RequestRefresh("boss died");
            var report = engine.OnBossDefeated(boss.GlobalKey, boss.NameToken, boss.Order, eligible, snapshotted,
                world.Current, WorldReader.WorldTimeSeconds(), msg.KillerPlayerId, killerSkill);
            Log.Info($"Boss death: {report} Radius {radius:0}m: {string.Join(", ", diagnostics)}.");
        }

        private void HandleRewardAck(long sender, RewardAckMessage ack)
        {
            if (ack == null || !bindings.TryGetValue(sender, out var binding)) return;
            // Marking the entry delivered and saving keeps it out of the PendingRewards redelivery
            // that HandleHello does.
            engine.MarkDelivered(binding.PlayerId, ack.LedgerKey);
            Persist("reward delivered");
        }

        private void OnProgression(WorldProgressionChangedEvent evt)
        {
            // Ignored until a world snapshot exists. The engine re-evaluates against the new world
            // keys.
            if (!IsRunning || world.Current == null) return;
            engine.OnWorldKeys(world.Current, WorldReader.WorldTimeSeconds());
        }

        // ---------------------------------------------------------------
        // IQuestEngineSink
        // ---------------------------------------------------------------

        public void PlayerChanged(long playerId) => changedPlayers.Add(playerId);

        public void Notice(long playerId, string text, bool center, bool progress = false)
        {
            // Goes to every sender bound to the player. An unbound or offline player gets nothing.
            foreach (var sender in SendersFor(playerId))
                network.SendToClient(sender, MessageType.Notice, new NoticeMessage { Text = text, Center = center, Progress = progress });
        }

        public void RewardIssued(LedgerEntry entry)
        {
            // The ledger entry is saved before any client sees the grant. A player with no bound
            // sender still receives it later through the PendingRewards loop in HandleHello.
            Persist("reward issued");
            foreach (var sender in SendersFor(entry.PlayerId)) Deliver(sender, entry);
        }

        /// <summary>
        /// Copies the ledger entry into a grant message. The client acknowledges it with the same
        /// LedgerKey, which HandleRewardAck marks delivered.
        /// </summary>
        private void Deliver(long sender, LedgerEntry entry)
        {
            network.SendToClient(sender, MessageType.RewardGrant, new RewardGrantMessage
            {
                LedgerKey = entry.Key,
                Type = entry.Type,
                Skill = entry.Skill,
                FallbackSkill = entry.FallbackSkill,
                ExcludeSkill = entry.ExcludeSkill,
                Levels = entry.Levels,
                Prefab = entry.Prefab,
                Amount = entry.Amount,
                Quality = entry.Quality,
            });
        }

        /// <summary>
        /// The result is materialised, so callers get a fixed list even if bindings change while
        /// they send.
        /// </summary>
        private IEnumerable<long> SendersFor(long playerId) =>
            bindings.Where(b => b.Value.PlayerId == playerId).Select(b => b.Key).ToList();

        // ---------------------------------------------------------------
        // Views
        // ---------------------------------------------------------------

        private void FlushViews()
        {
            if (changedPlayers.Count == 0) return;
            // The set is copied and cleared before sending, so players marked changed during the
            // sends are kept for the next flush rather than lost.
            var updates = changedPlayers.ToList();
            changedPlayers.Clear();
            foreach (long playerId in updates)
                foreach (var sender in SendersFor(playerId)) SendView(sender, playerId);
        }

        private void SendView(long sender, long playerId)
        {
            // The view is built from the engine at the current world time, so each send reflects
            // the state at that moment.
            network.SendToClient(sender, MessageType.View, engine.BuildView(playerId, WorldReader.WorldTimeSeconds()));
        }
    }
}
