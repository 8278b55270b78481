namespace WhisperOfTheWorld.Core.Config
{
    /// <summary>Who gets a boss kill's credit.</summary>
    public enum BossCreditMode
    {
        /// <summary>Players near the boss when it falls.</summary>
        Participation,
        /// <summary>Everyone with the quest active.</summary>
        World
    }
}
