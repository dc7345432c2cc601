/// <summary>
/// Items pair a fixed display name with an effect built in their constructor. The time extensions
/// hold PvPTimeBoost values of 60, 180 and 300, matching their minute names. The XP boosts hold
/// XPBoost factors of 1.5, 2 and 3.
/// </summary>
public abstract class Item
{
	public abstract string name { get; }
}

public abstract class EffectItem : Item
{
	public Effect effect;

	public EffectItem(Effect effect)
	{
		this.effect = effect;
	}

	/// <summary>
	/// Because this constructor is private, subclasses can't call it, so each one must pass an
	/// Effect through the public constructor.
	/// </summary>
	private EffectItem() {}
}

public class PvPTimeBoost1MinItem : EffectItem
{
	public override string name
	{
		get { return "Time Extension 1 min"; }
	}

	public PvPTimeBoost1MinItem() :base(new PvPTimeBoost(60f)) {}
}

public class PvPTimeBoost3MinItem : EffectItem
{
	public override string name
	{
		get { return "Time Extension 3 min"; }
	}

	public PvPTimeBoost3MinItem() :base(new PvPTimeBoost(180f)) {}
}

public class PvPTimeBoost5MinItem : EffectItem
{
	public override string name
	{
		get { return "Time Extension 5 min"; }
	}

	public PvPTimeBoost5MinItem() :base(new PvPTimeBoost(300f)) {}
}

public class XPBoost1_5xItem : EffectItem
{
	public override string name
	{
		get { return "XP Boost 1.5x"; }
	}

	public XPBoost1_5xItem() :base(new XPBoost(1.5f)) {}
}

public class XPBoost2xItem : EffectItem
{
	public override string name
	{
		get { return "XP Boost 2x"; }
	}

	public XPBoost2xItem() :base(new XPBoost(2f)) {}
}

public class XPBoost3xItem : EffectItem
{
	public override string name
	{
		get { return "XP Boost 3x"; }
	}

	public XPBoost3xItem() :base(new XPBoost(3f)) {}
}
