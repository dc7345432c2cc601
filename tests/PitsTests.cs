using System.Collections.Generic;
using System.Reflection;
using Achievements;
using UnityEngine;
using Xunit;

public class PitsTests : GameTest
{
	static Achievement Reward(bool unlocked, params string[] parts)
	{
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
		FrameLoop.RunFrame();
		FrameLoop.RunFrame();
		return menu;
	}

	static MenuBike ShownBike(CustomizeCharacter menu)
	{
		return menu.GetComponentInChildren<MenuBike>();
	}

	[Fact]
	public void CustomizeMenuStartsWithItsCategoriesAndThePlayersBikeInThePitsPose()
	{
		var menu = PushCustomizeMenu();
		Assert.Equal(new[] { "standard colors", "pro colors", "bike numbers" }, menu.categories.ConvertAll(c => c.id));
		MenuBike bike = ShownBike(menu);
		Assert.NotNull(bike);
		Assert.Same(PublicProfile.GetMe().playerSkin.bikeSkin, bike.skin);
		Assert.True(bike.transform.Find("RearWheel").localPosition.x < bike.transform.Find("FrontWheel").localPosition.x, "standing in the pits pose");
	}

	[Fact]
	public void EquippingARewardPutsItsPartsOnTheSkinAndEquippingAgainTakesThemOff()
	{
		var reward = Reward(true, "Bike:5", "head:2", "not a part");
		var skin = PublicProfile.GetMe().playerSkin;
		skin.RemoveOverride(BikePart.Bike);
		skin.RemoveOverride(BikePart.Head);
		Assert.True(PvPRewards.CanEquip(reward));
		Assert.False(PvPRewards.IsEquipped(reward));

		PvPRewards.ToggleEquip(reward);
		Assert.Equal((5, 2), (skin.GetOverride(BikePart.Bike), skin.GetOverride(BikePart.Head)));
		Assert.True(PvPRewards.IsEquipped(reward));

		skin.RemoveOverride(BikePart.Head);
		Assert.False(PvPRewards.IsEquipped(reward), "equipped only while every part is on");

		PvPRewards.ToggleEquip(reward);
		PvPRewards.ToggleEquip(reward);
		Assert.Equal((null, null), (skin.GetOverride(BikePart.Bike), skin.GetOverride(BikePart.Head)));
	}

	[Fact]
	public void LockedRewardsAndUnboughtProColorsStayOffTheSkin()
	{
		var skin = PublicProfile.GetMe().playerSkin;
		var popups = MonoSingleton<PopupSystem>.instance;
		var locked = Reward(false, "Body:3");
		Assert.False(PvPRewards.CanEquipWithMessage(locked));
		Assert.Equal(Language.Get("UNLOCKEDDIVISION_LOCKED"), Assert.IsType<MessagePopup>(popups.Peek()).message);
		popups.Pop();
		Assert.False(PvPRewards.CanEquip(Reward(true)), "a reward without parts");

		PlayerPrefs.DeleteKey("getsuccess_ProColour");
		Color? before = skin.GetColor(BikePart.Bike, 0);
		var customize = new GameObject("CustomizeCharacter").AddComponent<CustomizeCharacter>();
		var item = new GameObject("ProColor");
		item.transform.parent = customize.transform;
		item.AddComponent<MenuButton>().functionName = "EquipColorBike";
		var itemButton = item.AddComponent<CustomizeCharacterColorItemButton>();
		typeof(CustomizeCharacterColorItemButton).GetField("background", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(itemButton, item.AddComponent<UISprite>());
		itemButton.Init(new Color32(255, 0, 0, 255), new Color32(80, 80, 80, 255), "pro colors", "Pro Colors");

		item.SendMessage("OnClick");
		Assert.Equal(Language.Get("UNLOCKEDDIVISION_LOCKED"), Assert.IsType<MessagePopup>(popups.Peek()).message);
		Assert.Equal(before, skin.GetColor(BikePart.Bike, 0));
	}
}
