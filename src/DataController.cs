using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Loads every controller's saved data on its first frame and writes it back on request.
/// Each Save…Data writes the controller's public data to the same file its Load… reads.
/// </summary>
public class DataController : UnitySingleton<DataController>
{
    /// <summary>
    /// INSTANT and NORMAL write at once, QUEUE on the next frame (several queued saves of one file
    /// write it once).
    /// </summary>
    public enum SAVEPRIORITY
    {
        QUEUE,
        NORMAL,
        INSTANT
    }

    private bool achievementDataLoaded = false;
    private bool currencyDataLoaded = false;
    private bool weaponDataLoaded = false;
    private bool allLoaded = false;

    private Dictionary<string, Action> queuedSaves = new Dictionary<string, Action>();

    public bool AchievementDataLoaded { get { return achievementDataLoaded; } }
    public bool CurrencyDataLoaded { get { return currencyDataLoaded; } }
    public bool WeaponDataLoaded { get { return weaponDataLoaded; } }
    public bool AllLoaded { get { return allLoaded; } }

    public override void Awake()
    {
        base.Awake();

        if (!discarded)
        {
            DontDestroyOnLoad(gameObject);
        }
    }

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        // First frame: every controller of the scene has had its Awake.
        if (!allLoaded)
        {
            LoadAll();
        }

        FlushQueuedSaves();

        return true;
    }

    public override void OnApplicationQuit()
    {
        // Saves still queued are written before the program ends.
        FlushQueuedSaves();
        base.OnApplicationQuit();
    }

    private void LoadAll()
    {
        AchievementController.Instance.LoadAchievements(null);
        AdvertismentController.Instance.LoadAdvertismentsWatched(null);
        CardsController.Instance.LoadWeaponCards(null);
        CurrencyController.Instance.LoadCurrencies(null);
        DailyController.Instance.LoadDailyData(null);
        PackController.Instance.LoadPackData(null);
        WeaponController.Instance.LoadWeaponController(null);
        UpgradeController.Instance.LoadUpgrades(null);
        ChallengeController.Instance.LoadChallenges(null);
        ConsumableController.Instance.LoadConsumables(null);

        achievementDataLoaded = true;
        currencyDataLoaded = true;
        weaponDataLoaded = true;
        allLoaded = true;
    }

    public void SaveAchievementData(SAVEPRIORITY priority)
    {
        Save("achievements1_21.json", AchievementController.Instance.Achievements, priority);
    }

    public void SaveAdvertismentData(SAVEPRIORITY priority)
    {
        Save("watchedads1_21.json", AdvertismentController.Instance.WatchedAds, priority);
    }

    public void SaveCardData(SAVEPRIORITY priority)
    {
        Save("weaponcards1_21.json", CardsController.Instance.WeaponCards, priority);
    }

    public void SaveCurrencyData(SAVEPRIORITY priority)
    {
        Save("currency1_21.json", CurrencyController.Instance.Currency, priority);
    }

    public void SaveDailyData(SAVEPRIORITY priority)
    {
        Save("daily1_30.json", DailyController.Instance.DynamicData, priority);
    }

    public void SavePackData(SAVEPRIORITY priority)
    {
        Save("packdata1_21.json", PackController.Instance.PackSave, priority);
    }

    public void SaveWeaponData(SAVEPRIORITY priority)
    {
        Save("weaponcontroller1_21.json", WeaponController.Instance.UnlockedWeapons, priority);
    }

    public void SaveUpgradeData(SAVEPRIORITY priority)
    {
        Save("upgrades1_21.json", UpgradeController.Instance.Upgrades, priority);
    }

    public void SaveChallengeData(SAVEPRIORITY priority)
    {
        Save("challenges1_21.json", ChallengeController.Instance.Challenges, priority);
    }

    public void SaveConsumableData(SAVEPRIORITY priority)
    {
        Save("consumables1_21.json", ConsumableController.Instance.Consumables, priority);
    }

    /// <summary>
    /// The controller's live data object is kept, so a queued save writes its latest state.
    /// </summary>
    private void Save<T>(string file, T data, SAVEPRIORITY priority)
    {
        Action save = () => JsonUtils<T>.Save(file, data, false);

        if (priority == SAVEPRIORITY.QUEUE)
        {
            queuedSaves[file] = save;
        }
        else
        {
            queuedSaves.Remove(file);
            save();
        }
    }

    private void FlushQueuedSaves()
    {
        List<Action> saves = new List<Action>(queuedSaves.Values);
        queuedSaves.Clear();

        for (int i = 0; i < saves.Count; i++)
        {
            saves[i]();
        }
    }
}
