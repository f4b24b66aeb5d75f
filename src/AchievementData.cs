using UnityEngine;

/// <summary>
/// One achievement (Resources/Achievements); its asset name is the achievement's ID.
/// </summary>
public class AchievementData : ScriptableObject
{
    public enum EAchievementType
    {
        None,
        Wave,
        Shots
    }

    public enum EAchievementOverride
    {
        Replace,
        Larger,
        LargerOrEqual,
        Smaller,
        SmallerOrEqual,
        Progress
    }

    public int achievementOrder;
    public string achievementNameID;
    public string achievementDescID;
    public float achievementGoal;
    public RewardData achievementReward;
    public EAchievementType achievementType;
}
