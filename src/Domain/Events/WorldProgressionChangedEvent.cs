/*
 * An immutable event that carries a list of added keys and the tier before and after the change.
 * The list is stored by reference, so later changes to it show through the event.
 */
using System.Collections.Generic;

namespace WhisperOfTheWorld.Domain.Events
{
    /// <summary>New global keys appeared in the world (authority only).</summary>
    internal sealed class WorldProgressionChangedEvent
    {
        public List<string> AddedKeys { get; }
        public int PreviousTier { get; }
        public int Tier { get; }

        public WorldProgressionChangedEvent(List<string> addedKeys, int previousTier, int tier)
        {
            AddedKeys = addedKeys;
            PreviousTier = previousTier;
            Tier = tier;
        }
    }
}
