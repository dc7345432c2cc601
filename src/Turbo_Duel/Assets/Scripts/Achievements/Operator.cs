namespace Achievements {
	// Comparison of a variable with a requirement's value, named as in achievements.json.
	public enum Operator {
		Invalid,
		Equal,
		NotEqual,
		Greater,
		GreaterOrEqual,
		Less,
		LessOrEqual
	}
}
