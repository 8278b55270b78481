/*
 * A plain enum with default numbering: Biome is 0 and each later member is one more.
 */
namespace WhisperOfTheWorld.Quests
{
    /// <summary>What a chronicle line records.</summary>
    public enum ChronicleKind
    {
        Biome,
        Boss,
        Cleared,
        MainDone,
        KillMilestone,
        ExploreMilestone,
        EchoPlace,
        EchoFall,
        Rumor,
        RumorFound
    }
}
