/*
 * Holds the references TrackSelect.SetTrackButton fills and toggles for one button. These are the
 * name label, state sprites with their disabled counterparts, lock and input parts, three bonus
 * markers, and the assigned descriptor.
 */
using UnityEngine;

public class TrackSelectTrackButton : MonoBehaviour
{
	public TrackDescriptor trackDesc;
	public UILabel nameLabel;
	public GameObject spriteAce;
	public UISprite spriteAceDisabled;
	public GameObject spriteFinished;
	public UISprite spriteFinishedDisabled;
	public UISprite spriteLeaderboard;
	public UISprite spriteLock;
	public UIButton btnBackground;
	public BoxCollider boxCollider;
	public GameObject bonus;


	public GameObject one;
	public UISprite oneDisabled;
	public GameObject two;
	public UISprite twoDisabled;
	public GameObject three;
	public UISprite threeDisabled;
}
