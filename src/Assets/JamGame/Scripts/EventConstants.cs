/*
 * Holds fixed texture names and a pressed-state color shared by event screens. There is a list of
 * names looked up in an atlas, an atlas definition for a bonus-experience event, and a separate
 * list for textures kept outside the atlas.
 */
using UnityEngine;

namespace Drasania.Net
{
public static class EventConstants
{
	public static readonly string[] atlasTextures = { 
		"main_menu_jam_button_up_v2", 
		"main_menu_jam_button_down_v2", 
		"jam_event_intro_banner",
		"jam_event_intro_logo",
		"jam_logo",
		"jam_loading_banner",
		"jam_loading_logo",
		"jam_loading_text",
        "jam_billboard",
        "jam_billboard_peg"
	};

    public static readonly GameEventAtlasDefinition pvpBonusExperienceAtlas = new GameEventAtlasDefinition("ChallengeBonusExperience", "main", new []{"buttonup","buttondown","banner","xpUpImageLeft","xpUpImageRight"});

    public const string jamBackgroundName = "jam_background";
	/// <summary>
	/// Built from the const above, so renaming the background texture in one place updates both.
	/// </summary>
	public static readonly string[] standaloneTextures = { jamBackgroundName };

	/// <summary>
	/// Unity's three-argument Color sets alpha to 1, so this is an opaque grey at 80% per channel.
	/// </summary>
	public static readonly Color eventLogoPressedColor = new Color(.8f, .8f, .8f);
}
}
