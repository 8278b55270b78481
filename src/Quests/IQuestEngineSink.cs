namespace WhisperOfTheWorld.Quests
{
    /// <summary>Where the engine sends what players must be told or given.</summary>
    public interface IQuestEngineSink
    {
        /// <summary>A player's quests changed and their view is due.</summary>
        void PlayerChanged(long playerId);

        /// <summary>A message for one player; center for the screen's middle, progress for a progress line.</summary>
        void Notice(long playerId, string text, bool center, bool progress = false);

        /// <summary>A reward entered the ledger and waits to be delivered.</summary>
        void RewardIssued(LedgerEntry entry);
    }
}
