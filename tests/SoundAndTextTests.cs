/*
 * Checks that the menu-click sound starts an AudioSource playing "menu_click", and that Tili shows
 * "Unlimited" when "wuxiantili" is 1.
 */
using UnityEngine;
using Xunit;

public class SoundAndTextTests : GameTest
{
	[Fact]
	public void MenuClickPlaysItsClip()
	{
		GameSoundManager sounds = MonoSingleton<GameSoundManager>.instance;
		sounds.PlayMenuClick();
		Assert.Contains(sounds.GetComponentsInChildren<AudioSource>(), s => s.isPlaying && s.clip.name == "menu_click");
	}

	[Fact]
	public void UnlimitedStaminaShowsItsTextNotItsKey()
	{
		PlayerPrefs.SetInt("wuxiantili", 1);
		var tili = new GameObject("Tili").AddComponent<Tili>();
		tili.lable_tili = new GameObject("Label").AddComponent<UILabel>();
		FrameLoop.RunFrame();
		// Deleting before asserting clears the key even if the assertion fails.
		PlayerPrefs.DeleteKey("wuxiantili");
		Assert.Equal("Unlimited", tili.lable_tili.text);
	}
}
