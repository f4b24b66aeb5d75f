// Stand-in for the DeltaDNA SmartAds service (not available here; this is not the real SDK): an ad
// is available while the device is online, and a shown ad runs to its end at once.
using System;
using DeltaDNA;
using UnityEngine;

namespace DeltaDNAAds
{
    public class DDNASmartAds : Singleton<DDNASmartAds>
    {
        public bool IsRewardedAdAvailable() { return Application.internetReachability != NetworkReachability.NotReachable; }
    }

    public class RewardedAd
    {
        public event Action OnRewardedAdOpened;
        public event Action<string> OnRewardedAdFailedToOpen;
        public event Action<bool> OnRewardedAdClosed;

        public static RewardedAd Create(Engagement engagement) { return new RewardedAd(); }

        // Opened, then closed as watched to the end; offline it fails to open.
        public void Show()
        {
            if (!DDNASmartAds.Instance.IsRewardedAdAvailable())
            {
                OnRewardedAdFailedToOpen?.Invoke("No ad available.");
                return;
            }
            OnRewardedAdOpened?.Invoke();
            OnRewardedAdClosed?.Invoke(true);
        }
    }
}
