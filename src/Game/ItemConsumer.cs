/// <summary>
/// Holds no state; each subclass supplies the rule for its game state.
/// </summary>
public abstract class ItemConsumer
{
	/// <summary>
	/// Checks whether some item is consumable in this state
	/// (even if no items have been involved yet, some states may not allow their consumption)
	/// </summary>
	public abstract bool CanConsumeItem(Item item);
}
