using System;
using System.Collections.Generic;
using System.Linq;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Core.Config;
using WhisperOfTheWorld.GameAdapter;
using WhisperOfTheWorld.Network;

namespace WhisperOfTheWorld.Presentation;

/// <summary>Client half of the quest service: connection, claims, view cache.</summary>
internal sealed class ClientQuestState
{
    private const float HelloRetrySeconds = 5f;
    private readonly WowConfig config;
    private readonly QuestNetwork network;
    private readonly ContentRegistry content;

    /// <summary>
    /// The first 8 hex digits of a fresh GUID, so counter-based event keys from different sessions
    /// do not collide.
    /// </summary>
    private readonly string sessionTag = Guid.NewGuid().ToString("N")[..8];
    private readonly IDisposable biomeSubscription;
    private long boundPlayerId;
    private float nextHelloAt;
    private long eventCounter;
    private const float ActivitySampleSeconds = 10f;
    private const float MemoryFlushSeconds = 15f;
    private float nextMemoryFlush;
    private const float EchoCheckSeconds = 1f;
    private const float MarkedDeathRange = 40f;
    private const float EchoResendSeconds = 120f;
    private float nextEchoCheck;
    private const float EmptySiteSettleSeconds = 12f;
    private const float CensusSettleSeconds = 3f;
    private const float CensusRepeatSeconds = 5f;
    private const float PresenceCheckSeconds = 0.5f;
    private float nextPresenceCheck;

    public ClientQuestState(WowConfig config, QuestNetwork network, ContentRegistry content, Domain.EventBus bus)
    {
        this.config = config;
        this.network = network;
        this.content = content;
        network.ClientReceived += OnMessage;
        biomeSubscription = bus.Subscribe<Domain.Events.LocalBiomeChangedEvent>(
            e =>
            {
                // The tally is kept even before binding; the explore claim is dropped by
                // ReportClaim until a view arrives.
                Tally("biome", e.Biome, 1);
                // Entering a new biome is a kind of travel: report it as an
                // explore claim on the biome name.
                ReportClaim(ClaimKind.Explore, e.Biome, 1, cheated: false);
            });
    }

    // Local, interval-aggregated memory. Lossy by design: a crash or logout can
    // drop the current interval, so these counters are never a completion or
    // reward ledger.
    private readonly Dictionary<ClaimKind, float> nextActivitySample = new();
    private readonly Dictionary<string, MemoryTally> pendingTallies = new();
    private readonly HashSet<string> visitsSent = new();

    /// <summary>Queue one lossy memory tally (kind|target), flushed on an interval.</summary>
    public void Tally(string kind, string target, int amount)
    {
        // Empty targets and non-positive amounts are dropped.
        if (string.IsNullOrEmpty(target) || amount <= 0) return;
        var key = kind + "|" + target;
        if (pendingTallies.TryGetValue(key, out var t)) t.Amount += amount;
        else pendingTallies[key] = new MemoryTally { Kind = kind, Target = target, Amount = amount };
    }

    /// <summary>Record that the player ENTERED a site's radius — once per site per session.</summary>
    public void RecordVisit(string siteKey)
    {
        // Add returns false on a repeat, so each site tallies one visit until Reset clears the
        // set.
        if (visitsSent.Add(siteKey)) Tally("visit", siteKey, 1);
    }

    private HashSet<string> marked = new(StringComparer.Ordinal);

    // Site presence and census bookkeeping, keyed by site id (or site|target).
    private readonly Dictionary<string, float> clearSince = new();
    private readonly Dictionary<string, float> nextClearCensus = new();
    private readonly HashSet<string> emptyReported = new();
    private readonly Dictionary<string, float> atSiteSince = new();
    private readonly Dictionary<string, float> nextCensus = new();
    private readonly Dictionary<string, int> lastCensus = new();
    private readonly Dictionary<string, string> lastPresence = new();
    private readonly Dictionary<string, long> lastPresenceRevision = new();
    private readonly Dictionary<string, float> outsideSince = new();

    public PlayerQuestView? View { get; private set; }
    public event Action? ViewChanged;

    /// <summary>True when the server session has bound this character.</summary>
    public bool IsReady => View is not null;

    /// <summary>Unhooks from the network and the event bus.</summary>
    public void Dispose()
    {
        // Both hooks added in the constructor are removed here; without this the instance keeps
        // receiving messages and biome events.
        network.ClientReceived -= OnMessage;
        biomeSubscription.Dispose();
    }

    /// <summary>Called each update with realtime-seconds; drives retry/discovery.</summary>
    public void Tick(float now)
    {
        var player = Player.m_localPlayer;
        if (player is null || GameState.IsHeadless)
        {
            // Reset only when something is bound, so menus and headless runs do not raise
            // ViewChanged every frame.
            if (boundPlayerId != 0 || View is not null)
            {
                Reset();
            }
            return;
        }

        // Hello is repeated every HelloRetrySeconds until the server answers with a view.
        if (View is null && now >= nextHelloAt)
        {
            nextHelloAt = now + HelloRetrySeconds;
            boundPlayerId = player.GetPlayerID();
            network.SendToAuthority(MessageType.Hello, new HelloMessage
            {
                PlayerId = boundPlayerId,
                Name = player.GetPlayerName(),
                ContentFingerprint = content.Fingerprint,
            });
        }

        // Tallies queued before binding, such as biome changes, wait here until a view exists.
        if (View is not null) FlushMemory(now);
        if (View is not null) WatchEchoes(player, now);

        // Site presence and censuses share one throttled step, not one per
        // frame: presence needs no frame precision, and the census here is an
        // O(quests x sites) world scan.
        if (View is not null && now >= nextPresenceCheck)
        {
            nextPresenceCheck = now + PresenceCheckSeconds;
            ReportSitePresence(player, now);
            ReportSiteCensus(player, now);
            ReportChestCensus(player, now);
        }
    }

    private readonly Dictionary<string, float> echoSentAt = new();

    /// <summary>Whole-site census by creature for the given sites, once the
    /// player has been at a site for a few seconds; a settled, empty site is
    /// reported once per visit.</summary>
    private void ReportClearSiteCensus(List<string> sites, Player player, float now)
    {
        // The site is not in reach anymore (or no longer counts): go quiet.
        foreach (var stale in clearSince.Keys.Where(k => !sites.Contains(k)).ToList())
        {
            clearSince.Remove(stale);
            nextClearCensus.Remove(stale);
            emptyReported.Remove(stale);
            // The creature counts for a dropped site go with it, matched by the "site|*" prefix.
            foreach (var k in lastCensus.Keys.Where(k => k.StartsWith(stale + "|*", StringComparison.Ordinal)).ToList())
            {
                lastCensus.Remove(k);
            }
        }

        foreach (var siteId in sites)
        {
            lastPresence.TryGetValue(siteId, out var presence);
            if (presence is null || presence == "Outside")
            {
                clearSince.Remove(siteId);
                continue;
            }

            if (!clearSince.TryGetValue(siteId, out var since)) clearSince[siteId] = since = now;
            // Settle and repeat timing, e.g. arriving at t=100: the first census runs at t>=103,
            // then at most every 5 s (108, 113, ...), and an empty site can only be reported from
            // t>=112.
            if (now - since < CensusSettleSeconds) continue;
            if (nextClearCensus.TryGetValue(siteId, out var due) && now < due) continue;
            nextClearCensus[siteId] = now + CensusRepeatSeconds;

            // EVERY hostile creature alive at the site, by creature, on one
            // counting path — NOT per creature-objective. Two objectives
            // naming the same creature under different trust kinds must see
            // one count.
            var counts = SiteCensus.CountAll(siteId);
            foreach (var (creature, count) in counts)
            {
                var key = siteId + "|*" + creature;
                lastCensus.TryGetValue(key, out var last);
                // lastCensus is a high-water mark that starts at 0: only growth is sent, a drop is
                // never re-reported, and a zero count is never sent on this path.
                if (count <= last) continue;
                lastCensus[key] = count;
                Send(new ClaimMessage { Kind = ClaimKind.SiteCensus, Target = creature, Amount = count, Site = siteId }, player);
            }

            // A settled, genuinely empty site is reported once per visit.
            // Settled means at the site for EmptySiteSettleSeconds. Only a
            // "*" zero is sent.
            if (counts.Count > 0)
            {
                // A later zero (respawn window) may report again.
                emptyReported.Remove(siteId);
                Log.Debug(() => "Census at " + siteId + ": " + string.Join(", ", counts.Select(c => c.Key + " " + c.Value)) + ".");
            }
            else if (now - since >= EmptySiteSettleSeconds && emptyReported.Add(siteId))
            {
                // This runs at most once per settled visit, because emptyReported.Add fails on a
                // repeat.
                Log.Info("Census at " + siteId + ": no hostile creature left here.");
                Send(new ClaimMessage { Kind = ClaimKind.SiteCensus, Target = "*", Amount = 0, Site = siteId }, player);
            }
        }
    }

    private void ReportSiteCensus(Player player, float now)
    {
        var activeSiteQuests = View!.Quests
            .Where(q => q.Status == Quests.QuestStatus.Active && q.SiteId is not null)
            .ToList();
        // Objectives aimed at "AnyAtSite" or with a '|' in their id go to the whole-site census;
        // the filter at the probe list below is the exact complement, so no objective is counted
        // by both paths.
        var sites = activeSiteQuests
            .Where(q => q.Objectives.Any(o => o.ScaleToSite && (o.Target == "AnyAtSite" || o.Id.Contains('|'))))
            .Select(q => q.SiteId!).Distinct().ToList();

        // Before the empty-census gate below: sites with NOTHING to count here
        // must still get their clear census reported, or their quests stall.
        ReportClearSiteCensus(sites, player, now);

        var probes = activeSiteQuests
            .SelectMany(q => q.Objectives
                .Where(o => o.ScaleToSite && o.Current < o.Required && o.Target != "AnyAtSite" && !o.Id.Contains('|'))
                .Select(o => (SiteId: q.SiteId!, o.Target, o.TargetToken)))
            .ToList();

        var live = new HashSet<string>(probes.Select(probe => probe.SiteId + "|" + probe.Target));
        // Whole-site entries are keyed "site|*creature" and are cleaned up by
        // ReportClearSiteCensus, so this per-objective cleanup skips every key containing "|*";
        // without that filter each pass would wipe the whole-site high-water marks and resend
        // them.
        foreach (var stale in lastCensus.Keys
            .Where(k => !live.Contains(k) && !k.Contains("|*")).ToList())
        {
            lastCensus.Remove(stale);
            nextCensus.Remove(stale);
        }
        if (probes.Count == 0)
        {
            // With nothing to probe, the arrival times are dropped so the settle delay starts over
            // when probes return.
            atSiteSince.Clear();
            return;
        }

        foreach (var probe in probes)
        {
            lastPresence.TryGetValue(probe.SiteId, out var presence);
            if (presence is null || presence == "Outside")
            {
                atSiteSince.Remove(probe.SiteId);
                continue;
            }

            // The arrival time is per site and shared by every probe at that site, while the
            // repeat timer and the last count are per site|target.
            if (!atSiteSince.TryGetValue(probe.SiteId, out var arrived)) atSiteSince[probe.SiteId] = arrived = now;
            if (now - arrived < CensusSettleSeconds) continue;

            var key = probe.SiteId + "|" + probe.Target;
            if (nextCensus.TryGetValue(key, out var due) && now < due) continue;
            nextCensus[key] = now + CensusRepeatSeconds;

            var census = SiteCensus.Count(probe.SiteId, probe.Target);
            lastCensus.TryGetValue(key, out var last);
            if (census.Count <= last) continue;
            lastCensus[key] = census.Count;

            Log.Debug(() => $"Census {probe.Target} at {probe.SiteId}: {census.Alive} alive + {census.PendingSpawners} pending spawners ({census.TotalSpawners} total).");
            // lastCensus stays keyed by the target name even when the claim carries the token.
            Send(new ClaimMessage
            {
                Kind = ClaimKind.SiteCensus,
                // The count reports under the objective's token when it has one.
                Target = probe.TargetToken ?? probe.Target,
                Amount = census.Count,
                Site = probe.SiteId,
            }, player);
        }
    }

    private void ReportSitePresence(Player player, float now)
    {
        var sites = View!.Quests
            .Where(q => q.Status == Quests.QuestStatus.Active && q.SiteId is not null)
            .Select(q => q.SiteId!)
            .Distinct()
            .ToList();

        // Sites whose quest is no longer active are forgotten, so if they come back they report
        // presence afresh instead of looking unchanged.
        foreach (var site in lastPresence.Keys.Where(k => !sites.Contains(k)).ToList())
        {
            lastPresence.Remove(site);
            lastPresenceRevision.Remove(site);
            outsideSince.Remove(site);
        }

        foreach (var siteId in sites)
        {
            // A null result means the site cannot be located yet, so the previous state is left
            // untouched.
            var current = SitePresence.For(siteId, player.transform.position, config.SiteLeaveMargin.Value);
            if (current is null) continue; // unknown location, or the world database not loaded yet

            if (current == "Outside")
            {
                // "Outside" is only accepted after SiteLeaveGraceSeconds of continuous outside
                // readings, and any inside reading restarts the wait. Until then lastPresence
                // keeps the old value, so the censuses keep treating the player as at the site.
                if (!outsideSince.TryGetValue(siteId, out var since)) outsideSince[siteId] = since = now;
                if (now - since < config.SiteLeaveGraceSeconds.Value) continue; // debounce border jitter
            }
            else outsideSince.Remove(siteId);

            lastPresence.TryGetValue(siteId, out var previous);
            lastPresenceRevision.TryGetValue(siteId, out var revision);

            // Report on a transition, and once more on every view revision, so
            // a quest adopted at the site does not wait for the next border
            // crossing. One message per revision change, not per frame.
            if (current == previous && revision == View.Revision) continue;
            lastPresence[siteId] = current;
            lastPresenceRevision[siteId] = View.Revision;

            Send(new ClaimMessage { Kind = ClaimKind.SitePresence, Target = current, Amount = 1, Site = siteId }, player);
        }
    }

    /// <summary>The display title of an opportunity, for local notices.</summary>
    public string OpportunityTitle(string opportunityId) =>
        content.TryGetOpportunity(opportunityId ?? string.Empty, out var op) && op is not null ? op.TitleKey : opportunityId;

    /// <summary>Send the pending memory tallies now (see <see cref="MemoryFlushSeconds"/> for the normal interval).</summary>
    public void FlushMemoryNow()
    {
        if (View is null) return;
        // Zeroing the deadline and passing 0 makes the gate in FlushMemory pass (0 < 0 is false).
        // The next regular flush is then scheduled from realtime, whether or not anything was
        // sent.
        nextMemoryFlush = 0f;
        FlushMemory(0f);
        nextMemoryFlush = UnityEngine.Time.realtimeSinceStartup + MemoryFlushSeconds;
    }

    private void FlushMemory(float now)
    {
        // An empty batch does not push the timer forward, so the first tally after a quiet spell
        // goes out on the next tick.
        if (now < nextMemoryFlush || pendingTallies.Count == 0) return;
        nextMemoryFlush = now + MemoryFlushSeconds;
        // The list is taken before Clear so the report keeps the tallies being sent.
        var report = new MemoryReportMessage { Tallies = pendingTallies.Values.ToList() };
        pendingTallies.Clear();
        network.SendToAuthority(MessageType.Memory, report);
    }

    /// <summary>
    /// Client-side echo watching. Creature echoes arrive in the view as ids and
    /// are polled by the creature's current position; site echoes are areas
    /// (anchor + radius).
    /// </summary>
    private void WatchEchoes(Player player, float now)
    {
        // With no echoes the interval is not advanced, so new echoes are checked on the next tick.
        if (now < nextEchoCheck || View.Echoes is null || View.Echoes.Count == 0) return;
        nextEchoCheck = now + EchoCheckSeconds;
        // The check interval still advances while the player is dead or indoors, so nothing is
        // sent until the next pass.
        if (player.IsDead() || Character.InInterior(player.transform.position)) return;

        var pos = player.transform.position;
        foreach (var echo in View.Echoes)
        {
            // A creature echo tracks the creature: poll its current position so
            // a marked one can return again later. A site echo is an area.
            float cx = echo.X, cz = echo.Z;
            if (echo.Creature is not null)
            {
                var creature = FindCreature(echo.Creature);
                // A creature that is not loaded near this client, or is dead, cannot be reached
                // this pass.
                if (creature is null || creature.IsDead()) continue;
                cx = creature.transform.position.x;
                cz = creature.transform.position.z;
            }

            var dx = pos.x - cx;
            var dz = pos.z - cz;
            // A horizontal squared-distance test, with height ignored and no square root. For
            // example, with radius 10, dx=6 and dz=8 give 100 <= 100, which counts.
            if (dx * dx + dz * dz > echo.Radius * echo.Radius) continue;
            // Each echo is claimed at most once per EchoResendSeconds, even while the player stays
            // inside it.
            if (echoSentAt.TryGetValue(echo.Id, out var sent) && now - sent < EchoResendSeconds) continue;

            echoSentAt[echo.Id] = now;
            Send(new ClaimMessage { Kind = ClaimKind.Echo, Target = echo.Id, Amount = 1 }, player);
            Log.Debug(() => "Echo reached: " + echo.Id);
        }
    }

    /// <summary>The loaded non-player character whose ZDO id matches, if any.</summary>
    private static Character? FindCreature(string zdoid)
    {
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null || character.IsPlayer()) continue;
            // A character without a network view or ZDO yields a null token and never matches.
            var token = character.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString();
            if (token == zdoid) return character;
        }
        return null;
    }

    public bool IsMarked(Character c)
    {
        // Players and null characters are never marked.
        if (c == null || marked.Count == 0 || c.IsPlayer()) return false;
        var zdo = c.GetComponent<ZNetView>()?.GetZDO();
        var token = zdo?.m_uid.ToString();
        return token is not null && marked.Contains(token);
    }

    // A marked creature's token resolved locally — no objective id over the
    // wire: the client claims "I killed THIS one", the server matches it
    // against the quest's record.
    public void ReportCreatureDeath(string token, UnityEngine.Vector3 position, string creatureId)
    {
        if (View is null || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(creatureId)) return;
        var player = Player.m_localPlayer;
        if (player is null) return;
        // Distance here is three-dimensional, from the player to the death position.
        if (marked.Contains(creatureId) && UnityEngine.Vector3.Distance(player.transform.position, position) <= MarkedDeathRange)
        {
            Send(new ClaimMessage { Kind = ClaimKind.MarkedDeath, Target = creatureId, Amount = 1 }, player, "marked:" + creatureId);
        }

        var sites = View.Quests
            .Where(q => q.Status == Quests.QuestStatus.Active && q.SiteId is not null
                && q.Objectives.Any(o => o.ScaleToSite && (o.Target == "AnyAtSite" || o.Id.Contains('|'))))
            .Select(q => q.SiteId!)
            .ToList();
        if (sites.Count == 0) return;
        var locationId = SitePresence.LocationIdAt(position);
        // Only deaths inside a site that has a whole-site objective become site-death claims, and
        // the creature's token is the target.
        if (locationId is null || !sites.Contains(locationId)) return;

        Send(new ClaimMessage { Kind = ClaimKind.SiteDeath, Target = token, Amount = 1, Site = locationId }, player, "death:" + creatureId);
    }

    // ---- Chest censuses ---------------------------------------------------
    private readonly Dictionary<string, float> chestSince = new();
    private readonly Dictionary<string, float> nextChestCensus = new();
    private readonly Dictionary<string, int> lastChestCensus = new();
    /// <summary>
    /// A site counts while any OpenChests objective is either unmeasured or still short of its
    /// required amount.
    /// </summary>
    private List<string> SitesWithChestObjective() => View!.Quests
        .Where(q => q.Status == Quests.QuestStatus.Active && q.SiteId is not null
            && q.Objectives.Any(o => o.Type == ObjectiveType.OpenChests && (!o.Measured || o.Current < o.Required)))
        .Select(q => q.SiteId!).Distinct().ToList();

    /// <summary>A world Container opened locally at a site with an
    /// OpenChests objective: reported once per chest, keyed by the chest id.</summary>
    public void ReportChestOpened(Container container)
    {
        if (View is null || !SiteCensus.IsWorldChest(container)) return;
        var player = Player.m_localPlayer;
        var id = SiteCensus.ChestId(container);
        if (player is null || id is null) return;
        var sites = SitesWithChestObjective();
        if (sites.Count == 0) return;
        var locationId = SitePresence.LocationIdAt(container.transform.position);
        if (locationId is null || !sites.Contains(locationId)) return;
        // Keyed by chest id, so reopening the same chest carries the same event key.
        Send(new ClaimMessage { Kind = ClaimKind.ChestOpened, Target = "chest", Amount = 1, Site = locationId }, player, "chest:" + id);
    }

    /// <summary>Chest count at the site, answered once per settle and then
    /// only on growth. Same eligibility as ReportClearSiteCensus.</summary>
    private void ReportChestCensus(Player player, float now)
    {
        var sites = SitesWithChestObjective();
        foreach (var stale in chestSince.Keys.Where(k => !sites.Contains(k)).ToList())
        {
            chestSince.Remove(stale);
            nextChestCensus.Remove(stale);
            lastChestCensus.Remove(stale);
        }
        foreach (var siteId in sites)
        {
            lastPresence.TryGetValue(siteId, out var presence);
            if (presence is null || presence == "Outside")
            {
                chestSince.Remove(siteId);
                continue;
            }
            if (!chestSince.TryGetValue(siteId, out var since)) chestSince[siteId] = since = now;
            if (now - since < CensusSettleSeconds) continue;
            if (nextChestCensus.TryGetValue(siteId, out var due) && now < due) continue;
            nextChestCensus[siteId] = now + CensusRepeatSeconds;

            var count = SiteCensus.CountChests(siteId);
            var seen = lastChestCensus.TryGetValue(siteId, out var last);
            // A positive count is sent the first time and then only when it grows. A zero is sent
            // once, and only if no count was ever seen here and the site has settled for
            // EmptySiteSettleSeconds. After any positive count, a later zero is never sent.
            if (count > 0 && (!seen || count > last))
            {
                lastChestCensus[siteId] = count;
                Send(new ClaimMessage { Kind = ClaimKind.SiteCensus, Target = "#chests", Amount = count, Site = siteId }, player);
            }
            else if (count == 0 && !seen && now - since >= EmptySiteSettleSeconds)
            {
                // settled & genuinely empty
                lastChestCensus[siteId] = 0;
                Log.Info("Census at " + siteId + ": no chest here.");
                Send(new ClaimMessage { Kind = ClaimKind.SiteCensus, Target = "#chests", Amount = 0, Site = siteId }, player);
            }
        }
    }

    private void Send(ClaimMessage claim, Player player, string eventKey = null)
    {
        // Explicit keys ("marked:", "death:", "chest:") stay the same for the same creature or
        // chest, so repeated reports of one event share a key. Otherwise the key is the session
        // tag plus a counter, e.g. "<tag>:17", unique for every send.
        claim.EventKey = eventKey ?? $"{sessionTag}:{++eventCounter}";
        // The biome is read when the claim is sent and is the player's current one, not
        // necessarily where the event happened.
        claim.Biome = player.GetCurrentBiome().ToString();
        network.SendToAuthority(MessageType.Claim, claim);
    }

    /// <summary>Forgets the session state so a fresh world re-binds from scratch.</summary>
    public void Reset()
    {
        if (View is not null)
        {
            // Same forced-flush trick as FlushMemoryNow.
            nextMemoryFlush = 0f;
            FlushMemory(0f); // a logout must not silently drop the current interval's tallies
        }
        pendingTallies.Clear();
        visitsSent.Clear();
        View = null;
        boundPlayerId = 0;
        nextHelloAt = 0f;
        ViewChanged?.Invoke();
    }

    /// <summary>Send a player action on an offered quest.</summary>
    public void SendIntent(string instanceId, IntentAction action)
    {
        network.SendToAuthority(MessageType.Intent, new IntentMessage
        {
            OperationId = Guid.NewGuid().ToString("N"),
            InstanceId = instanceId,
            Action = action,
            SeenRevision = View?.Revision ?? 0,
        });
    }

    /// <summary>
    /// Report a progress fact (a kill). Clients send claims so the server can
    /// judge persistence, anchors, and opportunity support together.
    /// <paramref name="cheated"/> marks an event the author refuses to call
    /// honest — fall damage — so only memory-declared hunts may count it.
    /// </summary>
    public void ReportClaim(ClaimKind kind, string target, int amount, bool cheated)
    {
        if (View is null || string.IsNullOrEmpty(target)) return;
        // Cheat-safe local memory first: client-honest world facts only.
        if (!cheated) RememberEvent(kind, target, amount);
        // Whether a claim COUNTS stays the server's call.
        if (!HasActiveObjective(kind))
        {
            // Without a matching objective, at most one sampled claim per kind
            // per interval; deaths and cheated events are not sent.
            if (kind == ClaimKind.Death || cheated) return;
            var nowSeconds = UnityEngine.Time.realtimeSinceStartup;
            // Without a matching objective, each kind is sampled at most once per
            // ActivitySampleSeconds, timed on Unity realtime.
            if (nextActivitySample.TryGetValue(kind, out var nextSample) && nowSeconds < nextSample) return;
            nextActivitySample[kind] = nowSeconds + ActivitySampleSeconds;
        }
        var player = Player.m_localPlayer;
        if (player is null) return;

        // The current location's page id rides along on gather, craft and kill
        // claims while a quest with a site is active.
        var siteQuestActive = View.Quests.Any(q => q.Status == Quests.QuestStatus.Active && q.SiteId is not null);
        // The location id is attached only to gather, craft and kill claims, and only while some active
        // quest has a site; otherwise Site is null.
        var locationId = (kind is ClaimKind.Gather or ClaimKind.Craft or ClaimKind.Kill) && siteQuestActive
            ? SitePresence.LocationIdAt(player.transform.position)
            : null;

        Send(new ClaimMessage { Kind = kind, Target = target, Amount = amount, Cheated = cheated, Site = locationId }, player);
    }

    /// <summary>Lossy local memory is separate from claims and server progress.</summary>
    private void RememberEvent(ClaimKind kind, string target, int amount)
    {
        switch (kind)
        {
            case ClaimKind.Kill: Tally("kill", target, 1); break;
            case ClaimKind.Build: Tally("build", target, 1); break;
            case ClaimKind.Craft:
                // A craft always tallies at least 1, even for a zero or negative amount, while
                // kills and builds count 1 whatever the amount.
                Tally("craft", target, Math.Max(1, amount));
                break;
            case ClaimKind.Death:
            {
                var player = Player.m_localPlayer;
                // With no local player the death is tallied under "None".
                var biome = player is not null ? player.GetCurrentBiome().ToString() : "None";
                Tally("death", biome, 1);
                // Death by biome, position rounded to whole metres, and cause.
                if (player is not null)
                {
                    var p = player.transform.position;
                    // InvariantCulture keeps the key independent of the machine's number format,
                    // and "0" rounds to whole metres: x=12.6, z=-3.4 gives
                    // "<biome>:13:-3:<cause>".
                    Tally("fall", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0}:{1:0}:{2:0}:{3}", biome, p.x, p.z, target), 1);
                }
                break;
            }
        }
    }

    /// <summary>Does any accepted quest care about this progress kind? (gate)</summary>
    private bool HasActiveObjective(ClaimKind kind)
    {
        // Kinds without a mapping yield null, so HasActiveObjective is false and they always go
        // through sampling.
        var type = kind switch
        {
            ClaimKind.Kill => ObjectiveType.Kill,
            ClaimKind.Gather => ObjectiveType.Gather,
            ClaimKind.Craft => ObjectiveType.Craft,
            ClaimKind.Build => ObjectiveType.Build,
            ClaimKind.Explore => ObjectiveType.Explore,
            ClaimKind.Death => ObjectiveType.Survive,
            _ => (ObjectiveType?)null,
        };
        // Gathering may also be read as resource-node loot; either count.
        return type is not null
            && View!.Quests.Any(q => q.Status == Quests.QuestStatus.Active
                && q.Objectives.Any(o => (o.Type == type || type == ObjectiveType.Gather && o.Type == ObjectiveType.Loot)
                    && o.Current < o.Required));
    }

    private void OnMessage(Envelope env)
    {
        switch (env.Type)
        {
            case MessageType.View:
                var view = env.Read<PlayerQuestView>();
                if (view is null) return;
                View = view;
                // The marked set is rebuilt from every view; a missing list gives an empty set, so
                // IsMarked returns false for everything.
                marked = new HashSet<string>(view.Marked ?? new List<string>(), StringComparer.Ordinal);
                ViewChanged?.Invoke();
                break;

            case MessageType.Notice:
                var notice = env.Read<NoticeMessage>();
                if (notice is null) return;
                // Progress notices are dropped when the player turned them off.
                if (notice.Progress && !config.ShowProgressMessages.Value) return;
                Ui.ShowMessage(notice.Text, notice.Center);
                break;

            case MessageType.RewardGrant:
                var grant = env.Read<RewardGrantMessage>();
                if (grant is null) return;
                // Apply locally; acknowledge only what was applied.
                if (RewardApplier.Apply(grant))
                {
                    network.SendToAuthority(MessageType.RewardAck, new RewardAckMessage
                    {
                        LedgerKey = grant.LedgerKey,
                    });
                }
                break;
        }
    }
}
