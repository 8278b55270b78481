namespace WhisperOfTheWorld.Domain.Events
{
    /// <summary>The local player entered another biome or sector.</summary>
    internal sealed class LocalBiomeChangedEvent
    {
        public long PlayerId { get; }
        /// <summary>Null on the first sample.</summary>
        public string PreviousBiome { get; }
        public string Biome { get; }
        public string Sector { get; }

        public LocalBiomeChangedEvent(long playerId, string previousBiome, string biome, string sector)
        {
            PlayerId = playerId;
            PreviousBiome = previousBiome;
            Biome = biome;
            Sector = sector;
        }
    }
}
