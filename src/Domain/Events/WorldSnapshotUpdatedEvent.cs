/*
 * Pairs a captured WorldContextSnapshot with a free-text reason for the capture. Both are set once
 * in the constructor and are read-only afterwards.
 */
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.Domain.Events
{
    /// <summary>A new world snapshot was taken.</summary>
    internal sealed class WorldSnapshotUpdatedEvent
    {
        public WorldContextSnapshot Snapshot { get; }
        public string Reason { get; }

        public WorldSnapshotUpdatedEvent(WorldContextSnapshot snapshot, string reason)
        {
            Snapshot = snapshot;
            Reason = reason;
        }
    }
}
