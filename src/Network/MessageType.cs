namespace WhisperOfTheWorld.Network
{
    /// <summary>Sent as its number: client-to-server kinds are below 100, server-to-client kinds 100 and up.</summary>
    public enum MessageType
    {
        Hello = 1,
        Intent = 2,
        Claim = 3,
        RewardAck = 4,
        BossDeath = 5,
        Memory = 6,
        View = 100,
        Notice = 101,
        RewardGrant = 102
    }
}
