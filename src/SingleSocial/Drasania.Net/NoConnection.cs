/*
 * Shows and hides a no-connection indicator by switching its GameObject on and off, and isVisible
 * reads that active flag back.
 */
using UnityEngine;
using Drasania.Net;

public class NoConnection : MonoBehaviour
{
	public bool isVisible { get { return gameObject.activeSelf; } }
	
	public void Show() { gameObject.SetActive(true); } 
	public void Hide() { gameObject.SetActive(false); }
}
