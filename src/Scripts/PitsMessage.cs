/*
 * Picks a single upsell message in fixed priority and hides itself when none applies. First it
 * scans bikes 2 to 7 for the first one that is neither bought nor unlocked by its "bike" + index
 * achievement. Then it checks, in order: nothing bought at all, a locked bike, the pro colors
 * pack, and the bike numbers pack.
 */
using UnityEngine;


public class PitsMessage : MonoBehaviour
{
    public UILabel titleLabel;
    public UILabel descriptionLabel;

    public void SetupMessage()
    {
        // 0 means "no locked bike found", because the scan starts at index 2 and can never store
        // 0.
        int firstLockedBike = 0;
        for (int i = 2; i < 8; i++)
        {
            bool bought = MonoSingleton<Purchases>.instance.IsBikePurchased(i);
            
            Achievements.Achievement bikeAchievement = MonoSingleton<AchievementSystem>.instance.GetAchievement("bike" + i);
            if (!bought && !bikeAchievement.unlocked)
            {
                //first bike that is neither bought or unlocked by achievements
                firstLockedBike = i;
                break;
            }
        }

        // The ad message wins even when a locked bike was found, because it is checked first.
        if (!MonoSingleton<Purchases>.instance.HasBoughtAnything())
        {
            this.titleLabel.text = "Tired of the pop-up ads?";
            this.descriptionLabel.text = "Buy anything to remove them!";
        }
        else if (firstLockedBike < 8  && firstLockedBike != 0)
        {
            this.titleLabel.text = "Need more speed?";
            // Converts to one-based: if index 4 is the first locked bike, the text reads "Purchase
            // bike #5!".
            this.descriptionLabel.text = "Purchase bike #" + (firstLockedBike+1) + "!";
        }
        else if (!MonoSingleton<Purchases>.instance.IsCustomizeItemPurchased("pro colors"))
        {
            this.titleLabel.text = "Your bike's looking a little bland!";
            this.descriptionLabel.text = "Buy the Pro Colors pack!";
        }
        else if (!MonoSingleton<Purchases>.instance.IsCustomizeItemPurchased("bike numbers"))
        {
            this.titleLabel.text = "Want to be more unique?";
            this.descriptionLabel.text = "Buy the Bike Numbers!";
        }
        else
        {
            // Everything is owned, so the message object is hidden instead of shown empty.
            this.gameObject.SetActive(false);
        }
    }
}
