/*
 * Warns the local player that a biome they just entered is locked behind a boss key they lack. The
 * constructor subscribes OnBiomeChanged to the bus, and Dispose ends that subscription. Each event
 * must pass, in order, a present non-headless player outside interiors, a configured key not yet
 * held, and a per-biome cooldown before the message is shown and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Core.Config;
using WhisperOfTheWorld.Domain;
using WhisperOfTheWorld.Domain.Events;
using WhisperOfTheWorld.GameAdapter;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.Presentation
{
    /// <summary>Tells the local player, when entering a biome whose required boss key is missing, which boss
    /// gates it — at most once per biome every few minutes.</summary>
    internal sealed class BiomeGateNotifier : IDisposable
    {
        /// <summary>
        /// Compared against Time.realtimeSinceStartup, so the cooldown runs in real seconds and is
        /// not affected by Time.timeScale.
        /// </summary>
        private const float RepeatSeconds = 300f;

        private readonly WowConfig config;
        private readonly ValheimGameCatalog catalog;
        private readonly IDisposable subscription;
        private readonly ClientQuestState client;
        /// <summary>
        /// Maps each biome to the real time of its last notice, ignoring case; entries are
        /// overwritten, never removed.
        /// </summary>
        private readonly Dictionary<string, float> lastShown = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public BiomeGateNotifier(WowConfig config, ValheimGameCatalog catalog, EventBus bus, ClientQuestState client)
        {
            this.config = config;
            this.catalog = catalog;
            this.client = client;
            subscription = bus.Subscribe<LocalBiomeChangedEvent>(OnBiomeChanged);
        }

        public void Dispose()
        {
            subscription.Dispose();
        }

        private void OnBiomeChanged(LocalBiomeChangedEvent e)
        {
            Player player = Player.m_localPlayer;
            // Interiors are skipped so entering and leaving dungeons does not repeat the notice.
            if (player == null || GameState.IsHeadless || Character.InInterior(player.transform.position))
            {
                return;
            }

            // A null key means no boss gates this biome, so nothing is shown.
            string key = config.RequiredKeyForBiome(e.Biome);
            if (key == null)
            {
                return;
            }

            // A per-character view decides by this character's own progress; otherwise the world's global
            // key decides.
            PlayerQuestView view = client.View;
            // The && binds before ?:, so a null view falls through to the global-key check; if
            // ZoneSystem.instance is also null, the key counts as missing and the notice goes
            // ahead.
            if (view != null && view.PerCharacter
                ? view.Progress.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                : ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key))
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Example: a notice shown at 100 s and a re-entry at 350 s gives 250 < 300, so it is
            // suppressed; a re-entry at 401 s shows it again.
            if (lastShown.TryGetValue(e.Biome, out float last) && now - last < RepeatSeconds)
            {
                return;
            }

            lastShown[e.Biome] = now;
            // With no boss whose GlobalKey matches, the raw key itself is localized as the boss
            // name.
            BossInfo boss = catalog.Bosses.FirstOrDefault(b => string.Equals(b.GlobalKey, key, StringComparison.OrdinalIgnoreCase));
            Ui.ShowMessage(Ui.Localize("$wow_msg_biome_locked")
                .Replace("{boss}", Ui.Localize(boss?.NameToken ?? key))
                .Replace("{biome}", Ui.Localize(Ui.BiomeToken(e.Biome))), true);
            Log.Info("Entered locked biome " + e.Biome + ": needs '" + key + "'.");
        }

    }
}
