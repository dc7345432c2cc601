// Stand-in for the ad networks' SDKs that AdManager drives (AppLovin, Chartboost, Unity Ads, Fuseboxx; not available here):
// a network starts and takes load requests, but never gets an ad or a rewarded video, so nothing is ever shown.
using System;

namespace Ads
{
    public class AdNetwork
    {
        public readonly string name;

        public AdNetwork(string name) { this.name = name; }

        public bool hasInterstitial { get { return false; } }
        public bool hasRewardedVideo { get { return false; } }

        public void Start() { }

        public void LoadRewardedVideo() { }

        public void ShowInterstitial(string location, Action onClosed)
        {
            throw new InvalidOperationException(name + " has no ad to show at " + location + ".");
        }

        public void ShowRewardedVideo(Action<bool> onFinished)
        {
            throw new InvalidOperationException(name + " has no rewarded video to show.");
        }
    }
}
