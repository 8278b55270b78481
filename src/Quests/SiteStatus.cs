/*
 * Six states; Offered is zero, so an unset value reads Offered.
 */
namespace WhisperOfTheWorld.Quests
{
    public enum SiteStatus
    {
        Offered,
        Accepted,
        Declined,
        Withdrawn,
        Completed,
        Failed
    }
}
