namespace WhisperOfTheWorld.Network
{
    /// <summary>What a client reports it did or saw.</summary>
    public enum ClaimKind
    {
        Kill,
        Death,
        Gather,
        Craft,
        Build,
        Explore,
        SiteCensus,
        SitePresence,
        Echo,
        MarkedDeath,
        SiteDeath,
        ChestOpened
    }
}
