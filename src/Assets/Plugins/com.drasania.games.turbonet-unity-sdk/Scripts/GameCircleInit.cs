/*
 * Provides a static Init entry point whose body is empty, so calling it has no effect.
 */
using UnityEngine;

public static class GameCircleInit
{
	public static void Init()
	{
	}
}
