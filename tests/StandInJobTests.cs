/*
 * Tests that starting a race loads the Game scene and hands GameSystem the same track and
 * settings, that restoring purchases recovers a bike but not rockets already counted, and that a
 * plate number keeps only digits.
 */
using System;
using System.Reflection;
using UnityEngine;
using Xunit;

public class StandInJobTests : PurchasesTest
{
	[Fact]
	public void StartingARaceLoadsTheGameSceneAndHandsItsGameSystemTheTrack()
	{
		TrackDescriptor track = Divisions.instance.divisions[0].tracks[0];
		var settings = new GameSystemSettings();
		// No scene is written: the game scene's GameSystem is put in when it loads.
		Action<string> scene = name => new GameObject("GameSystem", typeof(GameSystem));
		Application.levelLoaded += scene;
		Platform.Reset();
		GameSystem.StartLevel(GameSystem.GameMode.Career, track, settings);
		// Asserting only after loading ends, while the levelLoaded handler still adds GameSystem.
		RunUntil(() => !SceneLoader.isLoading);
		Application.levelLoaded -= scene;
		Assert.Equal("Game", Application.loadedLevelName);
		Assert.Same(track, MonoSingleton<GameSystem>.instance.currentTrackDescriptor);
		Assert.Same(settings, MonoSingleton<GameSystem>.instance.settings);
	}

	[Fact]
	public void ARestoreGivesBackABikeBoughtElsewhereButNoBoughtRocketsAgain()
	{
		Unibiller.TestOnly_MarkPurchased(PurchaseId.Bikes[6]);
		var purchases = MonoSingleton<Purchases>.instance;
		var pack = GameABTests.rocketPackMedium;
		purchases.SetRocketPurchaseCount(pack.purchaseId, pack.numRockets);
		Unibiller.TestOnly_MarkPurchased(pack.purchaseId);
		// The store knows of bike 6, but Purchases does not record it until a restore.
		Assert.False(purchases.IsBikePurchased(6));

		// RestorePurchases as it goes on once its activity popup (a prefab, not here) shows.
		bool restored = false;
		// Sets the private callback directly so the result of restoreTransactions can be observed.
		typeof(Purchases).GetField("onRestorePurchases", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(purchases, (Action<bool>)(ok => restored = ok));
		Unibiller.restoreTransactions();
		Assert.True(restored && purchases.IsBikePurchased(6));
		// The medium pack's 40 rockets are not granted a second time.
		Assert.Equal(40, purchases.GetNumberOfBoughtRockets());
	}

	[Fact]
	public void APlateNumberTakesDigitsOnly()
	{
		var plate = new GameObject("Plate").AddComponent<CustomizeCharacterPlateNumber>();
		plate.input = plate.gameObject.AddComponent<UIInput>();
		FrameLoop.RunFrame();
		// The letter is dropped: "7a42" becomes "742".
		plate.input.value = "7a42";
		Assert.Equal("742", plate.input.value);
	}
}
