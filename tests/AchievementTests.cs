/*
 * Drives the achievement singleton through requirement chains, saving and a server merge. Reload
 * builds a fresh instance, which must read the progress back from what was saved. Wipe clears
 * state at the start and in Dispose, so no saved progress reaches another test.
 */
using System.Collections.Generic;
using Achievements;
using UnityEngine;
using Xunit;

public class AchievementTests : GameTest
{
	static AchievementSystem Reload()
	{
		Object.DestroyImmediate(MonoSingleton<AchievementSystem>.instance.gameObject);
		return MonoSingleton<AchievementSystem>.instance;
	}

	public override void Dispose()
	{
		MonoSingleton<AchievementSystem>.instance.Wipe();
		base.Dispose();
	}

	[Fact]
	public void MetRequirementsUnlockAchievementsAndProgressIsSavedAndLoadedAgain()
	{
		var system = MonoSingleton<AchievementSystem>.instance;
		system.Wipe();
		Assert.Equal(19, system.GetAchievements().Count);
		// 3 finished career tracks leave bike1 locked, while the 11 merged in later unlock bike2
		// but not bike3.
		system.SetVariable("career_tracks_completed", 3);
		Assert.False(system.GetAchievement("bike1").unlocked);

		system.GetAchievement("all_tracks_aced").Unlock(DisplayMode.None);
		Assert.True(system.GetAchievement("golden_bike_frame").unlocked, "unlocked by its achievement requirement");
		Assert.True(system.SaveIfDirty());

		system = Reload();
		Assert.Equal(3, system.GetVariable("career_tracks_completed", 0));
		Assert.True(system.GetAchievement("golden_bike_frame").unlocked && system.GetAchievement("all_tracks_aced").unlocked);
		Assert.False(system.GetAchievement("bike1").unlocked);

		var server = JSON.DeserializeString(@"{""achievements"":{""level5"":true,""from_a_newer_version"":true},""variables"":{""career_tracks_completed"":11}}");
		system.Merge(server);
		system.FullUnlockCheck(DisplayMode.None);
		Assert.Equal(11, system.GetVariable("career_tracks_completed", 0));
		Assert.True(system.GetAchievement("bike2").unlocked && system.GetAchievement("level5").unlocked);
		Assert.True(system.GetAchievement("pvpreward_turbozilla_bike_skin").unlocked, "unlocked by level5");
		Assert.False(system.GetAchievement("bike3").unlocked);
		// The merged id from_a_newer_version is still written out by AsDictionary, so a merge
		// keeps entries that none of the checks above look at.
		Assert.True(((Dictionary<string, object>)system.AsDictionary()["achievements"]).ContainsKey("from_a_newer_version"));
		Assert.True(Reload().GetAchievement("bike2").unlocked, "FullUnlockCheck saved");
	}
}
