using System;
using UnityEngine;

// Holds a coroutine while a condition holds, for at most a number of seconds of real time.
public class WaitWhile : CustomYieldInstruction
{
	private readonly Func<bool> condition;
	private readonly float until;

	public WaitWhile(Func<bool> condition, float timeout)
	{
		this.condition = condition;
		until = Time.realtimeSinceStartup + timeout;
	}

	public override bool keepWaiting
	{
		get { return Time.realtimeSinceStartup < until && condition(); }
	}
}
