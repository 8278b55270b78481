using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using WhisperOfTheWorld.Content;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Core.Config;
using WhisperOfTheWorld.GameAdapter;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Presentation
{
    /// <summary>
    /// World Site Opportunities, on the side that witnesses the site. This only runs where this
    /// machine is the authority and has a player of its own: singleplayer or the host's own player
    /// (a remote client's own player belongs to another machine and is handled there).
    ///
    /// We observe the site, observe the player, keep a small pending state, and decide only when
    /// the site is in range and the player alive.
    ///
    /// Resource-sparing, like the rest of the mod. Sites are scanned on a slow interval against a
    /// bounded target set (no entity scan), per-place state is retained locally, and nothing is
    /// scanned at all while the feature is off, the authority is not running or the player is dead.
    /// </summary>
    internal sealed class SiteOpportunityController
    {
        /// <summary>
        /// Every dependency is fixed at construction; only the scan state below changes between
        /// ticks.
        /// </summary>
        private readonly WowConfig config;
        private readonly AuthorityService authority;
        private readonly ContentRegistry content;
        private readonly QuestUi ui;
        private readonly SiteScanner scanner = new SiteScanner();
        /// <summary>Places in range that were already dealt with, so the scan does not ask about them twice.</summary>
        private readonly HashSet<string> handled = new HashSet<string>();
        /// <summary>
        /// Game time before which Tick does no scan. It is set from the tick that scans, so a
        /// changed interval applies from the next scan.
        /// </summary>
        private float nextScan;

        /// <summary>
        /// The site we are offering and the player has not answered yet. One at a time: the
        /// ui asks one question. We keep scanning past it so that walking away withdraws it instead of
        /// leaving the decision pending forever.
        /// </summary>
        private string pendingKey;

        /// <summary>Hysteresis band for withdrawing a pending offer once the player walks away.</summary>
        private const float WithdrawHysteresis = 1.5f;

        /// <summary>
        /// A place refused only because its census was not yet measured or refilled is asked
        /// again after this long.
        /// </summary>
        private const float RefillRetrySeconds = 5.0f;
        /// <summary>When an unoffered site is next worth measuring again, by key.</summary>
        private readonly Dictionary<string, float> refillRetryAt = new Dictionary<string, float>();

        /// <summary>
        /// Fills a sighting's census: the creatures and full chests presently inside the place.
        /// Structures need no measurement.
        /// </summary>
        private static void Measure(SiteSighting s)
        {
            // Structures keep their census counts unset, which Describe reads as "no census"
            // through HasValue.
            if (s.Kind == SiteKind.Structure) return;
            var id = QuestEngine.SiteId(s.Prefab, s.X, s.Z);
            // All creature kinds are summed into one total; this census does not tell them apart.
            s.CensusCreatures = SiteCensus.CountAll(id).Values.Sum();
            s.CensusChests = SiteCensus.CountFullChests(id);
        }

        /// <summary>This machine's record of the places its player has visited.</summary>
        private readonly ClientQuestState client;

        /// <param name="authority">The local service whose world this controller observes.</param>
        /// <param name="client">This machine's local record of visited places.</param>
        public SiteOpportunityController(WowConfig config, AuthorityService authority, ContentRegistry content, QuestUi ui, ClientQuestState client)
        {
            this.config = config;
            this.authority = authority;
            this.content = content;
            this.ui = ui;
            this.client = client;
        }

        /// <summary>Sighting gathering is defined on the side that holds the world: only this machine
        /// may decide, and a dedicated server has no player of its own to approach anything.</summary>
        private static bool Supported =>
            GameState.InWorld && GameState.IsAuthority && !GameState.IsHeadless;

        public void Tick(float now)
        {
            var player = Player.m_localPlayer;
            // The null check must come before IsDead. Any failed condition clears the per-site
            // memory, so every place is looked at afresh once offering resumes.
            if (!Supported || player == null || player.IsDead() || !config.EnableSiteOpportunities.Value || !authority.IsRunning)
            {
                // Sites keep existing across death and absence, so this is not a loss: just stop
                // offering, and drop the per-site memory so a long session cannot grow it without
                // bound. A pending offer is withdrawn when the player is dead, so a dead player is
                // not presented with a question they cannot action.
                handled.Clear();
                // A pending offer is withdrawn from the ui and the authority only for a dead
                // player, and from the authority only while it runs.
                if (pendingKey != null && player != null && player.IsDead())
                {
                    ui.WithdrawSitePending();
                    if (authority.IsRunning) authority.WithdrawSiteForLocal(pendingKey);
                }
                // A pending prompt with no player at all (logged out) is dismissed from the screen.
                if (player == null) ui.WithdrawSitePending();
                pendingKey = null;
                return;
            }
            // Only a throttled scan runs; ticks between scans cost one comparison.
            if (now < nextScan) return;
            nextScan = now + config.SiteScanIntervalSeconds.Value;

            // Detect within the slightly wider band, so an offered site can be withheld once the
            // player really is gone rather than the instant they step a metre away.
            var radius = config.SiteDetectionRadius.Value;
            // The scan covers the detection radius plus the hysteresis band. With a radius of 20
            // it reaches 21.5 m: offers come from within 20 m, and a pending offer is withdrawn
            // only beyond 21.5 m.
            var sightings = scanner.Scan(player.transform.position, radius + WithdrawHysteresis, config.DetectWorldStructures.Value);
            var near = sightings.Where(s => s.Distance <= radius).ToList();

            // Keep the per-site memory bounded by what is actually here now.
            var inRange = new HashSet<string>(near.Select(s => s.Key));
            // Leaving range forgets a place, so walking back in may ask about it again.
            handled.RemoveWhere(k => !inRange.Contains(k));

            // Every non-structure place in range is recorded as visited.
            foreach (var s in near)
                if (s.Kind != SiteKind.Structure) client.RecordVisit(s.Key);

            // A question already asked holds the screen and is not re-decided. It stands until it
            // is answered, or withdrawn below once the player has left the place.
            if (pendingKey != null)
            {
                // The prompt has been answered or dismissed. The key is released and this same
                // scan may go on to offer another place.
                if (!ui.HasSitePending)
                {
                    // The prompt is gone from the screen: just release the pending key.
                    pendingKey = null;
                }
                // Stepped away: an answer can no longer be given, so the authority must not hold the
                // pending slot. Withdraw explicitly and stop the countdown.
                else if (!sightings.Any(s => s.Key == pendingKey))
                {
                    ui.WithdrawSitePending();
                    authority.WithdrawSiteForLocal(pendingKey);
                    Ui.ShowMessage("$wow_site_withdrawn");
                    pendingKey = null;
                }
                else
                {
                    // While the prompt stands, nothing else is offered or re-decided.
                    return;
                }
            }

            // Nearest first: only one question is asked at a time, the best one deserves it.
            foreach (var s in near.OrderBy(s => s.Distance))
            {
                if (handled.Contains(s.Key)) continue;

                // The match check comes before the busy check, so places that never have an
                // opportunity are retired even while the ui is busy.
                if (content.MatchOpportunity(s.Kind, s.Prefab) == null)
                {
                    // A place with no opportunity ever has no chance of one, so do not retain it.
                    handled.Add(s.Key);
                    continue;
                }
                // This returns rather than continuing, because nearer places would be skipped in
                // favour of farther ones.
                if (ui.IsBusy) return; // a character card or reward banner; look again in a moment

                // A place refused because its census was not measured or not refilled is measured
                // again only once its retry time has come.
                if (refillRetryAt.TryGetValue(s.Key, out var retryAt) && now < retryAt)
                    continue;
                // The census is measured just before the offer, so the authority judges
                // current counts.
                Measure(s);

                var site = authority.OfferSiteForLocal(s, out var reason);
                if (site == null)
                {
                    Log.Debug(() => $"Place {s} not offered: {reason}");
                    // Another place already holds the local player's offer slot: stop for this
                    // scan; the skipped places are asked again on the next one.
                    if (reason != null && reason.StartsWith("another place")) return;
                    // A place whose census is not yet measured or refilled is not refused for good;
                    // keep it eligible (re-measure after the refill window) rather than retaining it.
                    if (reason != null && (reason.Contains("not refilled") || reason.Contains("not measured")))
                    {
                        // With a scan at 10.0, the place is measured and asked again on the first
                        // scan at or after 15.0.
                        refillRetryAt[s.Key] = now + RefillRetrySeconds;
                        continue; // leave it unaccepted; do not enter the handled set
                    }
                    handled.Add(s.Key);
                    continue;
                }
                // An accepted offer is marked handled, so it is not offered again while the player
                // stays in range.
                handled.Add(s.Key);
                refillRetryAt.Remove(s.Key);

                content.TryGetOpportunity(site.OpportunityId, out var opportunity);
                // The callback captures this local copy, not the field, which may already hold
                // another value when the answer arrives.
                var key = site.Key;
                pendingKey = key;
                ui.ShowSitePrompt(s, opportunity, site.TimesCompleted > 0, accept =>
                {
                    // The key is cleared before answering, so the next scan does not treat the
                    // answered prompt as still pending.
                    pendingKey = null;
                    authority.AnswerSiteForLocal(key, accept);
                });
                // One question per scan: the loop stops at the first offer.
                return;
            }
        }

        /// <summary>
        /// The read-only diagnostic behind the chat command and the in-world verification: where the
        /// player is, what stands near them, and why each place is or is not offered — without asking
        /// anything or changing any state.
        /// </summary>
        public string Describe(float radius)
        {
            var player = Player.m_localPlayer;
            if (player == null) return "No local player.";
            var p = player.transform.position;
            var sb = new StringBuilder();
            var inside = Character.InInterior(p);
            sb.AppendLine($"Places within {radius:0} m of ({p.x:0},{p.z:0}){(inside ? " — inside an interior: nothing is detected here" : string.Empty)}:");
            // It still scans and reports when unsupported, so the listing works where offers never
            // run.
            if (!Supported) sb.AppendLine("  (place opportunities only run in singleplayer or for the host's own player)");

            // Structures are always listed here, whatever DetectWorldStructures says, and the
            // caller's radius replaces the configured one.
            var sightings = scanner.Scan(p, radius, true);
            if (sightings.Count == 0) sb.AppendLine("  nothing");
            foreach (var s in sightings.OrderBy(s => s.Distance))
            {
                // Measure fills only these freshly scanned sightings; the controller's pending and
                // handled state are not touched.
                Measure(s);
                var eligibility = authority.CheckSiteForLocal(s, out var opportunity);
                // The trigger mark uses the configured radius, not the radius asked for, so a
                // wider listing shows which places could actually fire.
                var inRange = s.Distance <= config.SiteDetectionRadius.Value;
                sb.AppendLine($"  {s.Kind} {s.Prefab} — {s.Distance:0.0} m{(inRange ? " (in trigger range)" : string.Empty)}");
                sb.AppendLine($"      key {s.Key}; {(opportunity != null ? $"opportunity '{opportunity.Id}'" : "no opportunity")}; {eligibility ?? "can be offered"}{(s.CensusCreatures.HasValue ? $"; holds {s.CensusCreatures} creature(s), {s.CensusChests} full chest(s)" : string.Empty)}");
            }
            // TrimEnd drops the final line break that AppendLine leaves.
            return sb.ToString().TrimEnd();
        }
    }
}
