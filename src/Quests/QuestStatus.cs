namespace WhisperOfTheWorld.Quests
{
    /// <summary>Only Offered and Active are open.</summary>
    public enum QuestStatus
    {
        Offered,
        Active,
        Completed,
        Abandoned,
        Ignored,
        Failed,
        Expired
    }
}
