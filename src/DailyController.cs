/*
 * Tracks when each reward type's daily pack was last opened. From those times it decides whether a
 * type can open again and how long remains. A type opens again one second after the midnight that
 * follows its stored time, so limits reset at local midnight rather than 24 hours after opening.
 * OpenDailyPack stamps the time and saves instantly. Loading takes remote data, or else a local
 * JSON file, and falls back to a reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DailyController : UnitySingleton<DailyController>
{
    /**
	 * Vars
	 */
    /// <summary>
    /// Data
    /// </summary>
    [Serializable]
    public class DailyData
    {
        /// <summary>
        /// Maps each reward type to the local time its daily was last opened; a missing key means
        /// never opened.
        /// </summary>
        private Dictionary<RewardData.ERewardType, DateTime> openedDailys;

        public Dictionary<RewardData.ERewardType, DateTime> OpenedDailys
        {
            get { return openedDailys; }
            set { openedDailys = value; }
        }

        public DailyData()
        {
            openedDailys = new Dictionary<RewardData.ERewardType, DateTime>();
        }
        /// <summary>
        /// The copy shares the same dictionary instance as the source, so changes through one show
        /// in the other.
        /// </summary>
        public DailyData(DailyData copy)
        {
            this.openedDailys = copy.openedDailys;
        }
    }

    private static bool isInitialized;
    private DailyData dynamicData;

    public DailyData DynamicData
    {
        get { return dynamicData; }
        set { dynamicData = value; }
    }

    /**
	 * Unity Functions
	 */
    public DailyController()
    {
        // Built here so the checks have a dictionary to read before any load runs.
        dynamicData = new DailyData();
    }
    public override void Awake()
    {
        base.Awake();

        if (!isInitialized)
        {
            GameObject.DontDestroyOnLoad(gameObject);
            isInitialized = true;
        }
    }

    /**
	 * Functions
	 */
    public bool CanOpenDailyForRewardType(RewardData.ERewardType type)
    {
        if (dynamicData.OpenedDailys.ContainsKey(type))
        {
            DateTime current = dynamicData.OpenedDailys[type];
            // Example: opened at 15:00 on one day gives 00:00:01 the next day; the comparison is
            // strict, so it opens just after that instant.
            DateTime nextAvailable = current.Date.AddDays(1).AddSeconds(1);
            if (nextAvailable < DateTime.Now)
            {
                return true;
            }

            return false;
        }

        // Types never opened are always available.
        return true;
    }

    public int TimeUntilNextDaily(RewardData.ERewardType type, GameUtils.ETimeType timeType)
    {
        if (dynamicData.OpenedDailys.ContainsKey(type))
        {
            DateTime current = DateTime.Now;
            DateTime opened = dynamicData.OpenedDailys[type];
            DateTime nextAvailable = opened.Date.AddDays(1).AddSeconds(1);
            if (nextAvailable > current)
            {
                // Each case returns one component of the difference, not a total: with 1 hour 30
                // minutes 1 second left, Hours gives 1, Minutes 30, Seconds 1.
                TimeSpan diff = nextAvailable.Subtract(current);
                switch (timeType)
                {
                    case GameUtils.ETimeType.Hours:
                        return diff.Hours;
                    case GameUtils.ETimeType.Minutes:
                        return diff.Minutes;
                    case GameUtils.ETimeType.Seconds:
                        return diff.Seconds;
                }
            }
        }

        // Zero comes back when the type was never opened, when the wait has passed, or for an
        // unhandled time type.
        return 0;
    }

    public void OpenDailyPack(RewardData.ERewardType type)
    {
        // Stores local time, which the checks above compare against DateTime.Now.
        DateTime timeNow = DateTime.Now;
        if (dynamicData.OpenedDailys.ContainsKey(type))
        { //Update
            dynamicData.OpenedDailys[type] = timeNow;
        }
        else
        {
            dynamicData.OpenedDailys.Add(type, timeNow);
        }
        // Saved with instant priority, unlike the queued save after a reset.
        SaveDailyData(DataController.SAVEPRIORITY.INSTANT);
    }


    public void SaveDailyData(DataController.SAVEPRIORITY priority)
    {
        UnitySingleton<DataController>.Instance.SaveDailyData(priority);
    }

    public void LoadDailyData(DailyData remoteDailyData)
    {
        //Load locally
        if(remoteDailyData == null )
        {
            // Same rule as currency loading: only FileLoadException resets, and other exceptions
            // leave dynamicData as Load set it.
            Exception exception = JsonUtils<DailyData>.Load("daily1_30.json", out dynamicData, GameUtils.ELoadType.DynamicData);
            if (exception != null && exception.GetType() == typeof(System.IO.FileLoadException))
            {
                ResetDailyData();
            }
        }
        else
        {
            dynamicData = remoteDailyData;
        }
        

    }

    public void ResetDailyData()
    {
        // Copes with a null record or dictionary, e.g. after a failed load, before clearing all
        // opened times.
        if(dynamicData == null)
        {
            dynamicData = new DailyData();
        }
        if(dynamicData.OpenedDailys == null)
        {
            dynamicData.OpenedDailys = new Dictionary<RewardData.ERewardType, System.DateTime>();
        }
        else
        {
            dynamicData.OpenedDailys.Clear();
        }
        SaveDailyData(DataController.SAVEPRIORITY.QUEUE);
    }
}
