using System;
using UnityEngine;

// Runs an action every frame while a condition holds, for at most a number of seconds of real time.
public class DoWhile : CustomYieldInstruction
{
	private readonly Action action;
	private readonly Func<bool> condition;
	private readonly float until;

	public DoWhile(Action action, Func<bool> condition, float timeout)
	{
		this.action = action;
		this.condition = condition;
		until = Time.realtimeSinceStartup + timeout;
	}

	public override bool keepWaiting
	{
		get
		{
			if (Time.realtimeSinceStartup >= until || !condition())
				return false;
			action();
			return true;
		}
	}
}
