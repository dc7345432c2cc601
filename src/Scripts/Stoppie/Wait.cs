using UnityEngine;

// Holds a coroutine for a number of seconds of real time, whatever the time scale.
public class Wait : CustomYieldInstruction
{
	private readonly float until;

	public Wait(float seconds)
	{
		until = Time.realtimeSinceStartup + seconds;
	}

	public override bool keepWaiting
	{
		get { return Time.realtimeSinceStartup < until; }
	}
}
