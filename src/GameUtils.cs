/*
 * Holds enums shared across the game, two colours, and three helpers: a recursive child search
 * written as an extension method, a weapon icon loader and a weapon-upgrade name builder. The last
 * two build a resource path or string ID from an enum member's name, so renaming a member changes
 * what they look up.
 */
using UnityEngine;

/// <summary>
/// Shared enums, colours and helpers of the game.
/// </summary>
public static class GameUtils
{
    // Weapons first (their order is the weapon card rarity order), then the city and the buildings.
    public enum BaseID
    {
        /// <summary>
        /// MISSILE to FLAK take the values 0 to 5, so SUPPORTCOUNT is 6, the number of weapons;
        /// CITY, FACTORY, DEPOT and NONE follow at 7 to 10.
        /// </summary>
        MISSILE = 0,
        ARTILLERY,
        LASER,
        RAILGUN,
        ROCKETS,
        FLAK,
        SUPPORTCOUNT,
        CITY,
        FACTORY,
        DEPOT,
        NONE
    }

    public enum EWeaponUpgrade
    {
        SPEED = 0,
        RELOAD,
        REGEN,
        AIR,
        GROUND,
        EXPLOSION_RADIUS,
        VISIBILITY_RADIUS,
        HEALTH,
        /// <summary>
        /// COUNT is 8, the number of upgrades listed before it.
        /// </summary>
        COUNT
    }

    public enum EConsumable
    {
        /// <summary>
        /// These five members have the same names and order as LootObject.ELootType, so both enums
        /// run 0 to 4 in step; TotalCount is 5.
        /// </summary>
        OhShit = 0,
        Pulse,
        Reload,
        Slower,
        Repair,
        TotalCount
    }

    public enum ECurrencyType
    {
        Credit,
        Gold,
        Cash,
        WatchAd,
        DailyFree,
        Achievement,
        StarReward
    }

    public enum CreditsSource
    {
        Debug,
        EnemyKill,
        MultiKillReward,
        LootReward,
        WaveNextPressed,
        ThreeStarReward,
        AchievementReward,
        Pack2Credits,
        Credits2Pack
    }

    public enum GoldSource
    {
        Debug,
        LootDrop,
        OneStarReward,
        AchievementReward,
        Pack2Gold,
        Gold2Pack,
        ConsumableDepleted
    }

    public enum ETimeType
    {
        Hours,
        Minutes,
        Seconds
    }

    public enum ELoadType
    {
        DynamicData
    }

    public enum EGameDifficulty
    {
        Normal,
        Hard,
        Insane
    }

    /// <summary>
    /// Channels run from 0 to 1 with full alpha; orange is full red with half green.
    /// </summary>
    public static readonly Color COLOR_ORANGE = new Color(1f, 0.5f, 0f, 1f);
    public static readonly Color COLOR_YELLOW = new Color(1f, 0.92f, 0.016f, 1f);

    /// <summary>
    /// First descendant with this name, depth first; inactive descendants (and what is under
    /// them) are skipped unless includeInactive. Null if none.
    /// </summary>
    public static GameObject GetChildGameObject(this GameObject fromGameObject, string withName, bool includeInactive = false)
    {
        Transform parent = fromGameObject.transform;

        for (int i = 0; i < parent.childCount; i++)
        {
            GameObject child = parent.GetChild(i).gameObject;

            if (!includeInactive && !child.activeSelf)
            {
                continue;
            }

            // A child's name is tested before its children are searched, and its whole subtree is
            // searched before the next sibling, so for children A then B, a match deep under A is
            // returned before B itself.
            if (child.name == withName)
            {
                return child;
            }

            GameObject found = child.GetChildGameObject(withName, includeInactive);

            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    public static Sprite GetGrindCardWeaponIcon(BaseID weaponID)
    {
        // Enum ToString gives the member name, so MISSILE loads Icons/MISSILE; Resources.Load
        // returns null when no sprite is at that path.
        return Resources.Load<Sprite>("Icons/" + weaponID);
    }

    /// <summary>
    /// e.g. "Artillery Health": the strings WEAPON_NAME_&lt;BaseID&gt; and UPGRADE_NAME_&lt;EWeaponUpgrade&gt;.
    /// </summary>
    public static string GetWeaponUpgradeLocalizedName(BaseID weaponID, EWeaponUpgrade weaponUpgrade)
    {
        // An unknown part comes back as its own ID, for example WEAPON_NAME_FLAK followed by a
        // space and the upgrade text.
        return LocalizationManager.Instance.GetLocalizedString("WEAPON_NAME_" + weaponID) + " "
            + LocalizationManager.Instance.GetLocalizedString("UPGRADE_NAME_" + weaponUpgrade);
    }
}
