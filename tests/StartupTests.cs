/*
 * Runs Host.Main with "30" and expects exit code 0, then checks the startup state it leaves: four
 * divisions of 12 tracks each, a PrivateProfile, purchases Ready with nothing bought, and an
 * achievements file under persistentDataPath.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class StartupTests : GameTest
{
	[Fact]
	public void HostStartsTheGameWithDivisionsAProfileAndNothingBought()
	{
		// 5 points, 1 spent and a timestamp 7 minutes old, so the run should refill that one
		// point.
		PlayerPrefs.SetInt("TiLiNeed", 5);
		PlayerPrefs.SetInt("addvalue", 1);
		PlayerPrefs.SetString("time_tili", System.DateTime.Now.AddMinutes(-7).ToString("yyyy-MM-dd HH:mm:ss"));
		Assert.Equal(0, Host.Main(new[] { "30" }));

		Assert.True(Startup.initialized);
		Assert.Equal(new[] { "Novice", "Amateur", "Pro", "Champion" }, Divisions.instance.divisions.ConvertAll(d => d.name));
		Assert.All(Divisions.instance.divisions, d => Assert.Equal(12, d.tracks.Count));
		Assert.NotNull(Object.FindObjectOfType(typeof(PrivateProfile)));
		Assert.Equal(Purchases.PurchaseStatus.Ready, MonoSingleton<Purchases>.instance.purchaseStatus);
		Assert.False(MonoSingleton<Purchases>.instance.HasBoughtAnything());
		Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Progress", "achievements.msm2")));
		Assert.Equal((6, 0), (PlayerPrefs.GetInt("TiLiNeed"), PlayerPrefs.GetInt("addvalue")));   // RecvAndroidMessage refills stamina
	}
}
