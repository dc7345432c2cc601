/*
 * Exercises MenuSystem and PopupSystem with buttons built on the fly and clicked through
 * SendMessage. A MenuButton's nextMenu opens a menu by name and hides the one below, and Back pops
 * it. Stash and StashPop tear the stack down and rebuild it, and alert choices reach the callback
 * given to Alert.Show.
 */
using UnityEngine;
using Xunit;

public class MenuTests : GameTest
{
	/// <summary>
	/// Only state has RestoreFromStash, so a rebuilt probe should get it back while notStashed
	/// comes back null; restored records that StashRestore was called on the rebuilt menu.
	/// </summary>
	public class StashProbe : Menu
	{
		[RestoreFromStash] public string state;
		public string notStashed;
		public bool restored;

		public override void StashRestore() { restored = true; }
	}

	static MenuButton Button(Component parent, string name, string nextMenu = null)
	{
		var go = new GameObject(name);
		go.transform.parent = parent.transform;
		var button = go.AddComponent<MenuButton>();
		button.nextMenu = nextMenu;
		return button;
	}

	static void Click(MenuButton button) { button.gameObject.SendMessage("OnClick"); }

	[Fact]
	public void ButtonClicksOpenMenusReachTheirOnClickHandlersAndGoBack()
	{
		var menus = MonoSingleton<MenuSystem>.instance;
		var main = menus.CreateMenu<Menu>("Main");
		main.addBackButton = false;
		menus.Push(main);

		Click(Button(main, "Options", nextMenu: "Options"));
		var options = Assert.IsType<OptionsMenu>(menus.Peek());
		options.addBackButton = false;
		Assert.False(main.gameObject.activeSelf);

		Click(Button(options, "Legal"));
		var alert = Assert.IsType<MessagePopup>(MonoSingleton<PopupSystem>.instance.Peek());
		Assert.Contains("Northwind", alert.message);
		alert.Choose("确定");

		Click(Button(options, "Back"));
		Assert.Same(main, menus.Peek());
		Assert.True(main.gameObject.activeSelf);
		FrameLoop.RunFrame();
		// Unity's overloaded == makes a destroyed object compare equal to null, and the popped
		// Options menu is gone only after a frame has run.
		Assert.True(options == null);
	}

	[Fact]
	public void StashEmptiesTheStackAndStashPopBringsItBackWithStashedFields()
	{
		var menus = MonoSingleton<MenuSystem>.instance;
		var bottom = menus.CreateMenu<StashProbe>("Bottom");
		var top = menus.CreateMenu<StashProbe>("Top");
		top.state = "round 7";
		top.notStashed = "lost";
		menus.Push(bottom, top);

		menus.Stash();
		Assert.True(menus.IsEmpty());
		Assert.Equal(new[] { "Bottom", "Top" }, menus.GetStashedMenus().ConvertAll(m => m.menuName));
		// Running a frame lets the stashed menus' old objects go before StashPop, which then
		// builds a new Top rather than reusing the old one.
		FrameLoop.RunFrame();

		menus.StashPop();
		var restored = Assert.IsType<StashProbe>(menus.Peek());
		Assert.NotSame(top, restored);
		Assert.Equal(("Top", "round 7", null, true), (restored.name, restored.state, restored.notStashed, restored.restored));
		Assert.Equal(2, menus.Count);
		Assert.Empty(menus.GetStashedMenus());
	}

	[Fact]
	public void AlertChoiceCallsBackAndClosesOnlyItsPopupAndBackPicksTheLastButton()
	{
		var popups = MonoSingleton<PopupSystem>.instance;
		string chosen = null;
		var first = Alert.Show("Quit?", "Leave the race?", Alert.Type.YesNo, (p, action) => chosen = "first:" + action);
		var second = Alert.Show("Sure?", "Progress is lost.", Alert.Type.OkCancel, (p, action) => chosen = "second:" + action);
		Assert.Same(second, popups.Peek());
		Assert.Equal(new[] { "确定", "取消" }, System.Array.ConvertAll(second.choices, c => c.actionId));

		second.Choose("确定");
		Assert.Equal("second:确定", chosen);
		Assert.Same(first, popups.Peek());

		// Back on a popup acts as its last choice, and here that is the answer of the YesNo alert
		// that the callback records.
		Click(Button(first, "Back"));
		Assert.Equal("first:否", chosen);
		Assert.True(popups.IsEmpty());
	}
}
