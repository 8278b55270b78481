namespace WhisperOfTheWorld.Network
{
    /// <summary>A player's answer to an offer, or abandoning an active quest.</summary>
    public enum IntentAction
    {
        Accept,
        Defer,
        Ignore,
        Abandon
    }
}
