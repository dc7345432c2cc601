using UnityEngine;
using System.Collections.Generic;

public class PvPManager : MonoSingleton<PvPManager>
{
	// Not serialized yet
	public List<PvPChallenge> challenges {get; private set;}

	/// <summary>
	/// Gets the current and, possibly, the only active challenge.
	/// </summary>
	/// <value>The active challenge.</value>
	public PvPChallenge activeChallenge {get; private set;}

	protected override void Init ()
	{
		base.Init ();

		challenges = new List<PvPChallenge> ();
	}

	/// <summary>
	/// A challenge not in the list leaves the active one unchanged.
	/// </summary>
	public bool SelectChallenge (PvPChallenge challenge)
	{
		if (challenges.Contains (challenge))
		{
			activeChallenge = challenge;

			return true;
		}
		return false;
	}

	/// <summary>
	/// Only the active challenge's clock advances, by one frame's deltaTime per Update.
	/// </summary>
	void Update ()
	{
		if (activeChallenge != null && activeChallenge.isRaceClockRunning)
			activeChallenge.Update (Time.deltaTime);
	}
}
