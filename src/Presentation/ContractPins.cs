using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Presentation
{
    /// <summary>
    /// Map beacons for active, normalised quests and unaccepted rumors. These
    /// are deliberately ordinary client-side map pins rather than new world
    /// objects: they are present/connected-peer only and disappear when the
    /// server snapshot loses the quest pin (including completion/release).
    /// </summary>
    internal sealed class ContractPins : IDisposable
    {
        private const float RetrySeconds = 2f;
        private readonly ClientQuestState state;
        private readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);
        private Minimap minimapOfPins;
        private bool dirty = true;
        private float nextSync;

        public ContractPins(ClientQuestState state)
        {
            this.state = state;
            state.ViewChanged += MarkDirty;
        }

        public void Dispose()
        {
            state.ViewChanged -= MarkDirty;
            Clear();
        }

        private void MarkDirty()
        {
            dirty = true;
        }

        public void Tick(float now)
        {
            // Rebuilds happen only after a view change, and at most once per RetrySeconds.
            if (!dirty || now < nextSync)
            {
                return;
            }

            // The next sync time is set before the minimap check. While the minimap is missing or
            // the game is headless, dirty stays true and the rebuild is retried every
            // RetrySeconds.
            nextSync = now + RetrySeconds;
            Minimap minimap = Minimap.instance;
            if (minimap == null || GameState.IsHeadless)
            {
                return;
            }

            // Pins live on the minimap. If it is replaced, forget the old
            // pins and rebuild on the new one. One reference covers both
            // big and small maps.
            if (minimapOfPins != minimap)
            {
                pins.Clear();
                minimapOfPins = minimap;
            }

            var wanted = new Dictionary<string, (Vector3 pos, Minimap.PinType type, string name)>(StringComparer.Ordinal);
            // A null view counts as empty, so every pin is removed.
            foreach (QuestView q in state.View?.Quests ?? new List<QuestView>())
            {
                // Only active quests with a complete pin position get a beacon.
                if (q.Status != QuestStatus.Active || !q.PinX.HasValue || !q.PinZ.HasValue)
                {
                    continue;
                }

                // Only x and z come from the quest; height is always 0. If an instance id appears
                // twice, the last entry wins.
                wanted[q.InstanceId] = (new Vector3(q.PinX.Value, 0f, q.PinZ.Value), Minimap.PinType.Icon3, Ui.Localize(q.TitleKey));
            }

            foreach (RumorView r in state.View?.Rumors ?? new List<RumorView>())
            {
                // The "rumor:" prefix gives a rumor its own key, so a rumor and a quest with the
                // same id get separate pins.
                wanted["rumor:" + r.SiteId] = (new Vector3(r.X, 0f, r.Z), Minimap.PinType.Icon2, Ui.Localize("$wow_rumor_pin_name " + r.TitleKey));
            }

            // The keys are copied with ToList first, because removing from pins while enumerating
            // its keys would throw.
            foreach (string id in pins.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
            {
                minimap.RemovePin(pins[id]);
                pins.Remove(id);
            }

            // A key that already has a pin keeps that pin unchanged, so a new position or title
            // under the same key is not redrawn.
            foreach (KeyValuePair<string, (Vector3 pos, Minimap.PinType type, string name)> w in wanted.Where(w => !pins.ContainsKey(w.Key)))
            {
                pins[w.Key] = minimap.AddPin(w.Value.pos, w.Value.type, w.Value.name, false, false, 0L, default(Splatform.PlatformUserID));
                Log.Info($"Map pin '{w.Key}' at ({w.Value.pos.x:0}, {w.Value.pos.z:0}).");
            }
            // Cleared only after a full pass, so an early return leaves a retry pending.
            dirty = false;
        }

        private void Clear()
        {
            Minimap minimap = Minimap.instance;
            // Pins are removed only from the minimap that holds them. Otherwise they are just
            // forgotten.
            if (minimap != null && minimap == minimapOfPins)
            {
                foreach (Minimap.PinData pin in pins.Values)
                {
                    minimap.RemovePin(pin);
                }
            }

            pins.Clear();
        }
    }
}
