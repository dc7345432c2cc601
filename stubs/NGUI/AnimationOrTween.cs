// Stand-in for NGUI's AnimationOrTween enums (NGUI UI library, not available here): which way to play,
// whether to activate the object first and whether to deactivate it when done.
namespace AnimationOrTween
{
	public enum Direction { Reverse = -1, Forward = 1 }

	public enum EnableCondition { DoNothing, EnableThenPlay }

	public enum DisableCondition { DisableAfterReverse = -1, DoNotDisable = 0, DisableAfterForward = 1 }
}
