using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BaseID = GameUtils.BaseID;
using EWeaponUpgrade = GameUtils.EWeaponUpgrade;

/// <summary>
/// Keeps the saved upgrade level (0..10) of every weapon upgrade and answers the rank of a weapon.
/// </summary>
public class UpgradeController : UnitySingleton<UpgradeController>
{
    private static bool isInitialized;

    /// <summary>
    /// Static, so the levels outlive this instance and are shared across scenes.
    /// </summary>
    private static Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>> upgrades;

    public Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>> Upgrades
    {
        get { return upgrades; }
        set { upgrades = value; }
    }

    public override void Awake()
    {
        base.Awake();

        if (!isInitialized)
        {
            DontDestroyOnLoad(gameObject);
            isInitialized = true;
        }
    }

    public int GetWeaponUpgradeLevel(BaseID weaponID, EWeaponUpgrade weaponUpgrade)
    {
        return upgrades[weaponID][weaponUpgrade];
    }

    /// <summary>
    /// Going from level i to i+1 costs i+1 cards.
    /// </summary>
    public int GetAmountOfCardsPerLvl(int level)
    {
        return level + 1;
    }

    /// <summary>
    /// The sum of the weapon's upgrade levels, each capped at lvlLimit when it is not negative.
    /// </summary>
    public int GetWeaponRankLevel(BaseID weaponID, int lvlLimit)
    {
        int rank = 0;

        for (int i = 0; i < (int)EWeaponUpgrade.COUNT; i++)
        {
            int level = upgrades[weaponID][(EWeaponUpgrade)i];
            rank += lvlLimit >= 0 ? Mathf.Min(level, lvlLimit) : level;
        }

        return rank;
    }

    public Sprite GetWeaponRankIcon(BaseID weaponID, int lvlLimit)
    {
        return Resources.Load<Sprite>("Ranks/Rank" + GetWeaponRankLevel(weaponID, lvlLimit));
    }

    public void SaveUpgrades(DataController.SAVEPRIORITY priority)
    {
        UnitySingleton<DataController>.Instance.SaveUpgradeData(priority);
    }

    public void LoadUpgrades(Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>> remoteUpgrades)
    {
        if (remoteUpgrades == null)
        {
            Exception error = JsonUtils<Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>>>.Load("upgrades1_21.json", out upgrades, GameUtils.ELoadType.DynamicData);

            // Only a FileLoadException resets to level 0 everywhere.
            if (error != null && error.GetType() == typeof(FileLoadException))
            {
                ResetUpgrades();
            }
        }
        else
        {
            upgrades = remoteUpgrades;
        }
    }

    /// <summary>
    /// Level 0 for every upgrade of every weapon, saved.
    /// </summary>
    public void ResetUpgrades()
    {
        upgrades = new Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>>();

        for (int i = 0; i < (int)BaseID.SUPPORTCOUNT; i++)
        {
            upgrades[(BaseID)i] = new Dictionary<EWeaponUpgrade, int>();

            for (int j = 0; j < (int)EWeaponUpgrade.COUNT; j++)
            {
                upgrades[(BaseID)i][(EWeaponUpgrade)j] = 0;
            }
        }

        SaveUpgrades(DataController.SAVEPRIORITY.QUEUE);
    }
}
