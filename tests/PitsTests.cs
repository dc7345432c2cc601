/*
 * Tests the pits and customise screens: equipping reward parts onto the player's skin, the
 * customise menu's opening state, an equipped frame and colour surviving a profile reload, a bike
 * card's career requirement, and the refusal of locked rewards and unbought pro colours. Reward
 * builds a throw-away Achievement whose strings name skin overrides, and PushCustomizeMenu fills
 * the menu's private fields by reflection before pushing it. Tests that change the shared
 * PublicProfile skin remove the overrides they rely on before starting or after finishing, so
 * other tests are not affected.
 */
using System.Collections.Generic;
using System.Reflection;
using Achievements;
using UnityEngine;
using Xunit;

public class PitsTests : GameTest
{
	static Achievement Reward(bool unlocked, params string[] parts)
	{
		// Only the unlocked flag and the parts list vary between rewards; a part such as "Bike:5"
		// pairs a BikePart name with an override id.
		return new Achievement("test_reward", "reward_icon", "Reward", "", null, null, null, null, unlocked, 0,
			new List<Requirement>(), new List<string>(parts), new Dictionary<string, object>(), true);
	}

	// The customise menu as its prefab holds it: templates, panels and the bike's node; pushed as Pits.OnClickCustomize does.
	static CustomizeCharacter PushCustomizeMenu()
	{
		var menus = MonoSingleton<MenuSystem>.instance;
		var menu = menus.CreateMenu<CustomizeCharacter>("CustomizeCharacter", false);
		menu.addBackButton = false;
		menu.gameObject.AddComponent<UIPanel>();
		// Each of these private fields gets an object holding a child MenuButton, the way the
		// prefab holds them.
		foreach (string field in new[] { "categoryButtonTemplate", "colorPackButtonTemplate", "colorItemButtonTemplate", "itemButtonTemplate", "bikeNode" })
		{
			var template = new GameObject(field);
			template.transform.parent = menu.transform;
			new GameObject("Button").AddComponent<MenuButton>().transform.parent = template.transform;
			typeof(CustomizeCharacter).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(menu, template);
		}
		foreach (string field in new[] { "categoryPanel", "pickerPanel", "pickerPlatePanel" })
			typeof(CustomizeCharacter).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(menu, new GameObject(field).AddComponent<MenuAnimation>());
		menus.Push(menu);
		// Two frames are run so the pushed menu has finished building its categories and bike
		// before the test inspects them.
		FrameLoop.RunFrame();
		FrameLoop.RunFrame();
		return menu;
	}

	[Fact]
	public void CustomizeMenuStartsWithItsCategoriesAndThePlayersBikeInThePitsPose()
	{
		var menu = PushCustomizeMenu();
		Assert.Equal(new[] { "standard colors", "pro colors", "bike numbers" }, menu.categories.ConvertAll(c => c.id));
		MenuBike bike = menu.GetComponentInChildren<MenuBike>();
		Assert.NotNull(bike);
		Assert.Same(PublicProfile.GetMe().playerSkin.bikeSkin, bike.skin);
		// In the pits pose the rear wheel sits left of the front wheel in local x.
		Assert.True(bike.transform.Find("RearWheel").localPosition.x < bike.transform.Find("FrontWheel").localPosition.x, "standing in the pits pose");
	}

	[Fact]
	public void EquippingARewardPutsItsPartsOnTheSkinAndEquippingAgainTakesThemOff()
	{
		// "head:2" is expected to reach BikePart.Head despite its lower case, and "not a part" is
		// expected to be skipped rather than to block equipping.
		var reward = Reward(true, "Bike:5", "head:2", "not a part");
		var skin = PublicProfile.GetMe().playerSkin;
		// Clearing both overrides first ensures the reward does not already count as equipped.
		skin.RemoveOverride(BikePart.Bike);
		skin.RemoveOverride(BikePart.Head);
		Assert.True(PvPRewards.CanEquip(reward));
		Assert.False(PvPRewards.IsEquipped(reward));

		PvPRewards.ToggleEquip(reward);
		Assert.Equal((5, 2), (skin.GetOverride(BikePart.Bike), skin.GetOverride(BikePart.Head)));
		Assert.True(PvPRewards.IsEquipped(reward));

		skin.RemoveOverride(BikePart.Head);
		Assert.False(PvPRewards.IsEquipped(reward), "equipped only while every part is on");

		// The reward now counts as not equipped, so the first toggle puts both parts back on and
		// the second takes both off.
		PvPRewards.ToggleEquip(reward);
		PvPRewards.ToggleEquip(reward);
		Assert.Equal((null, null), (skin.GetOverride(BikePart.Bike), skin.GetOverride(BikePart.Head)));
	}

	[Fact]
	public void EquippedGoldenFrameAndChosenColorAreOnTheBikeAndSurviveAReload()
	{
		var goldenFrame = MonoSingleton<AchievementSystem>.instance.GetAchievement("golden_bike_frame");
		var red = new Color(1f, 0f, 0f, 1f);
		PublicProfile me = PublicProfile.GetMe();
		me.playerSkin.RemoveOverride(BikePart.Bike);
		PvPRewards.ToggleEquip(goldenFrame);
		me.playerSkin.SetColor(BikePart.Bike, red, 0);
		// Saving before DestroyMe means the following GetMe has to rebuild the profile from the
		// saved file.
		me.UpdateModificationDateAndSave();

		PublicProfile.DestroyMe();
		PlayerSkin skin = PublicProfile.GetMe().playerSkin;
		BikeSkinPart frame = skin.bikeSkin.GetSkinPart(BikePart.Bike);
		// A groupId of 7 is expected on the frame part once the golden frame is equipped, while
		// the bike id stays 0.
		Assert.Equal((7, 0), (frame.groupId, skin.bikeId));
		Assert.Equal(red, frame.colors[0].color);
		Assert.True(PvPRewards.IsEquipped(goldenFrame));
		// The override and colour are removed and saved again so later tests start from a plain
		// skin.
		skin.RemoveOverride(BikePart.Bike);
		skin.RemoveColor(BikePart.Bike, 0);
		PublicProfile.GetMe().UpdateModificationDateAndSave();
	}

	[Fact]
	public void BikeCardShowsTheCareerGoalThatUnlocksItsBike()
	{
		var system = MonoSingleton<AchievementSystem>.instance;
		// Wiping the achievements leaves bike1 locked, so the card has to show an unmet
		// requirement.
		system.Wipe();
		var card = new GameObject("B-Bike01").AddComponent<PitsBikeItem>();
		var cup = new GameObject("Cup").AddComponent<PitsItemCup>();
		cup.cupEnabled = new GameObject("Enabled").AddComponent<UISprite>();
		cup.cupDisabled = new GameObject("Disabled").AddComponent<UISprite>();
		// SetAchievements writes the requirement text into this label under the cup.
		new GameObject("Label").AddComponent<UILabel>().transform.parent = cup.transform;
		card.templateCup = cup;
		card.achievementRequirements = new List<PitsItemCup>();

		card.SetAchievements(system.GetAchievement("bike1"));
		Assert.StartsWith("生涯中完成4个赛道", cup.GetComponentInChildren<UILabel>().text);
		// An unmet requirement shows the disabled cup sprite and hides the enabled one.
		Assert.True(cup.cupDisabled.gameObject.activeSelf && !cup.cupEnabled.gameObject.activeSelf);
		Assert.False(system.GetAchievement("bike1").unlocked);
	}

	[Fact]
	public void LockedRewardsAndUnboughtProColorsStayOffTheSkin()
	{
		var skin = PublicProfile.GetMe().playerSkin;
		var popups = MonoSingleton<PopupSystem>.instance;
		var locked = Reward(false, "Body:3");
		Assert.False(PvPRewards.CanEquipWithMessage(locked));
		Assert.Equal(Language.Get("UNLOCKEDDIVISION_LOCKED"), Assert.IsType<MessagePopup>(popups.Peek()).message);
		// Popping the message clears the popup stack, so the later Peek sees only the popup raised
		// by the colour click.
		popups.Pop();
		Assert.False(PvPRewards.CanEquip(Reward(true)), "a reward without parts");

		// Deleting this key leaves the pro colours unbought.
		PlayerPrefs.DeleteKey("getsuccess_ProColour");
		Color? before = skin.GetColor(BikePart.Bike, 0);
		var customize = new GameObject("CustomizeCharacter").AddComponent<CustomizeCharacter>();
		var item = new GameObject("ProColor");
		item.transform.parent = customize.transform;
		item.AddComponent<MenuButton>().functionName = "EquipColorBike";
		var itemButton = item.AddComponent<CustomizeCharacterColorItemButton>();
		// The background sprite is a private field that Init writes the colour into, so it is set
		// by reflection before Init runs.
		typeof(CustomizeCharacterColorItemButton).GetField("background", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(itemButton, item.AddComponent<UISprite>());
		itemButton.Init(new Color32(255, 0, 0, 255), new Color32(80, 80, 80, 255), "pro colors", "Pro Colors");

		// Clicking an unbought pro colour must raise the locked message and leave the bike's first
		// colour unchanged.
		item.SendMessage("OnClick");
		Assert.Equal(Language.Get("UNLOCKEDDIVISION_LOCKED"), Assert.IsType<MessagePopup>(popups.Peek()).message);
		Assert.Equal(before, skin.GetColor(BikePart.Bike, 0));
	}
}
