using UnityEngine;

/// <summary>
/// What a pack, achievement or challenge gives: cards and consumables (Pack) or currency.
/// </summary>
public class RewardData : ScriptableObject
{
    public enum ERewardType
    {
        Pack,
        Credit,
        Gold
    }

    public ERewardType rewardType;
    public int currencyAmount;
    public int upgradeCardAmount;
    public int consumableAmount;
    // Empty: the upgrade cards are rolled over every weapon.
    public GameUtils.BaseID[] specificWeapons = new GameUtils.BaseID[0];
    // COUNT: the upgrade is rolled.
    public GameUtils.EWeaponUpgrade specificWeaponUpgrade = GameUtils.EWeaponUpgrade.COUNT;
}
