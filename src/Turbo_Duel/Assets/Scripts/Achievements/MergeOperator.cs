namespace Achievements {
	// How a persistent variable is merged with another device's value.
	public enum MergeOperator {
		Unknown,
		Max,
		Min,
		Newest
	}
}
