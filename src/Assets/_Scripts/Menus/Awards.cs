/*
 * A Menu subclass that adds nothing to Menu's behaviour.
 */
using UnityEngine;

public class Awards : Menu
{
	public Awards()
	{
	}
}
