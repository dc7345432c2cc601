using System;
using System.Collections.Generic;
using System.Linq;
using Achievements;

/* The bike and rider parts won in PvP: each reward achievement lists its parts as "BikePart:skinId"
 * rewards. Equipping one puts those parts on the player's skin; equipping again takes them off.
 */
public static class PvPRewards
{
	// The rewards won in PvP (the other reward achievements, e.g. the golden frame, are equipped the same way).
	public static IEnumerable<string> rewards
	{
		get { return MonoSingleton<AchievementSystem>.instance.GetAchievements().Where(a => a.id.StartsWith("pvpreward_") && GetParts(a).Count > 0).Select(a => a.id); }
	}

	public static string GetSpriteName(Achievement achievement)
	{
		return achievement.icon;
	}

	public static bool IsEquipped(Achievement achievement)
	{
		List<KeyValuePair<BikePart, int>> parts = GetParts(achievement);
		PlayerSkin skin = PublicProfile.GetMe().playerSkin;
		return parts.Count > 0 && parts.All(p => skin.GetOverride(p.Key) == p.Value);
	}

	public static bool CanEquip(Achievement achievement)
	{
		return achievement.unlocked && GetParts(achievement).Count > 0;
	}

	public static bool CanEquipWithMessage(Achievement achievement)
	{
		if (CanEquip(achievement))
			return true;
		Alert.Show(Language.Get("UNLOCKEDDIVISION_LOCKED"), Alert.Type.Ok);
		return false;
	}

	public static void ToggleEquip(Achievement achievement, Pits pits = null)
	{
		bool equip = !IsEquipped(achievement);
		PublicProfile me = PublicProfile.GetMe();
		foreach (KeyValuePair<BikePart, int> part in GetParts(achievement))
		{
			if (equip)
				me.playerSkin.SetOverride(part.Key, part.Value);
			else
				me.playerSkin.RemoveOverride(part.Key);
		}
		me.UpdateModificationDateAndSave();
		if (pits != null)
		{
			pits.RefreshBikeSkins();
			pits.RefreshEquipedItemsStatus();
		}
	}

	private static List<KeyValuePair<BikePart, int>> GetParts(Achievement achievement)
	{
		var parts = new List<KeyValuePair<BikePart, int>>();
		foreach (string reward in achievement.rewards)
		{
			string[] split = reward.Split(':');
			BikePart part;
			int id;
			if (split.Length == 2 && Enum.TryParse(split[0], true, out part) && int.TryParse(split[1], out id))
				parts.Add(new KeyValuePair<BikePart, int>(part, id));
		}
		return parts;
	}
}
