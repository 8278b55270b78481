using System;
using WhisperOfTheWorld.Content.Models;

namespace WhisperOfTheWorld.Quests;

/// <summary>The outside hooks. Every delegate has a default, so the settings work without a
/// game running.</summary>
public sealed class EngineSettings
{
    /// <summary>Where a place of the requested biome is, if one can be found nearby.</summary>
    public Func<string, float, float, Func<SiteSighting, bool>, SiteSighting> FindSite { get; set; }

    /// <summary>Whether a creature's prefab is known to be loaded.</summary>
    public Func<string, bool> CreatureExists { get; set; }

    /// <summary>Whether the quest layer is running at all.</summary>
    public Func<bool> Enabled { get; set; } = () => true;

    /// <summary>
    /// Every category is on unless overridden.
    /// </summary>
    public Func<QuestCategory, bool> CategoryEnabled { get; set; } = _ => true;

    /// <summary>
    /// Default of one active quest per category.
    /// </summary>
    public Func<QuestCategory, int> MaxActive { get; set; } = _ => 1;

    /// <summary>
    /// Default 300 game seconds, six intervals per default day.
    /// </summary>
    public Func<double> OfferIntervalSeconds { get; set; } = () => 300;

    public Func<double> MainOfferDelaySeconds { get; set; } = () => 0;

    public Func<bool> MainOfferAnywhere { get; set; } = () => false;

    /// <summary>
    /// One day at the default SecondsPerDay.
    /// </summary>
    public Func<double> OfferTtlSeconds { get; set; } = () => 1800;

    /// <summary>How long a turned-down offer stays out of sight, game seconds.</summary>
    public Func<double> IgnoreCooldownSeconds { get; set; } = () => 3600;

    public Func<double> AbandonCooldownSeconds { get; set; } = () => 1800;

    /// <summary>
    /// A default day of 1800 game seconds, the same as the default offer lifetime and abandon
    /// cooldown.
    /// </summary>
    public Func<double> SecondsPerDay { get; set; } = () => 1800;

    public Func<float> ActivityInfluence { get; set; } = () => 0.5f;

    /// <summary>
    /// Default 3600 seconds, two default days.
    /// </summary>
    public Func<double> ActivityHalfLifeSeconds { get; set; } = () => 3600;

    public Func<bool> SiteOpportunitiesEnabled { get; set; } = () => true;

    /// <summary>
    /// 5400 seconds is three default days.
    /// </summary>
    public Func<double> SiteDeclineCooldownSeconds { get; set; } = () => 5400;

    public Func<double> SiteMinGapSeconds { get; set; } = () => 120;

    /// <summary>
    /// 9000 seconds is five default days, the same as RumorTtlSeconds.
    /// </summary>
    public Func<double> SiteRepeatSeconds { get; set; } = () => 9000;

    public Func<float> SiteRepopulatedShare { get; set; } = () => 0.5f;

    /// <summary><c>null</c> for none.</summary>
    public Func<string, string> BiomeRequiredKey { get; set; } = _ => null;

    /// <summary>
    /// Off by default.
    /// </summary>
    public Func<bool> PerCharacterProgression { get; set; } = () => false;

    public Func<float> ContractMaxDistance { get; set; } = () => 3000f;

    public Func<bool> EchoPlacesEnabled { get; set; } = () => false;

    /// <summary>
    /// Same default as SiteDeclineCooldownSeconds, three default days.
    /// </summary>
    public Func<double> EchoPlaceCooldownSeconds { get; set; } = () => 5400;

    /// <summary>Whether falls are ever echoed.</summary>
    public Func<bool> EchoFallsEnabled { get; set; } = () => false;

    /// <summary>How long after a character's own death their own echo of it comes up, in game
    /// seconds.</summary>
    public Func<double> EchoFallDelaySeconds { get; set; } = () => 600;

    /// <summary>
    /// Rumors are off by default, like both echo switches.
    /// </summary>
    public Func<bool> RumorsEnabled { get; set; } = () => false;

    public Func<double> RumorIntervalSeconds { get; set; } = () => 3600;

    /// <summary>
    /// Five default days.
    /// </summary>
    public Func<double> RumorTtlSeconds { get; set; } = () => 9000;

    public Func<float> RumorMaxDistance { get; set; } = () => 2500f;

    /// <summary>Creature prefabs carrying the boss star.</summary>
    public Func<string, bool> IsBossToken { get; set; } = _ => false;

    /// <summary>Multiplier for item rewards.</summary>
    public Func<float> ItemRewardMultiplier { get; set; } = () => 1;

    public Func<int> MaxRewardAmount { get; set; } = () => 200;

    public Func<bool> SkillRewardsEnabled { get; set; } = () => true;

    /// <summary>Multiplier on every skill experience reward, default 1.</summary>
    public Func<float> SkillRewardMultiplier { get; set; } = () => 1;

    /// <summary>Ceiling on the skill levels one reward can mint, default 2.</summary>
    public Func<float> MaxSkillLevelsPerReward { get; set; } = () => 2;

    public Func<bool> AdaptiveSkillRewards { get; set; } = () => true;

    /// <summary>
    /// On by default, like CountPreviousBossDefeats.
    /// </summary>
    public Func<bool> BossCreditByParticipation { get; set; } = () => true;

    public Func<bool> CountPreviousBossDefeats { get; set; } = () => true;

    /// <summary>Whether boss defeats pay skill levels. Off by default.</summary>
    public Func<bool> BossKillRewardsEnabled { get; set; } = () => false;

    /// <summary>Skill levels for the first recorded defeat, by the player's own recorded defeat
    /// order.</summary>
    public Func<int, float> BossFirstKillLevels { get; set; } = order => 1f;

    /// <summary>Multiplier on the first-kill base for the second recorded defeat.</summary>
    public Func<float> BossSecondKillFraction { get; set; } = () => 0.25f;

    /// <summary>The same multiplier for every defeat after the second.</summary>
    public Func<float> BossLaterKillFraction { get; set; } = () => 0.1f;

    public Func<float> BossSecondSkillShare { get; set; } = () => 0.5f;

    /// <summary>The most levels one boss kill can mint.</summary>
    public Func<float> BossKillMaxLevels { get; set; } = () => 10f;

    /// <summary>
    /// A skill name as a string; default Clubs.
    /// </summary>
    public Func<string> BossKillFallbackSkill { get; set; } = () => "Clubs";
}
