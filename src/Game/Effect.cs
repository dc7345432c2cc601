/// <summary>
/// Effects carry a display name and one value fixed at construction: PvPTimeBoost a time amount and
/// XPBoost a multiplying factor. Both setters are private.
/// </summary>
public abstract class Effect
{
	public abstract string name { get; }
}

class PvPTimeBoost : Effect
{
	public override string name
	{
		get { return "PvP Time Boost"; }
	}

	public float time { get; private set; }

	public PvPTimeBoost(float time)
	{
		this.time = time;
	}
}

class XPBoost : Effect
{
	public override string name
	{
		get { return "Experience Boost"; }
	}

	public float factor { get; private set; }

	public XPBoost(float factor)
	{
		this.factor = factor;
	}
}
