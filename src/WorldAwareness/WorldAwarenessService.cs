/*
 * Tracks the world the local player is in. On each Tick it resets state when the player leaves a
 * world or the world UID changes. It samples the local biome on one timer and rebuilds a full
 * snapshot on another timer, or whenever a refresh is flagged. A biome or sector change publishes
 * a LocalBiomeChangedEvent and flags a refresh, and because sampling runs before the rebuild
 * check, the rebuild follows in the same Tick. Rebuild stores the captured snapshot in Current and
 * publishes it. On the authority it also compares global keys with the previous rebuild to
 * announce progression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Core.Config;
using WhisperOfTheWorld.Domain;
using WhisperOfTheWorld.Domain.Events;
using WhisperOfTheWorld.GameAdapter;

namespace WhisperOfTheWorld.WorldAwareness
{
    /// <summary>
    /// Keeps an authoritative <see cref="WorldContextSnapshot"/> live and turns biome crossings
    /// into events. The service refreshes on a short interval and on demand (invalidation).
    /// </summary>
    internal sealed class WorldAwarenessService
    {
        private readonly WowConfig config;
        private readonly EventBus bus;
        private readonly ValheimGameCatalog catalog;

        /// <summary>
        /// Reset never clears this, so snapshot numbers keep rising across worlds and characters.
        /// </summary>
        private long sequence;
        private long currentWorldUid;
        /// <summary>
        /// Both timers start at zero and Reset leaves them alone, so the first in-world Tick
        /// samples the biome and rebuilds at once.
        /// </summary>
        private float nextSnapshotAt;
        private float nextBiomeAt;
        private bool refreshRequested;
        private string refreshReason;
        private string lastLocalBiome;
        private string lastLocalSector;
        /// <summary>
        /// Null means there is no baseline yet. The first authoritative rebuild after a Reset only
        /// records keys, so keys already present on load are never announced as progression.
        /// </summary>
        private List<string> lastGlobalKeys;
        private int lastTier;
        public WorldContextSnapshot Current { get; private set; }

        public WorldAwarenessService(WowConfig config, EventBus bus, ValheimGameCatalog catalog)
        {
            this.config = config;
            this.bus = bus;
            this.catalog = catalog;
        }

        /// <summary>Flag the world and the local player for re-reading at the next tick.</summary>
        public void RequestRefresh(string reason)
        {
            refreshRequested = true;
            // A later call before the next Tick overwrites the reason, so only the last reason is
            // reported.
            refreshReason = reason;
        }

        /// <summary>Drop everything (leaving the world, switching characters or worlds).</summary>
        public void Reset()
        {
            Current = null;
            currentWorldUid = 0;
            lastLocalBiome = null;
            lastLocalSector = null;
            lastGlobalKeys = null;
            lastTier = 0;
            refreshRequested = false;
        }

        /// <summary>Called every frame from the plugin's Update.</summary>
        public void Tick(float now)
        {
            if (!GameState.InWorld)
            {
                // A world UID of zero means no world has been seen, so repeated out-of-world
                // frames do nothing.
                if (currentWorldUid != 0)
                {
                    Reset();
                }

                return;
            }

            long worldUid = ZNet.instance.GetWorldUID();
            if (worldUid != currentWorldUid)
            {
                // Reset clears refreshRequested, so RequestRefresh must come after it or the load
                // refresh would be lost.
                Reset();
                currentWorldUid = worldUid;
                RequestRefresh("world loaded");
            }

            if (now >= nextBiomeAt)
            {
                nextBiomeAt = now + config.BiomeCheckIntervalSeconds.Value;
                SampleLocalBiome();
            }

            if (refreshRequested || now >= nextSnapshotAt)
            {
                string reason = refreshRequested ? refreshReason : "interval";
                refreshRequested = false;
                nextSnapshotAt = now + config.WorldSnapshotIntervalSeconds.Value;
                Rebuild(reason);
            }
        }

        private void SampleLocalBiome()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            string biome = player.GetCurrentBiome().ToString();
            string sector = WorldReader.SafeSectorName(player.GetCurrentBiomeData());
            // A sector change inside the same biome also counts as a change and is announced.
            if (biome == lastLocalBiome && sector == lastLocalSector)
            {
                return;
            }

            string previous = lastLocalBiome;
            lastLocalBiome = biome;
            lastLocalSector = sector;

            // The stored biome is still set to None. The next real biome is therefore announced
            // with None as its previous value.
            if (biome == nameof(Heightmap.Biome.None))
            {
                return; // Early frames before the biome volumes are known; don't announce noise.
            }

            Log.Debug(() => "Local biome: " + (previous ?? "-") + " -> " + biome + " (" + sector + ")");
            bus.Publish(new LocalBiomeChangedEvent(player.GetPlayerID(), previous, biome, sector));
            RequestRefresh("local biome changed");
        }

        private void Rebuild(string reason)
        {
            try
            {
                var bosses = catalog.IsReady ? catalog.Bosses : Array.Empty<BossInfo>();
                // The pre-increment makes the first snapshot #1. The boss list stays empty until
                // the catalog is ready.
                var snapshot = WorldReader.Capture(++sequence, bosses);
                Current = snapshot;

                // Progression and its messages are authority-only.
                if (snapshot.IsAuthority)
                {
                    if (lastGlobalKeys != null)
                    {
                        // Keys containing a space are left out of the announcement but still go
                        // into the baseline. For example, before {a} and after {a, b, "c d"} gives
                        // added [b].
                        var added = ProgressionModel.AddedKeys(lastGlobalKeys, snapshot.GlobalKeys)
                            .Where(k => k.IndexOf(' ') < 0).ToList();
                        if (added.Count > 0)
                        {
                            Log.Info($"World progression: +{string.Join(", ", added)} (tier {lastTier} -> {snapshot.ProgressionTier}).");
                            bus.Publish(new WorldProgressionChangedEvent(added, lastTier, snapshot.ProgressionTier));
                        }
                    }

                    // The baseline is refreshed even when nothing was added, so each key is
                    // announced at most once while it stays present.
                    lastGlobalKeys = new List<string>(snapshot.GlobalKeys);
                    lastTier = snapshot.ProgressionTier;
                }

                Log.Debug(() => "Snapshot #" + snapshot.Sequence + " (" + reason + "): day " + snapshot.Day +
                           ", tier " + snapshot.ProgressionTier + ", players " + snapshot.Players.Count + ".");
                bus.Publish(new WorldSnapshotUpdatedEvent(snapshot, reason));
            }
            catch (Exception ex)
            {
                // Current keeps the previous snapshot and no event is published. The interval was
                // already pushed forward, so the next attempt waits unless a refresh is requested.
                Log.Error("World snapshot failed", ex);
            }
        }
    }
}
