/*
 * Base for notification signs, with title and description labels; Reset only activates the object
 * unless a subclass overrides it.
 */
using UnityEngine;
using Drasania.Net;

public class Notification : MonoBehaviour
{
	[SerializeField] protected UILabel title;
	[SerializeField] protected UILabel description;

	public virtual void Reset() 
    {
		gameObject.SetActive(true);
	}
}
