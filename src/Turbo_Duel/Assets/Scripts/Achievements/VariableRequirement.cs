/*
 * Compares the AchievementSystem variable named variable with requiredValue through CompareTo and
 * the operator; a missing variable or an Invalid operator gives false.
 */
using System;

namespace Achievements {
	// Fulfilled when an achievement variable compares to the required value as the operator says.
	public class VariableRequirement<T> : Requirement where T : IComparable<T> {
		public string variable { get; private set; }
		public T requiredValue { get; private set; }
		private Operator op;

		public VariableRequirement(string variable, T requiredValue, bool persistent, Operator op, string type)
			: base(type) {
			this.variable = variable;
			this.requiredValue = requiredValue;
			this.op = op;
			// Persistent variables are registered for merging by the operator: Less or LessOrEqual
			// keeps the smaller value, any other operator the larger, so the merged value is the
			// one nearer to fulfilling a requirement of this kind.
			if (persistent) {
				MonoSingleton<AchievementSystem>.instance.MarkVariableAsPersisting(variable,
					op == Operator.Less || op == Operator.LessOrEqual ? MergeOperator.Min : MergeOperator.Max);
			}
		}

		public void UpdateRequiredValue(T value) {
			requiredValue = value;
		}

		public override bool isFulfilled {
			get {
				AchievementSystem system = MonoSingleton<AchievementSystem>.instance;
				if (!system.HasVariable(variable)) {
					return false;
				}
				// For example, with GreaterOrEqual, a variable of 5 against requiredValue 3
				// compares positive, so the requirement holds.
				int comparison = system.GetVariable<T>(variable).CompareTo(requiredValue);
				switch (op) {
				case Operator.Equal: return comparison == 0;
				case Operator.NotEqual: return comparison != 0;
				case Operator.Greater: return comparison > 0;
				case Operator.GreaterOrEqual: return comparison >= 0;
				case Operator.Less: return comparison < 0;
				case Operator.LessOrEqual: return comparison <= 0;
				default: return false;
				}
			}
		}
	}
}
