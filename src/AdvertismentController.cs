/*
 * Shows rewarded ads through the analytics engagement service and enforces a cooldown per reward
 * type. RequestAdvertisment stores the caller's close handler and asks for an engagement at a
 * decision point; on success OpenRewardAd builds and shows the ad, wiring that handler to its
 * close event. The static watchedAds map holds, per reward type, the UTC time when the next ad
 * becomes allowed. WatchedAd moves that time 20 minutes ahead and saves at once, and the read
 * methods use the map directly, so LoadAdvertismentsWatched must run first.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System;
using DeltaDNAAds;

public class AdvertismentController : UnitySingleton<AdvertismentController> {


	Action<DeltaDNA.Engagement> watchSmartAd;
	Action<Exception> smartAdException;
	Action<bool> onRewardAdClosedHandler;

    static Dictionary<RewardData.ERewardType, DateTime> watchedAds;
    [HideInInspector]
    public Dictionary<RewardData.ERewardType, DateTime> WatchedAds { get => watchedAds; set => watchedAds = value; }

    static bool isInitialized;

	public override void Awake()
	{
        base.Awake();

        if(isInitialized == false)
        {
            DontDestroyOnLoad(gameObject);
            isInitialized = true;
        }


        // Bound once, so every engagement request passes the same two delegates.
        this.watchSmartAd = this.OpenRewardAd;
		this.smartAdException = this.RewardAdException;
	}

    public void RequestAdvertisment(Action<bool> rewardAdClosedHandler, string decisionPoint)
	{
		DeltaDNA.Engagement engagement = new DeltaDNA.Engagement(decisionPoint);
        // Only the latest handler is kept; a second request before the ad opens replaces it.
        this.onRewardAdClosedHandler = rewardAdClosedHandler;
		DeltaDNA.DDNA.Instance.RequestEngagement(engagement, watchSmartAd, smartAdException );
	}
    
	void OnRewardedAdOpenedHandler()
	{
		Debug.Log("Rewarded Ad opened its ad.");
	}

	void OnRewardedAdFailedToOpenHandler( 
		string reason)
	{
		Debug.Log("Rewarded Ad failed to open its ad: " + reason);
	}

	void OpenRewardAd( DeltaDNA.Engagement engagement )
	{
		RewardedAd rewardedAd = RewardedAd.Create(engagement);

		// A null ad means the engagement declined to show one, and the close handler is then never
		// called.
		if (rewardedAd != null)
		{
			rewardedAd.OnRewardedAdOpened += OnRewardedAdOpenedHandler;
			rewardedAd.OnRewardedAdFailedToOpen += OnRewardedAdFailedToOpenHandler;
            rewardedAd.OnRewardedAdClosed += this.onRewardAdClosedHandler;

            rewardedAd.Show();
		}
		else
		{
			Debug.Log("Engage disabled the rewarded ad from showing.");
		}
	}

	void RewardAdException(Exception exception)
	{
		Debug.Log("Engage encountered an error: " + exception.Message);
	}

    public bool AdvertismentReady()
    {
        // Requires both an available rewarded ad and some network reachability.
        return DDNASmartAds.Instance.IsRewardedAdAvailable() && Application.internetReachability != NetworkReachability.NotReachable;
    }



    public void SaveAdvertismentsWatched(DataController.SAVEPRIORITY priority)
	{
        UnitySingleton<DataController>.Instance.SaveAdvertismentData(priority);
	}

    public bool CanWatchAdForRewardType(RewardData.ERewardType type)
    {
        // No entry means no ad was watched yet for this type; otherwise an ad is allowed once the
        // stored time is now or past.
        if(watchedAds.ContainsKey(type) == true)
        {
            DateTime adTime = watchedAds[type];

            if(adTime <= DateTime.UtcNow)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// Returns only the minutes or seconds component of the remaining span, e.g. 14 or 30 with
    /// 14m30s left. It returns 0 with no entry or another time type, and negative values once the
    /// time has passed.
    /// </summary>
    public int TimeUntilAdCanBeWatched(RewardData.ERewardType type, GameUtils.ETimeType timeType)
    {
        if (watchedAds.ContainsKey(type) == true)
        {
            DateTime adTime = watchedAds[type];
            TimeSpan timeSpan = adTime.Subtract(DateTime.UtcNow);
            if(timeType == GameUtils.ETimeType.Minutes)
            {
                return timeSpan.Minutes;
            }
            else if(timeType == GameUtils.ETimeType.Seconds)
            {
                return timeSpan.Seconds;
            }
        }
        return 0;
    }

    public void WatchedAd(RewardData.ERewardType type)
    {
        DateTime adTime = DateTime.UtcNow;
        adTime = adTime.AddMinutes(20);

        if (watchedAds.ContainsKey(type) == true)
        {
            watchedAds[type] = adTime;
        }
        else
        {
            watchedAds.Add(type, adTime);
        }

       // Saved instantly, whereas a reset only queues its save.
       SaveAdvertismentsWatched(DataController.SAVEPRIORITY.INSTANT);
    }

    public void LoadAdvertismentsWatched(Dictionary<RewardData.ERewardType, DateTime> remoteAdvertisments)
    {
        if(remoteAdvertisments == null)
        {
            // A FileLoadException resets the map to empty and queues a save; other outcomes keep
            // whatever Load wrote to watchedAds.
            Exception exception = JsonUtils<Dictionary<RewardData.ERewardType, DateTime>>.Load("watchedads1_21.json", out watchedAds, GameUtils.ELoadType.DynamicData);
            if (exception != null && exception.GetType() == typeof(FileLoadException))
            {
                ResetAdvertismentsWatched();
            }
        }
        else
        {
            watchedAds = remoteAdvertisments;
        }      
    }

    public void ResetAdvertismentsWatched()
    {
        if(watchedAds == null)
        {
            watchedAds = new Dictionary<RewardData.ERewardType, DateTime>();
        }
        else
        {
            watchedAds.Clear();
        }
        
        this.SaveAdvertismentsWatched(DataController.SAVEPRIORITY.QUEUE);
    }
}
