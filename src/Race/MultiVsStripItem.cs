/*
 * Holds the per-row references and clip settings that MultiVsStrip reads to lay out, fill and
 * animate each row.
 */
using UnityEngine;

public class MultiVsStripItem : MonoBehaviour
{
	public string inAnim;

	public bool inAnimBackwards;

	public string outAnim;

	public bool outAnimBackwards;

	public UISprite frameSprite;

	public Animation animation;

	public GameObject picObject;

	public UILabel nameLabel;

	public Transform offset;

	public float height;
}
