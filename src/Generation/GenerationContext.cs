using System;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Quests;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.Generation
{
    // Everything the generation stages need, snapshotted once per offer. Holds read-only views;
    // generation only reads.
    public sealed class GenerationContext
    {
        public WorldContextSnapshot World { get; set; }

        public PlayerContext Player { get; set; }

        /// <summary>
        /// This value is fixed for the whole offer, so every stage reads the same instant.
        /// </summary>
        public double Now { get; set; }

        // Per-category gating.
        public Func<QuestCategory, bool> IsCategoryEnabled { get; set; }
        /// <summary>
        /// Both gates are delegates, so each query gets the answer current when it is asked, and
        /// nothing here checks them for null.
        /// </summary>
        public Func<QuestCategory, int> MaxActive { get; set; }

        // Configured recent-window length.
        public long TimeWindow { get; set; }

        // Per-player activity scaling.
        public float ActivityInfluence { get; set; }

        // Resolves a stored template id to its definition.
        public Func<string, QuestTemplate> TemplateLookup { get; set; }

        // When true, a Main objective may anchor at any discovered site.
        public bool MainAnywhere { get; set; }

        // Predicate "is this biome open?".
        public Func<string, bool> IsBiomeOpen { get; set; }

        // Maps a location id to the key the diversity terms remember it by.
        public Func<string, string> ResolveMemoryKey { get; set; }

        // Decay half-life of the player's ActivityProfile; 0 disables decay.
        public double ActivityHalfLifeSeconds { get; set; } = 3600d;
    }

    // Candidate record inside generation: one template with its accumulated weighted score.
    public sealed class CandidateResult
    {
        public QuestTemplate Template { get; set; }

        /// <summary>
        /// This starts at 0 until a stage writes it; candidates are compared by this value.
        /// </summary>
        public float Score { get; set; }
    }
}
