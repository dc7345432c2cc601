/*
 * Holds the widgets of one level button that JamMain.UpdateRound fills in; heightAndMargins sets
 * the row spacing.
 */
using UnityEngine;

public class JamMainLevelButton : MonoBehaviour
{
	public UISprite sprFlag;

	public UISprite sprDisabledFlag;

	public UILabel lblBestScore;

	public UILabel lblButtonText;

	public UIImageButton btnButtonImage;

	public MenuButton menuButton;

	public float heightAndMargins;
}
