/*
 * A two-value status whose default, zero, is Pending.
 */
namespace WhisperOfTheWorld.Quests
{
    public enum LedgerStatus
    {
        Pending,
        Delivered
    }
}
