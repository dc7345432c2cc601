using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class PvPChallenge : ItemConsumer
{
	const float StartDuration = 180f;

	readonly List<Effect> appliedEffects = new List<Effect> ();

	public PvPChallenge ()
	{
		UpdateTimeAvailable ();
	}

	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="PvPChallenge"/> is running. This is not an event; the used time of the active challenge is incremented once per frame while it runs.
	/// </summary>
	/// <value><c>true</c> if is running; otherwise, <c>false</c>.</value>
	public bool isRaceClockRunning {get; set;}

	/// <summary>
	/// Gets or sets the time that has been used by this challenge. This time and also the remaining time must be greater or equal to zero.
	/// </summary>
	/// <value>Time used.</value>
	public float timeUsed {get; private set;}

	/// <summary>
	/// Gets or sets the time available. Should be larger than or equal to time used.
	/// </summary>
	/// <value>Time available.</value>
	public float timeAvailable {get; private set;}

	public float timeRemaining {get {return timeAvailable - timeUsed;}}

	public float experienceBoost
	{
		get
		{
			// Boost factors add up, with a floor of 1. No boost gives 1, two 1.5 boosts give 3,
			// and a lone 0.5 gives 1.
			float
			v = Mathf.Max (
				(from b in appliedEffects
					where b is XPBoost
					select b as XPBoost).Sum (b => b.factor),
				1
				);

			return v;
		}
	}

	/// <summary>
	/// Called after any collection of effects was changed. This is a good place to update various caches and statistic derived from effects.
	/// </summary>
	void UpdateTimeAvailable ()
	{
		// 180 seconds plus every applied time boost. Effects are only added, so this only grows,
		// e.g. two 30-second boosts give 240.
		timeAvailable = StartDuration + appliedEffects.Where (b => b is PvPTimeBoost).Cast<PvPTimeBoost> ().Sum (b => b.time);
	}

	public override bool CanConsumeItem (Item item)
	{
		if (!(item is EffectItem))
			return false;

		var
		effectItem = item as EffectItem;

		return effectItem.effect is XPBoost ||
			effectItem.effect is PvPTimeBoost;
	}

	/// <summary>
	/// Applying the same effect twice counts it twice.
	/// </summary>
	public bool ApplyItem (Item item)
	{
		if (!(item is EffectItem))
			return false;

		var
		effectItem = item as EffectItem;

		if (effectItem.effect is XPBoost || effectItem.effect is PvPTimeBoost)
		{
			appliedEffects.Add (effectItem.effect);
			UpdateTimeAvailable ();
			return true;
		}
		return false;
	}

	public void Update (float dt)
	{
		timeUsed += dt;
	}
}
